/*
 * Measures the horizontal offset, in pixels, between a bright vertical strip found in the first
 * part of the ROI and a dark mark found in the second part, and records it as a calibrated value.
 * Calculate loads the image and ROI, copies the ROI and runs tie_detection. It traces the image
 * and then the connecting line to the optional window, and records distance times field plus
 * transform together with the ROI copy. tie_detection splits the ROI into connected parts, sorts
 * them, and runs a fixed HALCON pipeline on each of the first two. When the first part does not
 * yield exactly one strip, the distance is 0 and the output region stays empty.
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
    class OpMeasureTie : EmptyOperator, ICalculator, ICloneable
    {
        public override string Type             { get { return "尺寸测量"; } }
        public override string Mode             { get { return "扎带中心测量"; } }
        public override string Help             { get { return ""; } }
        public override bool ROI                { get { return false; } }
        public override bool MODEL              { get { return true; } }
        public override bool VALUE              { get { return true; } }

        //获取参数
        public override List<object> GetParameters()
        {
            // Returns a new empty list; all thresholds and structuring sizes are written into
            // tie_detection.
            List<object> paras = new List<object>();
            return paras;
        }

        public override void SetParameters(List<object> para)
        {
            try
            {
                // The entries of para are never read; a null list throws here and is rethrown
                // unchanged.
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

        public OpMeasureTie()
        {
            createParaGroup();
        }
        /// <summary>
        /// Empties the inherited paras collection; the constructor and every SetParameters call run
        /// it.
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
            try
            {
                // The stopwatch restarts only without a display window, but Stop in the finally
                // block runs on every call.
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }
                
                HTuple distance;
                HObject Image, ROI_0;
                LoadAll(out Image, out ROI_0);
                HObject copyROI;
                HOperatorSet.CopyObj(ROI_0, out copyROI, 1, 1);
                HObject region;
                // region receives the line between the two found centres, or stays empty when no
                // match is made; distance receives the column offset.
                tie_detection(Image, copyROI, out region, out distance);
                // The image is drawn first, so the result line is drawn on top of it.
                HalconUtils.TraceDebug(window, Image, 10, true);
                HalconUtils.TraceDebug(window, region, time, false);
                // Linear calibration: 32.5 pixels with field 0.02 and transform 0 records 0.65.
                // The ROI copy, not the drawn line, is recorded with the value.
                RecordResult((double)distance * field + transform, copyROI);
            }
            catch (Exception ex)
            {
                // Failures from loading, copying or measuring all end here as an error message and
                // an error result.
                error = ex.Message;
                RecordResult(ex);
            }
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }

        #endregion

        #region 扎带中心测量算子
        public void tie_detection(HObject ho_image, HObject ho_ROI_0, out HObject ho_region,
           out HTuple hv_distance)
        {
            // Local iconic variables 

            HObject ho_ConnectedRegions, ho_SortedRegions, ho_SelectedRegions;
            HObject ho_ImageReduced, ho_ImageReduced1, ho_Regions, ho_RegionOpening;
            HObject ho_RegionClosing, ho_RegionOpening1;
            HObject ho_SelectedRegions1, ho_Regions1, ho_ImageReduced2;
            HObject ho_Regions2, ho_ImageGauss, ho_Regions3, ho_RegionClosing1;
            HObject ho_RegionOpening2, ho_RegionTrans, ho_RegionColored;
            HObject ho_ImageReduced3, ho_RegionClosing2, ho_RegionTrans1;
            HObject ho_RegionLines;

            // Local control variables 

            HTuple hv_Number = new HTuple(), hv_Area = new HTuple();
            HTuple hv_Row = new HTuple(), hv_Column = new HTuple();
            HTuple hv_Row1_pnt = new HTuple(), hv_Column1_pnt = new HTuple();
            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_region);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_SortedRegions);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced1);
            HOperatorSet.GenEmptyObj(out ho_Regions);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_Regions1);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced2);
            HOperatorSet.GenEmptyObj(out ho_Regions2);
            HOperatorSet.GenEmptyObj(out ho_ImageGauss);
            HOperatorSet.GenEmptyObj(out ho_Regions3);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing1);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening2);
            HOperatorSet.GenEmptyObj(out ho_RegionTrans);
            HOperatorSet.GenEmptyObj(out ho_RegionColored);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced3);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing2);
            HOperatorSet.GenEmptyObj(out ho_RegionTrans1);
            HOperatorSet.GenEmptyObj(out ho_RegionLines);
            hv_distance = new HTuple();
            try
            {

                //标注图像中的连接区域
                ho_ConnectedRegions.Dispose();
                // Splits the ROI into its connected parts; which parts are used below depends on
                // their order after sorting.
                HOperatorSet.Connection(ho_ROI_0, out ho_ConnectedRegions);
                //对ConnectedRegions中的区域进行排序(字母排序)
                ho_SortedRegions.Dispose();
                // Sorts in ascending character order keyed on column, so SelectObj indices 1 and 2
                // (1-based) pick the first two parts in that order.
                HOperatorSet.SortRegion(ho_ConnectedRegions, out ho_SortedRegions, "character",
                    "true", "column");
                //选取排序后的第一个区域
                ho_SelectedRegions.Dispose();
                HOperatorSet.SelectObj(ho_SortedRegions, out ho_SelectedRegions, 1);
                ho_ImageReduced.Dispose();
                HOperatorSet.ReduceDomain(ho_image, ho_SelectedRegions, out ho_ImageReduced);
                ho_ImageReduced1.Dispose();
                // Despite its name, ho_ImageReduced1 holds a region: the pixels with grey values
                // 100 to 255 inside the first ROI part.
                HOperatorSet.Threshold(ho_ImageReduced, out ho_ImageReduced1, 100, 255);
                ho_Regions.Dispose();
                HOperatorSet.OpeningCircle(ho_ImageReduced1, out ho_Regions, 1);
                ho_RegionClosing.Dispose();
                // A rectangle 20 wide and 50 high joins bright pieces mostly along columns. The
                // radius-30 opening after it drops anything that cannot hold a disc of diameter
                // 61, leaving only the broad bright body.
                HOperatorSet.ClosingRectangle1(ho_Regions, out ho_RegionClosing, 20, 50);
                ho_RegionOpening1.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionClosing, out ho_RegionOpening1, 30);
                ho_ConnectedRegions.Dispose();
                HOperatorSet.Connection(ho_RegionOpening1, out ho_ConnectedRegions);
                ho_SelectedRegions1.Dispose();
                // Only the largest remaining component is kept, and the image is narrowed to it
                // for the edge analysis.
                HOperatorSet.SelectShapeStd(ho_ConnectedRegions, out ho_SelectedRegions1, "max_area",
                    70);
                ho_ImageReduced3.Dispose();
                HOperatorSet.ReduceDomain(ho_ImageReduced, ho_SelectedRegions1, out ho_ImageReduced3);
                ho_ImageGauss.Dispose();
                // A difference of Gaussians with sigma 3 and ratio 1.6 is near zero on smooth
                // areas, so the threshold from -2 to 1 keeps flat, low-contrast areas and drops
                // edges.
                HOperatorSet.DiffOfGauss(ho_ImageReduced3, out ho_ImageGauss, 3, 1.6);
                ho_Regions3.Dispose();
                HOperatorSet.Threshold(ho_ImageGauss, out ho_Regions3, -2, 1);
                ho_RegionClosing2.Dispose();
                // Closing with a 5 by 100 rectangle and then opening with 5 by 200 joins pieces
                // vertically and keeps only strips that fit a box at least 5 wide and 200 high.
                HOperatorSet.ClosingRectangle1(ho_Regions3, out ho_RegionClosing2, 5, 100);
                ho_RegionOpening.Dispose();
                HOperatorSet.OpeningRectangle1(ho_RegionClosing2, out ho_RegionOpening, 5, 200);
                ho_Regions1.Dispose();
                // Each strip becomes its bounding box; their count decides the branch below, and
                // their centres give hv_Row and hv_Column.
                HOperatorSet.ShapeTrans(ho_RegionOpening, out ho_Regions1, "rectangle1");

                HOperatorSet.CountObj(ho_Regions1, out hv_Number);
                HOperatorSet.AreaCenter(ho_Regions1, out hv_Area, out hv_Row, out hv_Column);
                // Only exactly one strip is accepted; with none or several, the else branch
                // reports 0 and ho_region stays the empty object created above.
                if ((int)(new HTuple(hv_Number.TupleEqual(1))) != 0)
                {
                    ho_ImageReduced2.Dispose();
                    // Despite the names, ho_ImageReduced2 is the second sorted ROI part and
                    // ho_Regions2 is the image reduced to it, so this branch expects the ROI to
                    // have a second part.
                    HOperatorSet.SelectObj(ho_SortedRegions, out ho_ImageReduced2, 2);
                    ho_Regions2.Dispose();
                    HOperatorSet.ReduceDomain(ho_image, ho_ImageReduced2, out ho_Regions2);

                    ho_RegionClosing1.Dispose();
                    // Selects dark pixels with grey values 0 to 30; FillUp then fills holes, so
                    // light spots inside the dark mark do not split it.
                    HOperatorSet.Threshold(ho_Regions2, out ho_RegionClosing1, 0, 30);
                    {
                        // The temporary holds the filled result, so the old region can be disposed
                        // before the variable is reassigned.
                        HObject ExpTmpOutVar_0;
                        HOperatorSet.FillUp(ho_RegionClosing1, out ExpTmpOutVar_0);
                        ho_RegionClosing1.Dispose();
                        ho_RegionClosing1 = ExpTmpOutVar_0;
                    }
                    ho_RegionOpening2.Dispose();
                    // A 15 by 15 opening removes dark areas that cannot hold that square; the
                    // largest component left is taken as the mark.
                    HOperatorSet.OpeningRectangle1(ho_RegionClosing1, out ho_RegionOpening2,
                        15, 15);

                    ho_RegionTrans.Dispose();
                    HOperatorSet.Connection(ho_RegionOpening2, out ho_RegionTrans);
                    ho_RegionColored.Dispose();
                    HOperatorSet.SelectShapeStd(ho_RegionTrans, out ho_RegionColored, "max_area",
                        70);
                    ho_RegionTrans1.Dispose();
                    HOperatorSet.ShapeTrans(ho_RegionColored, out ho_RegionTrans1, "rectangle1");
                    // hv_Number is reused for the area here; only the centre row and column of the
                    // mark's bounding box are used.
                    HOperatorSet.AreaCenter(ho_RegionTrans1, out hv_Number, out hv_Row1_pnt,
                        out hv_Column1_pnt);

                    ho_RegionLines.Dispose();
                    // The line from the strip centre to the mark centre becomes the visual result
                    // returned in ho_region.
                    HOperatorSet.GenRegionLine(out ho_RegionLines, hv_Row, hv_Column, hv_Row1_pnt,
                        hv_Column1_pnt);
                    ho_region.Dispose();
                    ho_region = ho_RegionLines.CopyObj(1, -1);
                    // Only the column offset counts, whatever the rows or direction: strip column
                    // 380 and mark column 412.5 give 32.5.
                    hv_distance = (hv_Column1_pnt - hv_Column).TupleAbs();
                }
                else
                {
                    hv_distance = 0;

                }


                // All intermediates are released before returning; ho_region and hv_distance are
                // the only results kept.
                ho_ConnectedRegions.Dispose();
                ho_SortedRegions.Dispose();
                ho_SelectedRegions.Dispose();
                ho_ImageReduced.Dispose();
                ho_ImageReduced1.Dispose();
                ho_Regions.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing.Dispose();
                ho_RegionOpening1.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_Regions1.Dispose();
                ho_ImageReduced2.Dispose();
                ho_Regions2.Dispose();
                ho_ImageGauss.Dispose();
                ho_Regions3.Dispose();
                ho_RegionClosing1.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionTrans.Dispose();
                ho_RegionColored.Dispose();
                ho_ImageReduced3.Dispose();
                ho_RegionClosing2.Dispose();
                ho_RegionTrans1.Dispose();
                ho_RegionLines.Dispose();

                return;


            }
            catch (CalculatorException HDevExpDefaultException)
            {
                // On a CalculatorException the same intermediates, but not ho_region, are released
                // before the exception is rethrown.
                ho_ConnectedRegions.Dispose();
                ho_SortedRegions.Dispose();
                ho_SelectedRegions.Dispose();
                ho_ImageReduced.Dispose();
                ho_ImageReduced1.Dispose();
                ho_Regions.Dispose();
                ho_RegionOpening.Dispose();
                ho_RegionClosing.Dispose();
                ho_RegionOpening1.Dispose();
                ho_SelectedRegions1.Dispose();
                ho_Regions1.Dispose();
                ho_ImageReduced2.Dispose();
                ho_Regions2.Dispose();
                ho_ImageGauss.Dispose();
                ho_Regions3.Dispose();
                ho_RegionClosing1.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionTrans.Dispose();
                ho_RegionColored.Dispose();
                ho_ImageReduced3.Dispose();
                ho_RegionClosing2.Dispose();
                ho_RegionTrans1.Dispose();
                ho_RegionLines.Dispose();

                throw HDevExpDefaultException;
            }
        }

        #endregion
    }
}
