/*
 * Finds the pixels whose channel values fall inside six configured bounds within a loaded region,
 * smooths that region and records its area. The bounds and the mode string are exchanged with the
 * host as a seven-entry list in a fixed order. The "选取颜色" button lets the user set them from a
 * dialog. Calculate thresholds each of three channels and intersects the results, or uses only r1
 * and r2 on any other image. It then applies an opening and a closing before measuring the area.
 */
using System;
using System.Collections.Generic;
using Calculators;
using System.Windows.Forms;
using Utils;

namespace Operators
{
    /// <summary>
    /// 颜色检测，缺陷检测
    /// </summary>
    public class CheckColorOperator : EmptyOperator, ICalculator, ICloneable
    {
        public override string Type { get { return "缺陷检测"; } }
        public override string Mode { get { return ("颜色检测"); } }
        public override string Help { get { return ("挑选出颜色1到颜色2范围内的颜色区域"); } }
        public override bool ROI { get { return (false); } }
        public override bool MODEL { get { return true; } }
        public override bool VALUE { get { return true; } }

        /// <summary>
        /// Each pair is a lower and upper threshold bound for one channel. In hsv mode the three
        /// channels hold the transformed values rather than red, green and blue.
        /// </summary>
        private int r1 = 0, r2 = 0, g1 = 0, g2 = 0, b1 = 0, b2 = 0;
        private string model = "rgb";//模式rgb,hsv

        /// <summary>
        /// Entries 0 to 6 are read back by SetParameters in exactly this order, so the two lists
        /// must change together.
        /// </summary>
        public override List<object> GetParameters()
        {
            List<object> paraList = new List<object>();
            paraList.Add(r1);
            paraList.Add(r2);
            paraList.Add(g1);
            paraList.Add(g2);
            paraList.Add(b1);
            paraList.Add(b2);
            paraList.Add(model);
            return paraList;
        }

