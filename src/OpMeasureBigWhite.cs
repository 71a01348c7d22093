/*
 * Measures the horizontal extent of a bright band inside a region and records it as a scaled
 * value. Calculate loads the working image and region through the inherited LoadAll and passes the
 * first region to measure_big_white. It then draws the result and records the width multiplied by
 * field plus transform, or records the exception if any step throws. measure_big_white runs a
 * fixed HALCON pipeline: two rounds of thresholding and morphology isolate one blob, which is
 * replaced by its bounding rectangle, and the column span of that rectangle is returned. The
 * operator exposes no tunable parameters, and every threshold and structuring size is a literal.
 */
using Calculators;
using System;
using System.Collections.Generic;

namespace Operators
{
    class OpMeasureBigWhite : EmptyOperator, ICalculator, ICloneable
    {
        #region 参数

        #endregion
        #region 基础函数

        public override string Type { get { return "尺寸测量"; } }
        public override string Mode { get { return "左边大白色缠带尺寸检测"; } }
        public override string Help { get { return "挑选出颜色1到颜色2范围内的颜色区域"; } }

        public override bool ROI { get { return false; } }
        public override bool MODEL { get { return true; } }
        public override bool VALUE { get { return true; } }

        /// <summary>
        /// Returns an empty list, in line with the empty parameter group built by createParaGroup,
        /// so nothing is saved or restored for this operator.
        /// </summary>
        public override List<object> GetParameters()
        {
            List<object> para = new List<object>();
            return para;
        }

