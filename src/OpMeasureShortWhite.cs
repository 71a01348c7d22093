/*
 * Measures the column span, in pixels, of a bright band region inside a loaded image and ROI, and
 * records it as a calibrated value. Calculate loads the image and ROI and copies the ROI. It
 * passes both to measure_short_white, traces the resulting rectangle to the optional display
 * window, and records pixels times field plus transform. measure_short_white runs a fixed HALCON
 * pipeline: a local-variance threshold, morphology that cleans and joins blobs, and shape
 * filtering. It then subtracts the per-blob bounding boxes from one overall enclosing rectangle,
 * and the largest remaining piece gives the span. No threshold is configurable, so the parameter
 * lists stay empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Utils;
using Calculators;

namespace Operators
{
    class OpMeasureShortWhite : EmptyOperator, ICalculator, ICloneable
    {
        public override string Type             { get { return "尺寸测量"; } }
        public override string Mode             { get { return "上面小白色缠带尺寸检测"; } }
        public override string Help             { get { return "挑选出颜色1到颜色2范围内的颜色区域"; } }
        public override bool ROI                { get { return false; } }
        public override bool MODEL              { get { return true; } }
        public override bool VALUE              { get { return true; } }

        //获取参数
        public override List<object> GetParameters()
        {
            // Returns a new empty list instead of the inherited paras field, because every
            // threshold and structuring size is written into measure_short_white.
            List<object> paras = new List<object>();
            return paras;
        }

        public override void SetParameters(List<object> para)
        {
            try
            {
                // The entries of para are never read; only a null list fails here, and that
                // exception is rethrown unchanged.
                if (para.Count > 0)
                {
                }

                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public OpMeasureShortWhite()
        {
            createParaGroup();
        }
        /// <summary>
        /// Empties the inherited paras collection; the constructor and every SetParameters call run
        /// it, so no parameters survive between calls.
        /// </summary>
        private void createParaGroup()
        {
            paras.clear();
        }

        #region 默认处理函数

        /*	Calculate
         *	----Calculate every image----
         *	计算、加载模型、显示、保存
         */
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject copyROI = null;
            try
            {
                // The stopwatch restarts only when no display window is passed; with a window,
                // CalcTimeSW keeps its earlier state, yet the Stop in the finally block runs in
                // both cases.
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }
                HTuple Lenth;
                HObject Image, ROI_0;
                LoadAll(out Image, out ROI_0);
                // The loaded ROI is copied before measuring, so the measurement works on its own
                // copy.
                HOperatorSet.CopyObj(ROI_0, out copyROI, 1, 1);
                HObject region;
                // Fills region with the final bounding rectangle and Lenth with its column span;
                // both are used below.
                measure_short_white(Image, copyROI, out region, out Lenth);
                HalconUtils.TraceDebug(window, region, time, false);
                // Linear calibration with the inherited field and transform: a span of 120 pixels
                // with field 0.05 and transform 0.2 records 6.2. The rectangle is recorded along
                // with the value.
                RecordResult((double)Lenth * field + transform, region);
            }
            catch (Exception ex)
            {
                // Any failure while loading, copying or measuring becomes an error message and an
                // error result instead of propagating.
                error = ex.Message;
                RecordResult(ex);
            }
            finally
            {
                CalcTimeSW.Stop();
                // copyROI stays null if loading fails before the copy is made, hence the check
                // before disposing.
                if (copyROI != null) { copyROI.Dispose(); }
                GC.Collect();
            }
        }

        #endregion

        #region  上面小白色缠带尺寸检测算子
        /// <summary>
        /// Finds bright band areas, takes the bounding rectangle of the largest leftover part, and
        /// returns that rectangle's column span in pixels. All intermediate objects are disposed on
        /// both success and HALCON failure. Any CalculatorException is rethrown.
        /// </summary>
        public void measure_short_white(HObject ho_Image, HObject ho_ROI_0, out HObject ho_Region,
           out HTuple hv_Distance)
        {


            // Local iconic variables 

            HObject ho_Reduced, ho_RegionOpening=null;
            HObject ho_RegionClosing=null, ho_ConnectedRegions, ho_RegionClosing1;
            HObject ho_RegionOpening1, ho_ConnectedRegions1, ho_SelectedRegions;
            HObject ho_RegionTrans, ho_Region1, ho_ConnectedRegions2;
            HObject ho_Rectangle1, ho_RegionOpening2, ho_ConnectedRegions3;
            HObject ho_SelectedRegions1, ho_RegionTrans1;

            // Local control variables 

            HTuple hv_Row1, hv_Column1, hv_Phi1, hv_Length11;
            HTuple hv_Length21, hv_Row2, hv_Column2, hv_Phi = new HTuple();
            HTuple hv_Length1 = new HTuple(), hv_Length2 = new HTuple();
            HTuple hv_Row11 = new HTuple(), hv_Column11 = new HTuple();
            HTuple hv_Row21 = new HTuple();
            HTuple hv_Column21 = new HTuple();
            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_Region);
            HOperatorSet.GenEmptyObj(out ho_Reduced);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing1);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening1);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions);
            HOperatorSet.GenEmptyObj(out ho_RegionTrans);
            HOperatorSet.GenEmptyObj(out ho_Region1);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions2);
            HOperatorSet.GenEmptyObj(out ho_Rectangle1);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening2);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions3);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_RegionTrans1);
            try
            {

                
                ho_Reduced.Dispose();
                HOperatorSet.ReduceDomain(ho_Image, ho_ROI_0, out ho_Reduced);

                //阈值分割
                ho_Region.Dispose();
                // Keeps pixels brighter than their 20x20 local mean by at least the larger of 0.3
                // times the local standard deviation and 12. With mean 100 and deviation 20, 0.3 x
                // 20 = 6 is below 12, so only grey values of 112 and up pass.
                HOperatorSet.VarThreshold(ho_Reduced, out ho_Region, 20, 20, 0.3, 12, "light");

                ho_RegionOpening.Dispose();
                HOperatorSet.OpeningCircle(ho_Region, out ho_RegionOpening, 3);

                ho_RegionClosing.Dispose();
                // A rectangle 6 wide and 2 high closes short horizontal gaps, so pieces of one
                // band merge before they are split into components.
                HOperatorSet.ClosingRectangle1(ho_RegionOpening, out ho_RegionClosing, 6,
                   2);
                ho_ConnectedRegions.Dispose();
                HOperatorSet.Connection(ho_RegionClosing, out ho_ConnectedRegions);
                ho_RegionClosing1.Dispose();
                // Closing works on each connected component separately, so the radius-20 disc
                // fills holes and notches inside a blob without fusing neighbouring blobs.
                HOperatorSet.ClosingCircle(ho_ConnectedRegions, out ho_RegionClosing1, 20);

                ho_RegionOpening1.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionClosing1, out ho_RegionOpening1, 1);
                ho_ConnectedRegions1.Dispose();
                HOperatorSet.Connection(ho_RegionOpening1, out ho_ConnectedRegions1);
                ho_SelectedRegions.Dispose();
                // A region must meet all four ranges at once: area 800 to 4500, width 50 to 1000,
                // compactness up to 8 and rectangularity at least 0.5.
                HOperatorSet.SelectShape(
                    ho_ConnectedRegions1, out ho_SelectedRegions, new HTuple("area").TupleConcat(
                   "width").TupleConcat("compactness").TupleConcat("rectangularity"), "and", new HTuple(800).TupleConcat(
                   50).TupleConcat(0).TupleConcat(0.5), new HTuple(4500).TupleConcat(1000).TupleConcat(
                   8).TupleConcat(1));
                ho_RegionTrans.Dispose();
                // Each selected piece becomes its axis-parallel bounding box, so
                // SmallestRectangle2 returns one entry per piece in hv_Length21.
                HOperatorSet.ShapeTrans(ho_SelectedRegions, out ho_RegionTrans, "rectangle1");
                HOperatorSet.SmallestRectangle2(ho_RegionTrans, out hv_Row1, out hv_Column1,
                    out hv_Phi1, out hv_Length11, out hv_Length21);

                //获取大面积的缠带区域
                ho_Region1.Dispose();
                HOperatorSet.Union1(ho_SelectedRegions, out ho_Region1);
                ho_ConnectedRegions2.Dispose();
                // The merged pieces are enclosed by one smallest rotated rectangle, whose
                // half-length hv_Length2 describes the whole band.
                HOperatorSet.ShapeTrans(ho_Region1, out ho_ConnectedRegions2, "rectangle2");
                HOperatorSet.SmallestRectangle2(ho_ConnectedRegions2, out hv_Row2, out hv_Column2,
                    out hv_Phi, out hv_Length1, out hv_Length2);

                //获取大面积与小面积区域的差集
                ho_Rectangle1.Dispose();
                // The part of the overall rectangle left after removing the per-piece boxes is the
                // material between and around the pieces, and the span is taken from it.
                HOperatorSet.Difference(ho_ConnectedRegions2, ho_RegionTrans, out ho_Rectangle1);
                // Keeps the smaller of the first two per-piece values in hv_Length11, overwriting
                // the earlier output; this needs at least two selected pieces, and it compares
                // only the first two.
                if ((int)(new HTuple(hv_Length21.TupleSelect(0).TupleGreater(hv_Length21.TupleSelect(
                    1)))) != 0)
                {
                    hv_Length11 = hv_Length21[1];
                }
                else
                {
                    hv_Length11 = hv_Length21[0];
                }

                //用圆形结构元素对差集区域进行开运算，以去除细微的噪点
                ho_RegionOpening2.Dispose();
                // The radius is the gap between the overall half-width and that smaller value,
                // plus 3, so slivers thinner than the difference vanish: hv_Length2 = 30 and
                // hv_Length11 = 22 give radius 11.
                HOperatorSet.OpeningCircle(ho_Rectangle1, out ho_RegionOpening2, ((hv_Length2 - hv_Length11).TupleAbs()) + 3);
                ho_ConnectedRegions3.Dispose();
                HOperatorSet.Connection(ho_RegionOpening2, out ho_ConnectedRegions3);
                ho_SelectedRegions1.Dispose();
                // max_area keeps the single component with the largest area, and that piece is the
                // one measured.
                HOperatorSet.SelectShapeStd(ho_ConnectedRegions3, out ho_SelectedRegions1, "max_area",
                    70);
                ho_RegionTrans1.Dispose();
                HOperatorSet.ShapeTrans(ho_SelectedRegions1, out ho_RegionTrans1, "rectangle1");
                // SmallestRectangle1 returns row1, column1, row2 and column2.
                HOperatorSet.SmallestRectangle1(ho_RegionTrans1, out hv_Row11, out hv_Column11,
                    out hv_Row21, out hv_Column21);

                // The threshold result held in ho_Region is released before the output is replaced
                // by a copy of the final rectangle.
                ho_Region.Dispose();
                ho_Region = ho_RegionTrans1.CopyObj(1, -1);
                // Column2 minus column1: a rectangle covering columns 140 to 260 gives 120, one
                // less than its pixel width of 121.
                hv_Distance = hv_Column21 - hv_Column11;

                ho_Reduced.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing.Dispose();
                ho_ConnectedRegions.Dispose();
                ho_RegionClosing1.Dispose();
                ho_RegionOpening1.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_SelectedRegions.Dispose();
                ho_RegionTrans.Dispose();
                ho_Region1.Dispose();
                ho_ConnectedRegions2.Dispose();
                ho_Rectangle1.Dispose();
                ho_RegionOpening2.Dispose();
                ho_ConnectedRegions3.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_RegionTrans1.Dispose();

                return;
            }

            catch (CalculatorException HDevExpDefaultException)
            {
                // On a CalculatorException the same intermediates, but not ho_Region, are released
                // before the exception is rethrown.
                ho_Reduced.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing.Dispose();
                ho_ConnectedRegions.Dispose();
                ho_RegionClosing1.Dispose();
                ho_RegionOpening1.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_SelectedRegions.Dispose();
                ho_RegionTrans.Dispose();
                ho_Region1.Dispose();
                ho_ConnectedRegions2.Dispose();
                ho_Rectangle1.Dispose();
                ho_RegionOpening2.Dispose();
                ho_ConnectedRegions3.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_RegionTrans1.Dispose();

                throw HDevExpDefaultException;
            }
        }
        #endregion
    }
}