        public override void SetParameters(List<object> para)
        {
            try
            {
                // A list shorter than seven leaves every value unchanged, but the panel below is
                // still rebuilt. A failed conversion is rethrown after the earlier fields have
                // already been overwritten.
                if (para.Count >= 7)
                {
                    r1 = Convert.ToInt32(para[0]);
                    r2 = Convert.ToInt32(para[1]);
                    g1 = Convert.ToInt32(para[2]);
                    g2 = Convert.ToInt32(para[3]);
                    b1 = Convert.ToInt32(para[4]);
                    b2 = Convert.ToInt32(para[5]);
                    model = Convert.ToString(para[6]);

                }
                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public CheckColorOperator()
        {
            // With every bound at zero, each threshold keeps only pixels whose channel value is 0.
            r1 = g1 = b1 = r2 = g2 = b2 = 0;
            model = "rgb";
            createParaGroup();
        }

        /// <summary>
        /// 生成参数面板
        /// </summary>
        private void createParaGroup()
        {
            // Clearing first stops repeated calls from adding a second button.
            paras.clear();

            paras.addParameter("选取颜色", new EventHandler((sender, e) =>
            {
                try
                {
                    // The domain is reduced on the clone rather than on the object LoadPic
                    // returns.
                    HObject mImage = LoadPic(selectImage, ImagePath).Clone();
                    HObject roi = LoadROI(selectReg, GlobalVars);
                    // Restricting the image to the selected region keeps the colour picker from
                    // sampling pixels outside the area that will be inspected; without a region
                    // the whole image is shown, as Calculate uses it.
                    if (roi != null) HOperatorSet.ReduceDomain(mImage, roi, out mImage);
                    FrmGetColor frm = new FrmGetColor(mImage, r1, r2, g1, g2, b1, b2, model);
                    // Only OK copies the dialog's bounds back; Cancel keeps the previous settings.
                    if (frm.ShowDialog() == DialogResult.OK)
                    {
                        r1 = frm.RL;
                        r2 = frm.RH;
                        g1 = frm.GL;
                        g2 = frm.GH;
                        b1 = frm.BL;
                        b2 = frm.BH;
                        // The mode follows the dialog's HSV box.
                        model = frm.isHsv ? "hsv" : "rgb";
                    }
                    frm.Dispose();
                }
                catch (Exception ex) { error = ex.Message; }
            }
            ));
        }


        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            try
            {
                //开始计算耗时
                if (window == null)
                {
                    // The stopwatch restarts only when no window is given, yet it is stopped in
                    // finally on every run.
                    CalcTimeSW.Restart();
                }

                //切换图片与区域。
                HObject loadedImage, loadedRoi;
                LoadAll(out loadedImage, out loadedRoi);
                //显示必要项
                HObject roi;
                // Only the first object of the loaded region is copied, so a multi-object region
                // contributes just its first part.
                HOperatorSet.CopyObj(loadedRoi, out roi, 1, 1);
                HObject reduced;
                HOperatorSet.ReduceDomain(loadedImage, roi, out reduced);
                //在计算前查看使用的通道数。彩色图片取得三个通道。
                HTuple channels;
                // The channel count comes from the loaded image, which decides between the colour
                // and single-channel paths.
                HOperatorSet.CountChannels(loadedImage, out channels);
                //用于存储结果的区域
                HObject colorRegion, openedRegion, greenRegion, blueRegion, hv_ClosingCircles;
                if ((int)channels == 3)
                {
                    //以rgb三色分割图片，提供彩色算子。
                    HObject hv_Red, hv_Green, hv_Blue;

                    HOperatorSet.Decompose3(reduced, out hv_Red, out hv_Green, out hv_Blue);

                    //如果是HSV模式
                    if (model == "hsv")
                    {
                        // The model string doubles as the colour-space name, and the results
                        // overwrite the three channel variables.
                        HOperatorSet.TransFromRgb(hv_Red, hv_Green, hv_Blue, out hv_Red, out hv_Green, out hv_Blue, model);
                    }
                    //对分割得到的三通道进行颜色阈值算，得到通道中的某一区间。
                    HOperatorSet.Threshold(hv_Red, out colorRegion, r1, r2);
                    HOperatorSet.Threshold(hv_Green, out greenRegion, g1, g2);
                    HOperatorSet.Threshold(hv_Blue, out blueRegion, b1, b2);
                    //将三个通道中对应同颜色的区域进行交运算，得到彩色图片中的目标颜色。
                    HOperatorSet.Intersection(colorRegion, greenRegion, out colorRegion);
                    // After both intersections a pixel remains only if all three channels lie
                    // within their bounds.
                    HOperatorSet.Intersection(colorRegion, blueRegion, out colorRegion);
                }
                else
                {
                    //以单通道进行运算
                    HOperatorSet.Threshold(reduced, out colorRegion, r1, r2);
                }
                //开运算去除杂讯。
                HOperatorSet.OpeningCircle(colorRegion, out openedRegion, 2);
                //闭运算，补全缺陷内部的黑区。
                HOperatorSet.ClosingCircle(openedRegion, out hv_ClosingCircles, 3);
                //调试模式下显示运算结果。
                HalconUtils.TraceDebug(window, loadedImage, 0, true, "default");
                // The image is drawn first and the region over it, with time passed only for the
                // region.
                HalconUtils.TraceDebug(window, hv_ClosingCircles, time, false, "default");

                HTuple r, col, area;
                // An empty region gives area 0, so the recorded value reduces to transform alone.
                // For example, area 500 with field 0.01 and transform 2 records 7.
                HOperatorSet.AreaCenter(hv_ClosingCircles, out area, out r, out col);
                // The reported value is the area of the smoothed region scaled by field and offset
                // by transform, and that smoothed region is the one passed along.
                RecordResult(area.I * this.field + transform, hv_ClosingCircles);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // The exception is recorded as the result, as well as its message being stored in
                // error.
                RecordResult(ex);
            }
            //算法结束，统计时间，并回收内存。
            finally
            {
                CalcTimeSW.Stop();
                // A full collection is forced after every run, whether it succeeded or failed.
                GC.Collect();
            }
        }
    }
}
