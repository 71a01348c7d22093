/*
 * Measures how badly a round part's rim is chipped, or how far its outline departs from an
 * ellipse, inside a taught region. Calculate loads the image and region with LoadAll and
 * thresholds the gray range grayStart..grayEnd. It closes and fills the part, then repaints it as
 * white on black so a subpixel threshold yields a one-contour rim outline. In the standard mode, a
 * strip rotated around the enclosing circle's centre samples that rim in step-degree slices and
 * keeps the deepest radial deviation above minLost. In the corrected mode, the area by which the
 * filled part differs from its fitted ellipse is reported. Both results go to RecordResult scaled
 * by field and offset by transform.
 */
using Calculators;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace Operators {
    public class CheckCirCornerOperator : EmptyOperator {
        /// <summary>
        /// Selects the branch in Calculate and must equal one of the two combo items exactly; any
        /// other string skips both detection branches.
        /// </summary>
        private string circleMode = "标准圆圆周检测";//圆的模式
        private int grayStart = 0;//灰度起始
        private int grayEnd = 255;//灰度结束
        /// <summary>
        /// Degrees between sampling strips; 360 / step is the strip count, so 90 gives 4 strips.
        /// </summary>
        private int step = 50;//旋转步长
        /// <summary>
        /// Compared with the radial depth in pixels, before the field and transform scaling is
        /// applied.
        /// </summary>
        private int minLost = 5;//最小缺失尺寸

        public override string Type { get { return "缺陷检测"; } }
        public override string Mode { get { return "圆边缺角"; } }
        public override string Help { get { return ""; } }
        public override bool ROI { get { return false; } }
        public override bool MODEL { get { return true; } }
        public override bool VALUE { get { return true; } }

        public CheckCirCornerOperator() {
            // Built here so the parameter controls show the defaults before any SetParameters
            // call.
            createParaGroup();
        }

        /// <summary>
        /// 取得参数
        /// </summary>
        /// <returns></returns>
        public override List<object> GetParameters() {
            List<object> para = new List<object>();
            // The order here is the index order that SetParameters reads back.
            para.Add(circleMode);
            para.Add(grayStart);
            para.Add(grayEnd);
            para.Add(step);
            para.Add(minLost);
            return para;
        }

        /// <summary>
        /// 设置参数并创建参数组
        /// </summary>
        /// <param name="para"></param>
        public override void SetParameters(List<object> para) {
            try {
                // A list with fewer than five entries keeps the current values but still rebuilds
                // the controls.
                if (para.Count > 4) {
                    circleMode = Convert.ToString(para[0]);
                    grayStart = Convert.ToInt32(para[1]);
                    grayEnd = Convert.ToInt32(para[2]);
                    step = Convert.ToInt32(para[3]);
                    minLost = Convert.ToInt32(para[4]);
                }
                createParaGroup();
            }
            catch (FormatException) {
                throw;
            }
        }

        /// <summary>
        /// 创建参数组
        /// </summary>
        private void createParaGroup() {
            paras.clear();
            // Each handler writes the control's value straight into its field, so a UI change
            // takes effect on the next Calculate without a SetParameters call.
            paras.addParameter("检测方法", circleMode, new string[] { "标准圆圆周检测", "补正圆检测" }, (sender, e) => {
                ComboBox c = (ComboBox)sender;
                circleMode = (String)c.SelectedItem;
            });
            paras.addParameter("灰度起始", grayStart, 0, 255, 1, (sender, e) => {
                TrackBar c = (TrackBar)sender;
                grayStart = c.Value;
            });
            paras.addParameter("灰度结束", grayEnd, 0, 255, 1, (sender, e) => {
                TrackBar c = (TrackBar)sender;
                grayEnd = c.Value;
            });
            paras.addParameter("旋转步长", step, 0, 360, 1, (sender, e) => {
                TrackBar c = (TrackBar)sender;
                step = c.Value;
            });
            paras.addParameter("最小缺失尺寸", minLost, 0, 999, 1, (sender, e) => {
                TrackBar c = (TrackBar)sender;
                minLost = c.Value;
            });
        }

        /// <summary>
        /// 计算算子
        /// </summary>
        /// <param name="window">绘画窗口</param>
        /// <param name="time">停留时间</param>
        public override void Calculate(HWindowPlusControl window = null, int time = 0) {

            HObject ho_Image, ho_Region, ho_CirRegion, ho_CirImage, ho_PaintImage;
            HObject ho_Region1, ho_Region2, ho_OuterRegion, ho_RegionDifference2;
            HObject ho_xld, ho_SelectedXld, ho_MeasureRect, ho_RotatedRect, ho_Intersection, ho_LostRegions;
            HTuple hv_Row, hv_Column, hv_Radius, hv_HomMat2DIdentity, hv_HomMat2DRotate;
            HTuple hv_DistanceMin, hv_DistanceMax, hv_MaxDepth, hv_Depth;
            HTuple hv_Area, hv_Row1, hv_Column1;
            try {
                // The stopwatch is only recreated for a run with no display window.
                if (window == null) {
                    CalcTimeSW = new Stopwatch();
                    CalcTimeSW.Start();
                }

                LoadAll(out ho_Image, out ho_Region);

                HOperatorSet.CopyObj(ho_Region, out ho_CirRegion, 1, 1);
                // Restricts the image to a copy of the taught region, so the threshold only sees
                // pixels inside it.
                HOperatorSet.ReduceDomain(ho_Image, ho_CirRegion, out ho_CirImage);

                HalconUtils.TraceDebug(window, ho_CirImage, time);

                HOperatorSet.Threshold(ho_CirImage, out ho_Region2, grayStart, grayEnd);//阈值分割
                // Closing with radius 3.5 bridges small gaps in the thresholded part, and FillUp
                // then removes holes, so only rim defects change the outline.
                HOperatorSet.ClosingCircle(ho_Region2, out ho_Region1, 3.5);
                HalconUtils.ImageToGray(ho_Image, out ho_CirImage);
                HOperatorSet.FillUp(ho_Region1, out ho_CirRegion);
                //复原圆区域
                HOperatorSet.PaintRegion(ho_CirRegion, ho_CirImage, out ho_CirImage, 255, "fill");
                HOperatorSet.Complement(ho_CirRegion, out ho_OuterRegion);
                // Leaves a binary image: part pixels at 255, everything else at 0.
                HOperatorSet.PaintRegion(ho_OuterRegion, ho_CirImage, out ho_PaintImage, 0, "fill");
                // With levels of only 0 and 255, a threshold of 50 traces exactly the part
                // boundary; SelectObj keeps the first contour.
                HOperatorSet.ThresholdSubPix(ho_PaintImage, out ho_xld, 50);
                HOperatorSet.SelectObj(ho_xld, out ho_SelectedXld, 1);
                // "margin" makes a region of the outline alone, so each strip intersection below
                // holds only rim pixels.
                HOperatorSet.GenRegionContourXld(ho_SelectedXld, out ho_Region1, "margin");
                HalconUtils.TraceDebug(window, ho_Region1, time, false);

                //缺角检测
                if (circleMode == "标准圆圆周检测") {
                    int pNum, halfHeight;
                    //只能360度整除
                    pNum = 360 / step;
                    halfHeight = 0;
                    // The smallest enclosing circle gives the nominal radius, so chips pull rim
                    // points inside it.
                    HOperatorSet.SmallestCircle(ho_CirRegion, out hv_Row, out hv_Column, out hv_Radius);

                    // Half-height of the sampling strip, equal to the arc length of one step. For
                    // example, radius 100 and step 50 (7 steps) give ceil(89.76) = 90, so the strip
                    // is 180 px tall. It runs from the centre to 10 px beyond the left rim.
                    halfHeight = (int)Math.Ceiling(2 * Math.PI * hv_Radius.D / pNum);
                    HOperatorSet.GenRectangle1(out ho_MeasureRect, hv_Row - halfHeight, hv_Column - hv_Radius - 10,
                        hv_Row + halfHeight, hv_Column);

                    HOperatorSet.HomMat2dIdentity(out hv_HomMat2DIdentity);
                    HOperatorSet.GenEmptyObj(out ho_LostRegions);
                    hv_MaxDepth = 0;

                    for (int i = 0; i < pNum; i++) {
                        // Step / 2 uses integer division, so step 50 gives strip angles -25, 25,
                        // 75 and so on up to 275 degrees.
                        HOperatorSet.HomMat2dRotate(hv_HomMat2DIdentity, ((new HTuple(i * step - step / 2)).TupleRad()),
                            hv_Row, hv_Column, out hv_HomMat2DRotate);

                        HOperatorSet.AffineTransRegion(ho_MeasureRect, out ho_RotatedRect, hv_HomMat2DRotate, "false");//旋转补正半径图区域 

                        HOperatorSet.Intersection(ho_Region1, ho_RotatedRect, out ho_Intersection);
                        // DistancePr gives the nearest and farthest rim pixel from the circle
                        // centre within this strip.
                        HOperatorSet.DistancePr(ho_Intersection, hv_Row, hv_Column, out hv_DistanceMin, out hv_DistanceMax);

                        // Depth is the larger deviation either way: radius 100 with distances 92
                        // and 101 gives max(8, 1) = 8, which exceeds a minLost of 5.
                        hv_Depth = hv_Radius - hv_DistanceMin > hv_DistanceMax - hv_Radius
                            ? hv_Radius - hv_DistanceMin : hv_DistanceMax - hv_Radius;
                        if (hv_Depth > minLost) {
                            hv_MaxDepth = hv_Depth > hv_MaxDepth ? hv_Depth : hv_MaxDepth;
                            HalconUtils.TraceDebug(window, ho_RotatedRect, 10, false);
                            // Every strip over the limit adds its rim piece to the lost regions,
                            // while only the largest depth becomes the measured value.
                            HOperatorSet.ConcatObj(ho_LostRegions, ho_Intersection, out ho_LostRegions);
                        }
                    }
                    //计算结果
                    RecordResult(hv_MaxDepth.D * field + transform, ho_LostRegions);
                }
                //计算最大圆
                else if (circleMode == "补正圆检测") {
                    // Replaces the part with its fitted ellipse.
                    HOperatorSet.ShapeTrans(ho_CirRegion, out ho_OuterRegion, "ellipse");
                    //差补正区域
                    HOperatorSet.SymmDifference(ho_OuterRegion, ho_CirRegion, out ho_RegionDifference2);
                    // Opening with radius 3.5 drops sliver differences narrower than about 7 px,
                    // leaving only real bumps and missing pieces.
                    HOperatorSet.OpeningCircle(ho_RegionDifference2, out ho_Region2, 3.5);
                    HalconUtils.TraceDebug(window, ho_RegionDifference2, time, false);
                    // The measured value is the remaining area in pixels.
                    HOperatorSet.AreaCenter(ho_Region2, out hv_Area, out hv_Row1, out hv_Column1);

                    //计算结果
                    RecordResult(hv_Area.D * field + transform, ho_Region2);
                }
            }
            catch (Exception err) {
                // The message is kept in error, and RecordResult receives the exception instead of
                // a measurement.
                error = err.Message;       //记录计算错误的原因  
                RecordResult(err);//失败创建一个空的区域
            }
            finally {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }
    }
}
