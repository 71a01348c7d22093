/*
 * Measures the distance between a chosen point at the left and at the right of a dark area and
 * records it as a scaled value. The two settings, blackLeft and blackRight, are stored as strings,
 * round-tripped through GetParameters and SetParameters, and edited through combo boxes built in
 * createParaGroup. Calculate turns each setting into index 1 or 2 and passes the first loaded
 * region and both indices to measure_black_line. That method finds a bright area, locates the dark
 * part inside it, and returns a line segment and its length for the selected combination. The
 * length is recorded multiplied by field plus transform, or the exception is recorded on failure.
 */
using System;
using System.Collections.Generic;
using Calculators;

namespace Operators
{
    class OpMeasureBlackLine : EmptyOperator, ICalculator, ICloneable
    {
        #region 参数
        /// <summary>
        /// Both settings hold "上边" or "下边" as offered by the combo boxes; they start as "上边" and
        /// are read again on every Calculate.
        /// </summary>
        string blackLeft, blackRight;
        #endregion
        #region 基础函数

        public override string Type { get { return "尺寸测量"; } }
        public override string Mode { get { return "黑色胶左右端距离测量"; } }
        public override string Help { get { return ""; } }

        public override bool ROI { get { return false; } }
        public override bool MODEL { get { return true; } }
        public override bool VALUE { get { return true; } }

        /// <summary>
        /// Returns the two settings in the order SetParameters reads them back, left first.
        /// </summary>
        public override List<object> GetParameters()
        {
            List<object> para = new List<object>();
            para.Add(blackLeft);
            para.Add(blackRight);
            return para;
        }

