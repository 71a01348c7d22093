/*
 * Measures the distance between two straight edges found along a measurement profile laid across a
 * taught region. Calculate fits a rotated rectangle to the region and turns its angle and
 * half-lengths so the profile runs across either the left/right or the top/bottom sides. Halcon's
 * MeasurePos then finds the first edge with the edge-1 settings and the last edge with the edge-2
 * settings. The distance between the two points is drawn as a thin bar and passed to RecordResult
 * after scaling by field and offset by transform. The result colour is green inside the band
 * narrowed by warningRank at both ends of min..max, otherwise yellow or red depending on
 * Result.quality.
 */
using Calculators;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace Operators
{
    public class MeasurePosOperator : EmptyOperator
    {
        /// <summary>
        /// 边缘1灵敏度
        /// </summary>
        private double sigmaLeft = 1;
        /// <summary>
        /// 边缘1阈值
        /// </summary>
        private int thresholdLeft = 20;
        /// <summary>
        /// 边缘1方式
        /// </summary>
        private string transitionLeft = "黑-白边缘";
        /// <summary>
        /// 边缘2灵敏度
        /// </summary>
        private double sigmaRight = 1;
        /// <summary>
        /// 边缘2阈值
        /// </summary>
        private int thresholdRight = 20;
        /// <summary>
        /// 边缘2方式
        /// </summary>
        private string transitionRight = "白-黑边缘";
        /// <summary>
        /// 方向
        /// </summary>
        private string side = "上下边";
        /// <summary>
        /// 警告范围
        /// </summary>
        private double warningRank = 0;

        public override String Type { get { return "尺寸测量"; } }
        public override string Mode { get { return "黑白边缘测量"; } }
        public override string Help { get { return ""; } }
        public override bool ROI { get { return false; } }
        public override bool MODEL { get { return true; } }
        public override bool VALUE { get { return true; } }

        public override List<object> GetParameters()
        {
            List<object> para = new List<object>();
            // The order here is the index order that SetParameters reads.
            para.Add(side);
            para.Add(sigmaLeft);
            para.Add(thresholdLeft);
            para.Add(transitionLeft);
            para.Add(sigmaRight);
            para.Add(thresholdRight);
            para.Add(transitionRight);
            para.Add(warningRank);
            return para;
        }

        public override void SetParameters(List<object> para)
        {
            try
            {
                // The first seven values need at least seven entries; with exactly seven,
                // warningRank keeps its current value.
                if (para.Count > 6)
                {
                    side = Convert.ToString(para[0]);
                    sigmaLeft = Convert.ToDouble(para[1]);
                    thresholdLeft = Convert.ToInt32(para[2]);
                    transitionLeft = Convert.ToString(para[3]);
                    sigmaRight = Convert.ToDouble(para[4]);
                    thresholdRight = Convert.ToInt32(para[5]);
                    transitionRight = Convert.ToString(para[6]);
                }
                if (para.Count > 7)
                {
                    warningRank = Convert.ToDouble(para[7]);
                }
                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public MeasurePosOperator()
        {
            createParaGroup();
        }

        private void createParaGroup()
        {
            paras.clear();
            // The chosen side decides how Calculate rotates the fitted rectangle before measuring.
            paras.addParameter("测量边", side, new string[] { "左右边", "上下边" }, (sender, e) => {
                ComboBox c = (ComboBox)sender;
                side = (String)c.SelectedItem;
            });
            #region
            paras.addParameter("边缘1模式", transitionLeft, new string[] { "黑-白边缘", "白-黑边缘", "两者" }, (sender, e) => {
                ComboBox c = (ComboBox)sender;
                transitionLeft = (String)c.SelectedItem;
            });
            // Sigma is the Gaussian smoothing MeasurePos applies along the profile, and the
            // threshold from the next control is the minimum edge amplitude it accepts.
            paras.addParameter("边缘1精确度", sigmaLeft, 0.5, 10, 0.1, (sender, e) => {
                NumericUpDown c = (NumericUpDown)sender;
                sigmaLeft = Convert.ToDouble(c.Value);
            });
            paras.addParameter("边缘1灵敏度", thresholdLeft, 1, 100, 1, (sender, e) => {
                TrackBar c = (TrackBar)sender;
                thresholdLeft = c.Value;
            });
            #endregion
            #region
            paras.addParameter("边缘2模式", transitionRight, new string[] { "黑-白边缘", "白-黑边缘", "两者" }, (sender, e) => {
                ComboBox c = (ComboBox)sender;
                transitionRight = (String)c.SelectedItem;
            });
            paras.addParameter("边缘2精确度", sigmaRight, 0.5, 10, 0.1, (sender, e) => {
                NumericUpDown c = (NumericUpDown)sender;
                sigmaRight = Convert.ToDouble(c.Value);
            });
            paras.addParameter("边缘2灵敏度", thresholdRight, 1, 100, 1, (sender, e) => {
                TrackBar c = (TrackBar)sender;
                thresholdRight = c.Value;
            });
            #endregion
            paras.addParameter("警告范围", warningRank, 0, 100, 0.01, (sender, e) => {
                NumericUpDown c = (NumericUpDown)sender;
                warningRank = Convert.ToDouble(c.Value);
            });
        }

        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="window"></param>
        /// <param name="time"></param>
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject ho_Image, ho_RectImage;
            HObject ho_ModelRegion, ho_ModelRegion2, ho_MeasureRectangle, ho_ResultRegion;
            HObject showPath1, showPath2, crossPath;

            HTuple hv_Row11, hv_Column11;
            HTuple hv_Row21, hv_Column21, hv_Row22, hv_Column22;
            HTuple hv_Width, hv_Height;
            HTuple hv_Phi, hv_Length1, hv_Length2;
            HTuple hv_Angle, hv_Distance;
            HTuple hv_transitionLeft, hv_transitionRight;
            HTuple hv_results1, hv_results2;

            try
            {
                if (window == null)
                {
                    CalcTimeSW = new Stopwatch();
                    CalcTimeSW.Start();
                }

                LoadAll(out ho_Image, out ho_ModelRegion);

                #region
                // Maps the UI labels to Halcon transition values; "两者" and any unrecognised label
                // both fall through to "all".
                if (transitionLeft == "黑-白边缘")
                {
                    hv_transitionLeft = "positive";
                }
                else if (transitionLeft == "白-黑边缘")
                {
                    hv_transitionLeft = "negative";
                }
                else
                {
                    hv_transitionLeft = "all";
                }
                if (transitionRight == "黑-白边缘")
                {
                    hv_transitionRight = "positive";
                }
                else if (transitionRight == "白-黑边缘")
                {
                    hv_transitionRight = "negative";
                }
                else
                {
                    hv_transitionRight = "all";
                }
                #endregion

                // Works on a copy so the loaded region object is not the one handed to the later
                // operators.
                HOperatorSet.CopyObj(ho_ModelRegion, out ho_ModelRegion2, 1, 1);

                //图像尺寸
                HOperatorSet.GetImageSize(ho_Image, out hv_Width, out hv_Height);

                #region 裁剪图像和区域
                HOperatorSet.ReduceDomain(ho_Image, ho_ModelRegion2, out ho_RectImage);
                HalconUtils.TraceDebug(window, ho_RectImage, time);

                // Phi is the orientation of the longer half-length Length1, between -90 and 90
                // degrees; the measure profile later runs along Length1 at angle Phi.
                HOperatorSet.SmallestRectangle2(ho_ModelRegion2, out hv_Row11, out hv_Column11,
                    out hv_Phi, out hv_Length1, out hv_Length2);

                HOperatorSet.TupleDeg(hv_Phi, out hv_Angle);

                double angle = hv_Angle.D;
                //左右边
                if (angle > -90 && angle < -45 && side == "左右边")
                {
                    HTuple hv_Temp1 = hv_Length1;
                    hv_Length1 = hv_Length2;
                    hv_Length2 = hv_Temp1;
                    angle = angle + 90;
                }
                //上下边
                if (angle >= -45 && angle <= 45 && side == "上下边")
                {
                    HTuple hv_Temp1 = hv_Length1;
                    hv_Length1 = hv_Length2;
                    hv_Length2 = hv_Temp1;
                    angle = angle - 90;
                }
                //左右边
                else if (angle <= 90 && angle > 45 && side == "左右边")
                {
                    HTuple hv_Temp1 = hv_Length1;
                    hv_Length1 = hv_Length2;
                    hv_Length2 = hv_Temp1;
                    angle = angle - 90;
                }
                //上下边
                else if (angle <= 90 && angle > 45 && side == "上下边")
                {
                    angle = angle - 180;
                }

                HOperatorSet.TupleRad(angle, out hv_Phi);

                // Nearest-neighbour sampling is used along the profile, and the image size lets
                // the measure object be set up for this image.
                HOperatorSet.GenMeasureRectangle2(hv_Row11, hv_Column11, hv_Phi, hv_Length1, hv_Length2,
                    hv_Width, hv_Height, "nearest_neighbor", out ho_MeasureRectangle);
                #endregion

                #region  第1边缘
                // "first" returns the edge nearest the start of the profile that matches edge 1's
                // polarity and threshold.
                HOperatorSet.MeasurePos(ho_RectImage, ho_MeasureRectangle, sigmaLeft, thresholdLeft, hv_transitionLeft,
                    "first", out hv_Row21, out hv_Column21, out hv_Distance, out hv_results1);

                // The two points work out to (row ± Length2·cos Phi, column ± Length2·sin Phi), a
                // segment across the full rectangle width perpendicular to the profile; with Phi 0
                // and Length2 100 it runs from row-100 to row+100 in the edge's column.
                HOperatorSet.GenContourPolygonXld(out showPath1, ((((hv_Phi - new HTuple(90).TupleRad()).TupleSin()) * (-hv_Length2)) + hv_Row21).TupleConcat(
                    ((hv_Phi + new HTuple(90).TupleRad()).TupleSin()) * (-hv_Length2) + hv_Row21),
                    ((((hv_Phi + new HTuple(90).TupleRad()).TupleCos()) * (-hv_Length2)) + hv_Column21).TupleConcat(
                    ((hv_Phi - new HTuple(90).TupleRad()).TupleCos()) * (-hv_Length2) + hv_Column21));

                // A 20 px cross rotated 45 degrees marks the found edge point.
                HOperatorSet.GenCrossContourXld(out crossPath, hv_Row21, hv_Column21, 20,
                    new HTuple(45).TupleRad());
                HalconUtils.TraceDebug(window, showPath1, 0, false);
                HalconUtils.TraceDebug(window, crossPath, time, false);
                #endregion

                #region 第2边缘
                HOperatorSet.MeasurePos(ho_RectImage, ho_MeasureRectangle, sigmaRight, thresholdRight,
                    hv_transitionRight, "last", out hv_Row22, out hv_Column22, out hv_Distance, out hv_results2);

                HOperatorSet.GenContourPolygonXld(out showPath2, (((((hv_Phi - new HTuple(90).TupleRad()).TupleSin()) * (-hv_Length2)) + hv_Row22)).TupleConcat(
                    (((hv_Phi + new HTuple(90).TupleRad()).TupleSin()) * (-hv_Length2) + hv_Row22)),
                    ((((hv_Phi + new HTuple(90).TupleRad()).TupleCos()) * (-hv_Length2)) + hv_Column22).TupleConcat(
                    ((hv_Phi - new HTuple(90).TupleRad()).TupleCos()) * (-hv_Length2) + hv_Column22));

                HOperatorSet.GenCrossContourXld(out crossPath, hv_Row22, hv_Column22, 20,
                    new HTuple(45).TupleRad());
                HalconUtils.TraceDebug(window, showPath2, 0, false);
                HalconUtils.TraceDebug(window, crossPath, time, false);
                #endregion

                #region
                // Straight-line distance in pixels between the two edge points.
                HOperatorSet.DistancePp(hv_Row21, hv_Column21, hv_Row22, hv_Column22,
                    out hv_Distance);

                if (side == "上下边")
                {
                    // A bar centred between the edges along Phi, half as long as the distance and
                    // 1 px wide, joins the two points for display.
                    HOperatorSet.GenRectangle2(out ho_ResultRegion, (hv_Row21 + hv_Row22) / 2, (hv_Column21 + hv_Column22) / 2,
                    hv_Phi, hv_Distance / 2, 0.5);

                    HalconUtils.TraceDebug(window, ho_Image, 0);
                    HalconUtils.TraceDebug(window, showPath2, 0, false);
                    HalconUtils.TraceDebug(window, showPath1, 0, false);
                    HalconUtils.TraceDebug(window, ho_ResultRegion, time, false, "fill");
                }
                else
                {
                    HOperatorSet.GenRectangle2(out ho_ResultRegion, (hv_Row21 + hv_Row22) / 2, (hv_Column21 + hv_Column22) / 2,
                    hv_Phi, hv_Distance / 2, 0.5);

                    HalconUtils.TraceDebug(window, ho_Image, 0);
                    HalconUtils.TraceDebug(window, showPath2, 0, false);
                    HalconUtils.TraceDebug(window, showPath1, 0, false);
                    HalconUtils.TraceDebug(window, ho_ResultRegion, time, false, "fill");
                }

                // The pixel distance is scaled by field and offset by transform before it is
                // recorded.
                RecordResult(hv_Distance.D * field + transform, ho_ResultRegion);
                // With min 10, max 12 and warningRank 0.2, measures from 10.2 to 11.8 are green;
                // outside that band the colour depends on Result.quality.
                if (Result.measure >= min + warningRank && Result.measure <= max - warningRank) {
                    result.regColor = "green";
                }
                else if (Result.quality) {
                    result.regColor = "yellow";
                }
                else {
                    result.regColor = "red";
                }
                #endregion
            }
            catch (Exception err)
            {
                // The message is kept in error, and RecordResult receives the exception instead of
                // a measurement.
                error = err.Message;       //记录计算错误的原因  
                RecordResult(err);//失败创建一个空的区域
            }
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }
    }
}
