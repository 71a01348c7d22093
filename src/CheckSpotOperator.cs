/*
 * Detects bright or dark spots inside the selected region and reports their area as the measured
 * value. Calculate loads the image and the model-aligned ROI through the base class's LoadAll and
 * restricts the image to that ROI. It segments either with a fixed gray range or with a dynamic
 * threshold between two median-filtered images, then removes noise with a circular opening. It
 * splits the result into connected parts, keeps those large enough and hands them to
 * HalconUtils.GetArea. The settings live in fields that are read and written both as an ordered
 * eight-item list (GetParameters/SetParameters) and through UI controls that createParaGroup
 * rebuilds whenever the gray mode changes.
 */
using Calculators;
using System;
using System.Collections.Generic;

namespace Operators
{
    /// <summary>
    /// MODEL is true, so LoadAll moves the ROI through the selected model's transform before the
    /// spot search runs.
    /// </summary>
    public class CheckSpotOperator : EmptyOperator, ICalculator
    {

        /// <summary>
        /// Holds two meanings: the lower threshold bound (0-255) in the absolute mode, and the
        /// median filter radius (kept within 1..10) in the relative mode.
        /// </summary>
        int grayStart;
        /// <summary>
        /// Upper threshold bound in the absolute mode; in the relative mode it is the minimum gray
        /// difference passed to DynThreshold as its offset.
        /// </summary>
        int grayEnd;
        /// <summary>
        /// Radius of the circular opening that removes small noise; its UI control allows 1.0 to
        /// 20.0 in steps of 0.1.
        /// </summary>
        double opening;
        bool isCluster;
        int minArea;
        /// <summary>
        /// Either "dark" or "light"; it is read only in the relative branch, where DynThreshold
        /// uses it as the light/dark selector.
        /// </summary>
        string errorSpot;
        string grayType;

        bool isMax;
        public override string Type
        {
            get { return "缺陷检测"; }
        }
        public override string Mode
        {
            get { return "斑点检测"; }
        }
        public override string Help
        {
            get { return ""; }
        }

        public override bool ROI
        {
            get { return false; }
        }
        public override bool MODEL
        {
            get { return true; }
        }
        public override bool VALUE
        {
            get { return true; }
        }

        /// <summary>
        /// The order here is a contract with SetParameters, which reads the same eight positions
        /// back by index, so both methods must change together.
        /// </summary>
        public override List<object> GetParameters()
        {
            List<object> para = new List<object>();
            para.Add(grayStart);//滚动条参数
            para.Add(grayEnd);//滚动条参数
            para.Add(opening);
            para.Add(isCluster);
            para.Add(minArea);//滚动条参数
            para.Add(errorSpot);
            para.Add(grayType);
            para.Add(isMax);
            return para;
        }