        public override void SetParameters(List<object> para)
        {
            try
            {
                // A list with fewer than two items leaves both settings unchanged. Otherwise the
                // items are converted with ToString, so any object type is accepted, and the group
                // is rebuilt so the combo boxes show the new values.
                if (para.Count > 1)
                {
                    blackLeft = para[0].ToString();
                    blackRight = para[1].ToString();
                }
                createParaGroup();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public OpMeasureBlackLine()
        {
            blackLeft = "上边";
            blackRight = "上边";
            createParaGroup();
        }

        private void createParaGroup()
        {

            paras.clear();
            // Each handler casts the sender to a ComboBox and copies its SelectedItem into the
            // matching field, so an edit takes effect on the next Calculate without calling
            // SetParameters; a null selection ends up as index 2.
            paras.addParameter("左端", blackLeft, new string[] { "上边", "下边" }, (sender, e) =>
            {
                var s = ((System.Windows.Forms.ComboBox)sender);
                blackLeft = (string)s.SelectedItem;
            });
            paras.addParameter("右端", blackRight, new string[] { "上边", "下边" }, (sender, e) =>
            {
                var s = ((System.Windows.Forms.ComboBox)sender);
                blackRight = (string)s.SelectedItem;
            });

        }

        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            try
            {
                // Timing restarts only for runs without a display window; the finally block always
                // stops the stopwatch and forces a collection.
                if (window == null) CalcTimeSW.Restart();

                HTuple hv_Distance;
                HObject CutImage, ro1, ro;
                LoadAll(out CutImage, out ro1);
                int index1 = 0;
                // Only the exact text "上边" maps to 1, while "下边", null or any other text maps to
                // 2, so Calculate always passes 1 or 2 for each index.
                if (blackLeft == "上边")
                {
                    index1 = 1;
                }
                else
                {
                    index1 = 2;
                }
                int index2 = 0;
                if (blackRight == "上边")
                {
                    index2 = 1;
                }
                else
                {
                    index2 = 2;
                }
                // Only the first object of the loaded region is passed on.
                HOperatorSet.CopyObj(ro1, out ro, 1, 1);
                measure_black_line(CutImage,ro,out HObject ho_Region, index1, index2, out hv_Distance);

                // The image is traced first with isClear set and the line region after it, so the
                // line is drawn over the image.
                HalconUtils.TraceDebug(window, CutImage, 10, isClear: true);
                HalconUtils.TraceDebug(window, ho_Region, time);
                // With a distance of 400.5, field 0.01 and transform 0, the recorded value is
                // 4.005.
                RecordResult(((double)hv_Distance) * field + transform, ho_Region);
            }
            catch (Exception e)
            {
                error = e.Message;
                RecordResult(e);
            }
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }

        /// <summary>
        /// Returns in ho_region a line segment, and in hv_distance its length, between a point at
        /// the left edge and a point at the right edge of the dark part's bounding rectangle,
        /// chosen by hv_index1 and hv_index2. If either index is neither 1 nor 2, no branch runs
        /// and both outputs stay empty.
        /// </summary>
        public void measure_black_line(HObject ho_image, HObject ho_ROI_0, out HObject ho_region,
            HTuple hv_index1, HTuple hv_index2, out HTuple hv_distance)
        {
            // Local iconic variables 

            HObject ho_ImageToBeScale, ho_ImageScaled, ho_Region, ho_ConnectedRegions;
            HObject ho_SelectedRegions, ho_RegionOpening, ho_RegionClosing;
            HObject ho_RegionOpening1;
            HObject ho_ImageReduced1, ho_RegionDynThresh, ho_RegionOpening2;
            HObject ho_RegionTrans;

            // Local control variables 

            HTuple hv_Value;
            HTuple hv_Row1 = null, hv_Column1 = null, hv_Row2 = null;
            HTuple hv_Column2 = null, hv_Center_Row = null;
            HTuple hv_Line_end = new HTuple(), hv_Line_init = new HTuple();
            hv_distance = new HTuple();
            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_region);
            HOperatorSet.GenEmptyObj(out ho_ImageToBeScale);
            HOperatorSet.GenEmptyObj(out ho_ImageScaled);
            HOperatorSet.GenEmptyObj(out ho_Region);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening1);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced1);
            HOperatorSet.GenEmptyObj(out ho_RegionDynThresh);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening2);
            HOperatorSet.GenEmptyObj(out ho_RegionTrans);
            HObject ho_TransLine;
            HOperatorSet.GenEmptyObj(out ho_TransLine);
            try
            {
                ho_ImageToBeScale.Dispose();
                HOperatorSet.ReduceDomain(ho_image, ho_ROI_0, out ho_ImageToBeScale);
                ho_ImageScaled.Dispose();
                // Gray values are multiplied by 2.23684 with no offset, so the 220–255 threshold
                // keeps pixels whose original value is about 98.4 or more (220 / 2.23684).
                HOperatorSet.ScaleImage(ho_ImageToBeScale, out ho_ImageScaled, 2.23684, 0);
                ho_Region.Dispose();
                HOperatorSet.Threshold(ho_ImageScaled, out ho_Region, 220, 255);
                ho_RegionOpening.Dispose();
                // A radius-2 opening removes specks, and the tall 20×100 closing joins pieces
                // stacked vertically. The 50×50 opening then discards parts that cannot hold that
                // square, and the largest remaining component bounds the search.
                HOperatorSet.OpeningCircle(ho_Region, out ho_RegionOpening, 2);
                ho_RegionClosing.Dispose();
                HOperatorSet.ClosingRectangle1(ho_RegionOpening, out ho_RegionClosing,
                    20, 100);
                ho_RegionOpening1.Dispose();
                HOperatorSet.OpeningRectangle1(ho_RegionClosing, out ho_RegionOpening1,
                    50, 50);
                ho_ConnectedRegions.Dispose();
                HOperatorSet.Connection(ho_RegionOpening1, out ho_ConnectedRegions);
                ho_SelectedRegions.Dispose();
                HOperatorSet.SelectShapeStd(ho_ConnectedRegions, out ho_SelectedRegions,
                    "max_area", 70);


                ho_ImageReduced1.Dispose();
                // BinaryThreshold runs on the scaled image within that component, picks its
                // threshold automatically by maximum histogram separability, and returns the dark
                // side.
                HOperatorSet.ReduceDomain(ho_ImageScaled, ho_SelectedRegions, out ho_ImageReduced1);

                ho_RegionDynThresh.Dispose();
                HOperatorSet.BinaryThreshold(ho_ImageReduced1, out ho_RegionDynThresh,
                    "max_separability", "dark", out hv_Value);

                ho_RegionOpening2.Dispose();
                // A radius-8 opening drops thin dark parts before the bounding rectangle is taken,
                // so Row1, Column1, Row2 and Column2 are that rectangle's inclusive corners.
                HOperatorSet.OpeningCircle(ho_RegionDynThresh, out ho_RegionOpening2,
                    8);

                ho_RegionTrans.Dispose();
                HOperatorSet.ShapeTrans(ho_RegionOpening2, out ho_RegionTrans, "rectangle1");
                HOperatorSet.SmallestRectangle1(ho_RegionTrans, out hv_Row1, out hv_Column1,
                    out hv_Row2, out hv_Column2);

                // Left points sit 15 rows above or below the rectangle's middle row, and right
                // points sit 15 rows inside its top or bottom edge. With rows 100 to 200, the
                // centre is 150, Line_end is 135 and Line_init is 165.
                hv_Center_Row = (hv_Row2 + hv_Row1) / 2;
                hv_Line_end = hv_Center_Row - 15;
                hv_Line_init = hv_Center_Row + 15;

                // For the left end, index 1 uses Line_end and index 2 uses Line_init; for the
                // right end, index 1 uses Row1 + 15 and index 2 uses Row2 - 15. The four branches
                // cover each combination.
                if ((int)((new HTuple(hv_index1.TupleEqual(1))).TupleAnd(new HTuple(hv_index2.TupleEqual(
                    2)))) != 0)
                {
                    HOperatorSet.DistancePp(hv_Line_end, hv_Column1, hv_Row2 - 15, hv_Column2,
                        out hv_distance);
                    ho_TransLine.Dispose();
                    HOperatorSet.GenRegionLine(out ho_TransLine, hv_Line_end, hv_Column1, hv_Row2 - 15,
                        hv_Column2);
                    // The line is copied into the output so it survives the disposal of
                    // ho_TransLine below.
                    ho_region.Dispose();
                    ho_region = ho_TransLine.CopyObj(1, -1);
                }
                else if ((int)((new HTuple(hv_index1.TupleEqual(2))).TupleAnd(new HTuple(hv_index2.TupleEqual(
                    1)))) != 0)
                {
                    HOperatorSet.DistancePp(hv_Line_init, hv_Column1, hv_Row1 + 15, hv_Column2,
                        out hv_distance);
                    ho_TransLine.Dispose();
                    HOperatorSet.GenRegionLine(out ho_TransLine, hv_Line_init, hv_Column1, hv_Row1 + 15,
                        hv_Column2);

                    ho_region.Dispose();
                    ho_region = ho_TransLine.CopyObj(1, -1);
                }
                else if ((int)((new HTuple(hv_index1.TupleEqual(1))).TupleAnd(new HTuple(hv_index2.TupleEqual(
                    1)))) != 0)
                {
                    // Example for indices 1 and 1 with rows 100 to 200 and columns 50 to 450: the
                    // points are (135, 50) and (115, 450), and DistancePp gives the square root of
                    // 400² + 20², about 400.5.
                    HOperatorSet.DistancePp(hv_Line_end, hv_Column1, hv_Row1 + 15, hv_Column2,
                        out hv_distance);
                    ho_TransLine.Dispose();
                    HOperatorSet.GenRegionLine(out ho_TransLine, hv_Line_end, hv_Column1, hv_Row1 + 15,
                        hv_Column2);

                    ho_region.Dispose();
                    ho_region = ho_TransLine.CopyObj(1, -1);
                }
                else if ((int)((new HTuple(hv_index1.TupleEqual(2))).TupleAnd(new HTuple(hv_index2.TupleEqual(
                    2)))) != 0)
                {
                    HOperatorSet.DistancePp(hv_Line_init, hv_Column1, hv_Row2 - 15, hv_Column2,
                        out hv_distance);
                    ho_TransLine.Dispose();
                    HOperatorSet.GenRegionLine(out ho_TransLine, hv_Line_init, hv_Column1, hv_Row2 - 15,
                        hv_Column2);
                    ho_region.Dispose();
                    ho_region = ho_TransLine.CopyObj(1, -1);
                }

                // All intermediates, including ho_TransLine, are released, and only ho_region goes
                // back to the caller.
                ho_ImageToBeScale.Dispose();
                ho_ImageScaled.Dispose();
                ho_Region.Dispose();
                ho_ConnectedRegions.Dispose();
                ho_SelectedRegions.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing.Dispose();
                ho_RegionOpening1.Dispose();
                ho_ImageReduced1.Dispose();
                ho_RegionDynThresh.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionTrans.Dispose();
                ho_TransLine.Dispose();

                return;
            }
            catch (CalculatorException HDevExpDefaultException)
            {
                // On a CalculatorException, the same objects are released before the exception is
                // rethrown to Calculate.
                ho_ImageToBeScale.Dispose();
                ho_ImageScaled.Dispose();
                ho_Region.Dispose();
                ho_ConnectedRegions.Dispose();
                ho_SelectedRegions.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing.Dispose();
                ho_RegionOpening1.Dispose();
                ho_ImageReduced1.Dispose();
                ho_RegionDynThresh.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionTrans.Dispose();
                ho_TransLine.Dispose();

                throw HDevExpDefaultException;
            }
        }
    }
    #endregion
}