        /// <summary>
        /// Accepts any list without reading its items and only rebuilds the parameter group;
        /// exceptions are rethrown with a bare throw, so the original stack trace is kept.
        /// </summary>
        public override void SetParameters(List<object> para)
        {
            try
            {
                if (para.Count > 0)
                {
                   
                }
                createParaGroup();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public OpMeasureBigWhite()
        {
         
            createParaGroup();
        }

        /// <summary>
        /// Clears the inherited paras collection and adds nothing, so this operator's settings
        /// panel has no entries; both the constructor and SetParameters call it.
        /// </summary>
        private void createParaGroup()
        {

            paras.clear();

        }

        /// <summary>
        /// Timing restarts only when no display window is passed, while the finally block always
        /// stops the stopwatch and forces a garbage collection. Any exception from loading,
        /// measuring or the tuple-to-double cast is stored in error and recorded instead of a
        /// value.
        /// </summary>
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            try
            {
                if (window == null) CalcTimeSW.Restart();

                HTuple hv_Distance;
                HObject CutImage, ro1, ro;
                LoadAll(out CutImage, out ro1);
                // CopyObj with index 1 and count 1 takes only the first object of the loaded
                // region tuple, so any further regions are ignored by the measurement.
                HOperatorSet.CopyObj(ro1, out ro, 1, 1);
                measure_big_white(CutImage,ro,out HObject ho_Region,out hv_Distance);

                HalconUtils.TraceDebug(window, ho_Region, time);
                // The pixel width is mapped linearly: with a width of 250, field 0.02 and
                // transform 0.1, the recorded value is 250 × 0.02 + 0.1 = 5.1.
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
        /// Returns in ho_Region the axis-parallel bounding rectangle of the band found inside
        /// ho_ROI_0, and in hv_Distance its width in columns. Every intermediate is created empty
        /// first, so each step can dispose its target before overwriting it, and all of them are
        /// disposed again before returning.
        /// </summary>
        public void measure_big_white(HObject ho_Image, HObject ho_ROI_0, out HObject ho_Region, out HTuple hv_Distance)
        {
            // Local control variables 

            HTuple hv_Row1 = null, hv_Column1 = null;
            HTuple hv_Row2 = null, hv_Column2 = null;

            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_Region);
            HObject ho_ReduceDomain, ho_Emphasize, ho_Region1;
            HObject ho_RegionClosing;
            HObject ho_RegionOpening1, ho_RegionClosing2, ho_RegionOpening2;
            HObject ho_RegionOpening3, ho_ConnectedRegions1;
            HObject ho_SelectedRegions1, ho_ReduceDomain1;
            HObject ho_RegionOpening, ho_RegionClosing1, ho_ConnectedRegions2;
            HObject ho_SelectedRegions2, ho_RegionDifference, ho_RegionOpening4;
            HObject ho_RegionClosing4, ho_RegionFillUp, ho_RegionOpening6;
            HObject ho_RegionClosing5, ho_RegionFillUp1, ho_ConnectedRegions3;
            HObject ho_SelectedRegions3, ho_RegionClosing6, ho_RegionFillUp2;
            HObject ho_RegionOpening7, ho_ConnectedRegions5, ho_SelectedRegions5;
            HObject ho_RegionTrans;

            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_ReduceDomain);
            HOperatorSet.GenEmptyObj(out ho_Emphasize);
            HOperatorSet.GenEmptyObj(out ho_Region1);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening1);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing2);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening2);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening3);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_ReduceDomain1);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing1);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions2);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions2);
            HOperatorSet.GenEmptyObj(out ho_RegionDifference);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening4);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing4);
            HOperatorSet.GenEmptyObj(out ho_RegionFillUp);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening6);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing5);
            HOperatorSet.GenEmptyObj(out ho_RegionFillUp1);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions3);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions3);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing6);
            HOperatorSet.GenEmptyObj(out ho_RegionFillUp2);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening7);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions5);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions5);
            HOperatorSet.GenEmptyObj(out ho_RegionTrans);
            try
            {
                ho_ReduceDomain.Dispose();
                // Restricting the domain to the ROI confines every later operator to that region;
                // Emphasize with a 7×7 mask and factor 1 then sharpens local contrast before
                // thresholding.
                HOperatorSet.ReduceDomain(ho_Image, ho_ROI_0, out ho_ReduceDomain);
                ho_Emphasize.Dispose();
                HOperatorSet.Emphasize(ho_ReduceDomain, out ho_Emphasize, 7, 7, 1);
                ho_Region1.Dispose();
                // Gray values from 90 to 255 form the first coarse bright mask.
                HOperatorSet.Threshold(ho_Emphasize, out ho_Region1, 90, 255);
                ho_RegionClosing.Dispose();
                // The small circular closing and opening remove pinholes and specks. The wide
                // 50×10 rectangle closing joins pieces that lie close together horizontally. The
                // later radius-8 circle and 20×2 rectangle openings strip parts too thin to hold
                // those shapes.
                HOperatorSet.ClosingCircle(ho_Region1, out ho_RegionClosing, 3.5);
                ho_RegionOpening1.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionClosing, out ho_RegionOpening1,
                    5);
                ho_RegionClosing2.Dispose();
                HOperatorSet.ClosingRectangle1(ho_RegionOpening1, out ho_RegionClosing2,
                    50, 10);
                ho_RegionOpening2.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionClosing2, out ho_RegionOpening2,
                    8);
                ho_RegionOpening3.Dispose();
                HOperatorSet.OpeningRectangle1(ho_RegionOpening2, out ho_RegionOpening3,
                    20, 2);
                ho_ConnectedRegions1.Dispose();
                // Splitting into connected components and keeping the one with maximum area leaves
                // a single candidate band for the second stage.
                HOperatorSet.Connection(ho_RegionOpening3, out ho_ConnectedRegions1);
                ho_SelectedRegions1.Dispose();
                HOperatorSet.SelectShapeStd(ho_ConnectedRegions1, out ho_SelectedRegions1,
                    "max_area", 70);
                ho_ReduceDomain1.Dispose();
                // The second stage works on the emphasized image, not the raw one, restricted to
                // that largest component.
                HOperatorSet.ReduceDomain(ho_Emphasize, ho_SelectedRegions1, out ho_ReduceDomain1
                    );
                ho_Region.Dispose();
                // With a 60×60 window and 'light', a pixel is kept when it exceeds its local mean
                // by at least the larger of 0.2 times the local standard deviation and 1. The
                // result goes into the output variable ho_Region, which serves as scratch until
                // the final assignment.
                HOperatorSet.VarThreshold(ho_ReduceDomain1, out ho_Region, 60, 60, 0.2,
                    1, "light");
                ho_RegionOpening.Dispose();
                // Opening, closing and connection on that result produce blobs; those with an area
                // between 100 and 18000 pixels are selected for removal.
                HOperatorSet.OpeningCircle(ho_Region, out ho_RegionOpening, 6);
                ho_RegionClosing1.Dispose();
                HOperatorSet.ClosingRectangle1(ho_RegionOpening, out ho_RegionClosing1,
                    10, 10);
                ho_ConnectedRegions2.Dispose();
                HOperatorSet.Connection(ho_RegionClosing1, out ho_ConnectedRegions2);
                ho_SelectedRegions2.Dispose();
                HOperatorSet.SelectShape(ho_ConnectedRegions2, out ho_SelectedRegions2,
                    "area", "and", 100, 18000);
                ho_RegionDifference.Dispose();
                // Difference subtracts the selected blobs from the unsmoothed VarThreshold result,
                // so pixels outside them remain; if none were selected, nothing is removed.
                HOperatorSet.Difference(ho_Region, ho_SelectedRegions2, out ho_RegionDifference);
                ho_RegionOpening4.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionDifference, out ho_RegionOpening4,
                    1);
                ho_RegionClosing4.Dispose();
                // A 30×10 closing and FillUp turn the remaining pixels into solid shapes, and a
                // radius-15 opening then drops parts narrower than that disc.
                HOperatorSet.ClosingRectangle1(ho_RegionDifference, out ho_RegionClosing4,
                    30, 10);
                ho_RegionFillUp.Dispose();
                HOperatorSet.FillUp(ho_RegionClosing4, out ho_RegionFillUp);
                ho_RegionOpening6.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionFillUp, out ho_RegionOpening6,
                    15);
                ho_RegionClosing5.Dispose();
                // The 50×1 closing bridges only horizontal gaps, and FillUp fills any holes it
                // encloses before the largest component is taken again.
                HOperatorSet.ClosingRectangle1(ho_RegionOpening6, out ho_RegionClosing5,
                    50, 1);
                ho_RegionFillUp1.Dispose();
                HOperatorSet.FillUp(ho_RegionClosing5, out ho_RegionFillUp1);
                ho_ConnectedRegions3.Dispose();
                HOperatorSet.Connection(ho_RegionFillUp1, out ho_ConnectedRegions3);
                ho_SelectedRegions3.Dispose();
                HOperatorSet.SelectShapeStd(ho_ConnectedRegions3, out ho_SelectedRegions3,
                    "max_area", 70);
                ho_RegionClosing6.Dispose();
                // A radius-25 closing and fill smooth the chosen blob's outline. The 1×45
                // rectangle opening then keeps only pixels lying on a vertical run of at least 45
                // rows, trimming thin horizontal fringes that would widen the bounding box.
                HOperatorSet.ClosingCircle(ho_SelectedRegions3, out ho_RegionClosing6,
                    25);
                ho_RegionFillUp2.Dispose();
                HOperatorSet.FillUp(ho_RegionClosing6, out ho_RegionFillUp2);
                ho_RegionOpening7.Dispose();
                HOperatorSet.OpeningRectangle1(ho_RegionFillUp2, out ho_RegionOpening7,
                    1, 45);
                ho_ConnectedRegions5.Dispose();
                // That opening can split the blob, so the largest component is selected a third
                // time.
                HOperatorSet.Connection(ho_RegionOpening7, out ho_ConnectedRegions5);
                ho_SelectedRegions5.Dispose();
                HOperatorSet.SelectShapeStd(ho_ConnectedRegions5, out ho_SelectedRegions5,
                    "max_area", 70);
                ho_RegionTrans.Dispose();
                // rectangle1 replaces the blob with its smallest axis-parallel enclosing
                // rectangle.
                HOperatorSet.ShapeTrans(ho_SelectedRegions5, out ho_RegionTrans, "rectangle1");

                // ho_Region still holds the VarThreshold output, so it is disposed before being
                // pointed at a copy of the rectangle; the copy stays valid after ho_RegionTrans is
                // disposed below.
                ho_Region.Dispose();
                ho_Region = ho_RegionTrans.CopyObj(1, -1);

                HOperatorSet.SmallestRectangle1(ho_RegionTrans, out hv_Row1, out hv_Column1,
                    out hv_Row2, out hv_Column2);
                // Width is the column difference of the corners: a rectangle from column 120 to
                // 370 gives a distance of 250. Because HALCON corner coordinates are inclusive,
                // the number of covered pixel columns is one more.
                hv_Distance = hv_Column2-hv_Column1;

                // Every intermediate is released explicitly, and only ho_Region is left for the
                // caller.
                ho_ReduceDomain.Dispose();
                ho_Emphasize.Dispose();
                ho_Region1.Dispose();
                ho_RegionClosing.Dispose();
                ho_RegionOpening1.Dispose();
                ho_RegionClosing2.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionOpening3.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_ReduceDomain1.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing1.Dispose();
                ho_ConnectedRegions2.Dispose();
                ho_SelectedRegions2.Dispose();
                ho_RegionDifference.Dispose();
                ho_RegionOpening4.Dispose();
                ho_RegionClosing4.Dispose();
                ho_RegionFillUp.Dispose();
                ho_RegionOpening6.Dispose();
                ho_RegionClosing5.Dispose();
                ho_RegionFillUp1.Dispose();
                ho_ConnectedRegions3.Dispose();
                ho_SelectedRegions3.Dispose();
                ho_RegionClosing6.Dispose();
                ho_RegionFillUp2.Dispose();
                ho_RegionOpening7.Dispose();
                ho_ConnectedRegions5.Dispose();
                ho_SelectedRegions5.Dispose();
                ho_RegionTrans.Dispose();

                return;
            }
            catch (CalculatorException HDevExpDefaultException)
            {
                // On a CalculatorException, the same intermediates are released before the
                // exception is rethrown to Calculate.
                ho_ReduceDomain.Dispose();
                ho_Emphasize.Dispose();
                ho_Region1.Dispose();
                ho_RegionClosing.Dispose();
                ho_RegionOpening1.Dispose();
                ho_RegionClosing2.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionOpening3.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_ReduceDomain1.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing1.Dispose();
                ho_ConnectedRegions2.Dispose();
                ho_SelectedRegions2.Dispose();
                ho_RegionDifference.Dispose();
                ho_RegionOpening4.Dispose();
                ho_RegionClosing4.Dispose();
                ho_RegionFillUp.Dispose();
                ho_RegionOpening6.Dispose();
                ho_RegionClosing5.Dispose();
                ho_RegionFillUp1.Dispose();
                ho_ConnectedRegions3.Dispose();
                ho_SelectedRegions3.Dispose();
                ho_RegionClosing6.Dispose();
                ho_RegionFillUp2.Dispose();
                ho_RegionOpening7.Dispose();
                ho_ConnectedRegions5.Dispose();
                ho_SelectedRegions5.Dispose();
                ho_RegionTrans.Dispose();

                throw HDevExpDefaultException;
            }
        }
    }
       #endregion
    }