        public override void SetParameters(List<object> para)
        {
            try
            {
                // A list with fewer than eight entries leaves every field unchanged, but the
                // controls are still rebuilt from the current values.
                if (para.Count > 7)
                {
                    grayStart = Convert.ToInt32(para[0]);
                    grayEnd = Convert.ToInt32(para[1]);
                    opening = Convert.ToDouble(para[2]);
                    isCluster = Convert.ToBoolean(para[3]);
                    minArea = Convert.ToInt32(para[4]);
                    errorSpot = Convert.ToString(para[5]);
                    grayType = Convert.ToString(para[6]);
                    isMax = Convert.ToBoolean(para[7]);
                }
                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public CheckSpotOperator()
        {
            grayStart = 0;
            grayEnd = 255;
            opening = 1;
            isCluster = false;
            minArea = 20;
            errorSpot = "dark";
            grayType = "绝对灰度";
            isMax = false;
            createParaGroup();
        }

        /// <summary>
        /// Clears the control group and re-adds every control from the current field values; each
        /// handler writes its control's value straight back into the matching field.
        /// </summary>
        private void createParaGroup()
        {
            paras.clear();
            paras.addParameter("黑/白点", errorSpot, new string[] { "dark", "light" },
                (object sender, EventArgs e) =>
                {
                    System.Windows.Forms.ComboBox control = (System.Windows.Forms.ComboBox)sender;
                    errorSpot = (String)control.SelectedItem;
                });
            paras.addParameter("灰度模式", grayType, new string[] { "绝对灰度", "相对灰度" },
                (object sender, EventArgs e) =>
                {
                    System.Windows.Forms.ComboBox control = (System.Windows.Forms.ComboBox)sender;
                    grayType = (String)control.SelectedItem;
                    // Rebuilding swaps in the slider set for the newly chosen mode; the fields
                    // keep their values, and the clamp below applies to grayStart.
                    createParaGroup();
                    paras.Refresh();
                });
            if (grayType == "绝对灰度")
            {
                paras.addParameter("灰度起始", grayStart, 0, 255, 1, (object sender, EventArgs e) =>
                {
                    System.Windows.Forms.TrackBar control = (System.Windows.Forms.TrackBar)sender;
                    grayStart = control.Value;
                });

                paras.addParameter("灰度结束", grayEnd, 0, 255, 1, (object sender, EventArgs e) =>
                {
                    System.Windows.Forms.TrackBar control = (System.Windows.Forms.TrackBar)sender;
                    grayEnd = control.Value;
                });
            }
            else
            {
                // The stored value is clamped, not just the slider, so switching modes changes
                // grayStart: the default 0 becomes 1, and 200 becomes 10, which stays 10 after
                // switching back to absolute.
                if (grayStart > 10)
                {
                    grayStart = 10;
                }
                else if (grayStart < 1)
                {
                    grayStart = 1;
                }
                paras.addParameter("平滑系数", grayStart, 1, 10, 1, (object sender, EventArgs e) =>
                {
                    System.Windows.Forms.TrackBar control = (System.Windows.Forms.TrackBar)sender;
                    grayStart = control.Value;
                });
                paras.addParameter("灰度差异", grayEnd, 1, 255, 1, (object sender, EventArgs e) =>
                {
                    System.Windows.Forms.TrackBar control = (System.Windows.Forms.TrackBar)sender;
                    grayEnd = control.Value;
                });
            }
            paras.addParameter("去噪", opening, 1.0, 20.0, 0.1, (object sender, EventArgs e) =>
            {
                System.Windows.Forms.NumericUpDown control = (System.Windows.Forms.NumericUpDown)sender;
                opening = Convert.ToDouble(control.Value);
            });
            paras.addParameter("坏点最小面积", minArea, 0, 999, 1, (object sender, EventArgs e) =>
            {
                System.Windows.Forms.TrackBar control = (System.Windows.Forms.TrackBar)sender;
                minArea = control.Value;
            });
            paras.addParameter("取最大点", isMax, (object sender, EventArgs e) =>
            {
                System.Windows.Forms.CheckBox control = (System.Windows.Forms.CheckBox)sender;
                isMax = control.Checked;
            });
            paras.addParameter("相邻聚类", isCluster, (object sender, EventArgs e) =>
            {
                System.Windows.Forms.CheckBox control = (System.Windows.Forms.CheckBox)sender;
                isCluster = control.Checked;
            });

        }

        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject mImg, mROI, mDefect, mesRgn, mShape, mDynThres, mBigMap, mBigMap1;
            try
            {
                // The stopwatch restarts only when no window is given, but the finally block
                // always stops it, so CalTime reflects a fresh run only for calls without a
                // window.
                if (window == null)
                    CalcTimeSW.Restart();
                LoadAll(out mImg, out mROI);
                int hv_Area;

                HOperatorSet.CopyObj(mROI, out mDefect, 1, 1);
                HalconUtils.TraceDebug(window, mDefect, time, false, "default");
                HOperatorSet.ReduceDomain(mImg, mDefect, out mesRgn);
                HalconUtils.TraceDebug(window, mesRgn, time, false, "default");
                if (grayType == "相对灰度")
                {
                    // mBigMap is a smoothed background with radius grayStart, and mBigMap1 is the
                    // image with radius 1; with grayStart 5, grayEnd 30 and "dark", pixels at
                    // least 30 darker than the radius-5 median are selected.
                    HOperatorSet.MedianImage(mesRgn, out mBigMap, "circle", grayStart, "mirrored");
                    HOperatorSet.MedianImage(mesRgn, out mBigMap1, "circle", 1, "mirrored");
                    HOperatorSet.DynThreshold(mBigMap1, mBigMap, out mDynThres, grayEnd, errorSpot);
                }
                else
                {
                    HOperatorSet.Threshold(mesRgn, out mDynThres, grayStart, grayEnd);
                }
                // mBigMap is reused here for the opened region, replacing the median image it held
                // in the relative branch.
                HOperatorSet.OpeningCircle(mDynThres, out mBigMap, opening);
                HalconUtils.TraceDebug(window, mBigMap, time, false, "default");
                HOperatorSet.Connection(mBigMap, out mShape);
                // Keeps components whose pixel area is between minArea and 99999; a minArea of 20
                // drops specks of 19 pixels or fewer.
                HOperatorSet.SelectShape(mShape, out mesRgn, "area", "and", minArea, 99999);
                HalconUtils.GetArea(mesRgn, isMax, isCluster, out hv_Area,
                    out mDefect);
                HalconUtils.TraceDebug(window, mImg, 0, true, "default");
                HalconUtils.TraceDebug(window, mDefect, time, false, "default");
                // The reported value is the area scaled linearly, for example 150 px with field
                // 0.01 and transform 0 gives 1.5, which RecordResult then checks against the base
                // class's min/max limits.
                RecordResult((hv_Area * field) + transform, mDefect);

            }
            catch (Exception ex)
            {
                // The message stays readable through the Error property until ClearError is
                // called, while RecordResult marks the result as failed.
                error = ex.Message;
                RecordResult(ex);
            }
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }
    }
}
