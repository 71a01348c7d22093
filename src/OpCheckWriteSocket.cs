/*
 * Checks for a white socket in the model region of the source image. Calculate takes the first
 * object of the model as the ROI and hands it to has_socket. has_socket thresholds the ROI against
 * its local brightness, filters and joins the bright parts, and keeps candidates of socket size.
 * The check passes only when exactly one candidate remains. The operator has no settings: its
 * parameter list and panel stay empty.
 */
using Calculators;


using System;
using System.Collections.Generic;
using System.Windows.Forms;


namespace Operators
{
    class OpCheckWriteSocket : EmptyOperator, ICalculator, ICloneable
    {
        public override string Type
        {
            get
            {
                return "缺陷检测";
            }
        }
        public override string Mode
        {
            get
            {
                return "白色插座有无检测";
            }
        }
        public override string Help
        {
            get
            {
                return "挑选出颜色1到颜色2范围内的颜色区域";
            }
        }
        public override bool ROI
        {
            get
            {
                return false;
            }
        }
        public override bool MODEL
        {
            get
            {
                return true;
            }
        }
        public override bool VALUE
        {
            get
            {
                return true;
            }
        }


        /// <summary>
        /// No settings exist, so the list is always empty and SetParameters ignores whatever it is
        /// given.
        /// </summary>
        public override List<object> GetParameters()
        {
            var retvalue = new List<object>();
            return retvalue;
        }
        public override void SetParameters(List<object> para)
        {
            try
            {
                if (para.Count > 0)
                {
                }
                createParaGroup();
            }
            catch (Exception) { throw; }
        }

        public OpCheckWriteSocket()
        {
            createParaGroup();
        }

        private void createParaGroup()
        {
            paras.clear();
        }

        //算法处理
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            if (window == null)
                CalcTimeSW.Restart();

            HObject srcImg, modelImg, ConReg;
            try
            {
                // 加载原图和模板
                LoadAll(out srcImg, out modelImg);
                // Only the first object of the model is copied; has_socket uses it as a region to
                // restrict the image's domain.
                HOperatorSet.CopyObj(modelImg, out ConReg, 1, 1);
                has_socket(srcImg, ConReg, out HObject SocketReg, out HTuple Index);

                //创建一个额外窗口，并显示图像
                HalconUtils.TraceDebug(window, SocketReg, time);
                // Index is 1 only for exactly one candidate. Zero or several candidates record a
                // failure, and the candidates are still returned for display.
                RecordResult(Index.I == 1, "", SocketReg);
            }
            catch (Exception e)
            {
                error = e.Message;
                RecordResult(e);
            }
            //结算总时间
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }

        // Chapter: Filters / threshold
        // Short Description: threshold for inhomogenous illumination 
        public void has_socket(HObject ho_Image, HObject ho_ROI_0, out HObject ho_Region,
            out HTuple hv_Index)
        {

            // Local iconic variables 

            HObject ho_Image_R, ho_RegionOpening;
            HObject ho_ConnectedRegions, ho_SelectedRegions1, ho_Union;
            HObject ho_RegionClosing, ho_ConnectedRegions1, ho_SelectedRegions2;

            // Local control variables 

            HTuple hv_Count;


            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_Region);
            // Outputs and intermediates start out empty so each can be disposed before it is
            // reassigned.
            HOperatorSet.GenEmptyObj(out ho_Image_R);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_Union);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions2);
            // hv_Index stays an empty tuple if an exception leaves this method before it is set.
            hv_Index = new HTuple();
            try
            {
                ho_Image_R.Dispose();
                HOperatorSet.ReduceDomain(ho_Image, ho_ROI_0, out ho_Image_R);
                ho_Region.Dispose();
                // Within the ROI, keeps pixels brighter than their 50x50 local mean by at least
                // the larger of 0.4 times the local deviation and 15. For example, a deviation of
                // 50 needs 20 above the mean, while a deviation of 20 needs 15.
                HOperatorSet.VarThreshold(ho_Image_R, out ho_Region, 50, 50, 0.4, 15, "light");
                //* 这里removie掉小噪点
                ho_RegionOpening.Dispose();
                // Opening with an 8-wide, 15-high rectangle removes parts narrower than 8 or
                // shorter than 15 pixels.
                HOperatorSet.OpeningRectangle1(ho_Region, out ho_RegionOpening, 8, 15);
                ho_ConnectedRegions.Dispose(); 
                HOperatorSet.Connection(ho_RegionOpening, out ho_ConnectedRegions);
                ho_SelectedRegions1.Dispose();
                // Keeps parts with an area of 1000..15000, a width of 0..40 and a rectangularity
                // of 0.5..1.
                HOperatorSet.SelectShape(ho_ConnectedRegions, out ho_SelectedRegions1, new HTuple("area").TupleConcat(
                    "width").TupleConcat("rectangularity"), "and",
                    new HTuple(1000).TupleConcat(0).TupleConcat(0.5), new HTuple(15000).TupleConcat(
                    40).TupleConcat(1));
                //* 因为里面充电区边缘有暗反射可能会形成，多个独立的连接点。
                //* 这段代码目的，是连接可能的断开区域
                ho_Union.Dispose();
                HOperatorSet.Union1(ho_SelectedRegions1, out ho_Union);
                //* 这里连接可能断裂的区域
                ho_RegionClosing.Dispose();
                // A 1-wide, 15-high closing only bridges vertical gaps, joining pieces of one
                // strip that lie above each other.
                HOperatorSet.ClosingRectangle1(ho_Union, out ho_RegionClosing, 1, 15);
                ho_ConnectedRegions1.Dispose();
                HOperatorSet.Connection(ho_RegionClosing, out ho_ConnectedRegions1);
                ho_SelectedRegions2.Dispose(); 
                // After rejoining, only regions with an area of 4000..10000 and a height of
                // 200..500 count as socket candidates.
                HOperatorSet.SelectShape(ho_ConnectedRegions1, out ho_SelectedRegions2, new HTuple("area").TupleConcat(
                    "height"), "and", new HTuple(4000).TupleConcat(200), new HTuple(10000).TupleConcat(500));
                //* 经过接环境后的环境区，有时候会连接到偶边界区域，并且面积可能超级大
                //* 这时候如果环境充电口有断点区域，就可能导致充电口区域链接到一起
                //* 所以这里需要挑选掉面宽较小的区域
                ho_Region.Dispose();
                ho_Region = ho_SelectedRegions2.CopyObj(1, -1);
                HOperatorSet.CountObj(ho_SelectedRegions2, out hv_Count);
                // A count of exactly one gives 1; any other count, including zero, gives 0.
                if ((int)(new HTuple(hv_Count.TupleEqual(1))) != 0)
                {
                    hv_Index = 1;
                }
                else
                {
                    hv_Index = 0;
                }

                ho_Image_R.Dispose();
                ho_RegionOpening.Dispose();
                ho_ConnectedRegions.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_Union.Dispose();
                ho_RegionClosing.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_SelectedRegions2.Dispose();

                return;
            }
            catch (CalculatorException HDevExpDefaultException)
            {
                // On a CalculatorException, the intermediates are released before the exception is
                // rethrown to Calculate.
                ho_Image_R.Dispose();
                ho_RegionOpening.Dispose();
                ho_ConnectedRegions.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_Union.Dispose();
                ho_RegionClosing.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_SelectedRegions2.Dispose();

                throw HDevExpDefaultException;
            }
        }

    }
}
