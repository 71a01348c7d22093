/*
 * Measures the horizontal extent of one bright area in an image and records it as a scaled length,
 * together with the region it was measured from. Calculate loads the image and ROI through LoadAll
 * and passes them to measure_big_white, which returns a bounding rectangle and its column span.
 * Calculate then traces that region to the window and records the span converted with field and
 * transform. measure_big_white is a fixed Halcon chain whose thresholds and structuring sizes are
 * literals, so changing what it detects means editing those numbers. The operator exposes no
 * parameters: GetParameters returns an empty list and SetParameters does nothing with its
 * argument.
 */
using System;
using System.Collections.Generic;
using Calculators;

namespace Operators
{
    internal class OpMeasureDigWhite : EmptyOperator
        , ICalculator, ICloneable
    {
        public override string Type
        {
            get { return "尺寸测量"; }
        }

        public override string Mode
        {
            get { return "大白测量"; }
        }

        public override string Help
        {
            get { return ""; }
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

        public override List<object> GetParameters()
        {
            List<object> para = new List<object>();

            return para;
        }

        /// <summary>
        /// The list is not read; only the parameter group is rebuilt. The catch rethrows unchanged,
        /// so a failure reaches the caller as it was raised.
        /// </summary>
        public override void SetParameters(List<object> para)
        {
            try
            {
                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public OpMeasureDigWhite()
        {
            createParaGroup();
        }

        /// <summary>
        /// Adds nothing to the group, which matches GetParameters returning an empty list.
        /// </summary>
        private void createParaGroup()
        {

           
        }

        #region 主程序相关

        /// <summary>
        /// Runs one measurement. Success and failure both end in a RecordResult call, so the caller
        /// gets a result either way, and the stopwatch is stopped in finally on every path.
        /// </summary>
        public override void Calculate(
            HWindowPlusControl window = null, int time = 0)
        {
            HObject region;
            try
            {
                // Timing restarts only when no display window is passed; with a window, Stop in
                // finally acts on whatever state the stopwatch already had.
                if (window == null)
                {
                    #region 计时开始
                    CalcTimeSW.Restart();
                    #endregion
                }
                
                HObject Image, ROI_0;
                LoadAll(out Image, out ROI_0);
                HTuple Distance;
                // region and Distance are out values owned by this method from here on; Distance
                // is a pixel column span.
                measure_big_white(Image, ROI_0, out region, out Distance);//这里传HObject类
                HalconUtils.TraceDebug(window, region, time);
                // field scales the pixel span and transform offsets it: a span of 500 with field
                // 0.02 and transform 1 records 11.
                RecordResult((double)Distance * field + transform, region); // 在此记录计算结果
            }
            catch (Exception ex)
            {
                // The message is kept in error and the exception itself is recorded as the result,
                // so failures do not propagate out of Calculate.
                error = ex.Message; // 在此处记录计算失败的原因
                RecordResult(ex);  // 在此记录计算结果
            }
            finally
            {
                #region 计时结束
                CalcTimeSW.Stop();
                #endregion
                // Runs after every call, whether it succeeded or failed.
                GC.Collect();
            }
        }

        /// <summary>
        /// Two stages. The first emphasizes the ROI, keeps bright pixels, smooths them with
        /// closings and openings, and keeps the largest connected part. The second looks only
        /// inside that part: a difference of Gaussians picks small blobs that are filtered by
        /// shape, merged, and closed until large blocks remain. Those blocks are filtered by size
        /// and width, united, and trimmed. Finally they are replaced by their enclosing
        /// axis-parallel rectangle, which is returned with its column span.
        /// </summary>
        public void measure_big_white(HObject ho_Image, HObject ho_ROI_0, out HObject ho_Region, out HTuple hv_Distance)
        {
            // Local iconic variables 
            HObject ho_ImageReduced, ho_Image_Emph, ho_Regions1;
            HObject ho_RegionClosing1, ho_RegionOpening1, ho_RegionClosing2, ho_RegionOpening2;
            HObject ho_RegionOpening3, ho_ConnectedRegions1, ho_RegionFillUp;
            HObject ho_Image_Reduced, ho_FoG, ho_Regions2, ho_RegionOpening4;
            HObject ho_ConnectedRegions2, ho_RegionUnion, ho_RegionUnion2, ho_RegionClosing3;
            HObject ho_RegionOpening5, ho_ConnectedRegions3, ho_RegionClosing4;
            HObject ho_RegionOpening6, ho_ConnectedRegions4, ho_RegionOpening7;
            HObject ho_ConnectedRegions5, ho_RegionUnion1, ho_Rectangle;
            HObject ho_Ellipse, ho_RegionTrans;

            // Local control variables 
            
            HTuple hv_Row1 = null, hv_Column1 = null, hv_Row2 = null;
            HTuple hv_Column2 = null;
            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_Region);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced);
            HOperatorSet.GenEmptyObj(out ho_Image_Emph);
            HOperatorSet.GenEmptyObj(out ho_Regions1);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing1);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening1);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing2);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening2);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening3);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_RegionFillUp);
            HOperatorSet.GenEmptyObj(out ho_Image_Reduced);
            HOperatorSet.GenEmptyObj(out ho_FoG);
            HOperatorSet.GenEmptyObj(out ho_Regions2);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening4);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions2);
            HOperatorSet.GenEmptyObj(out ho_RegionUnion);
            HOperatorSet.GenEmptyObj(out ho_RegionUnion2);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing3);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening5);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions3);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing4);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening6);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions4);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening7);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions5);
            HOperatorSet.GenEmptyObj(out ho_RegionUnion1);
            HOperatorSet.GenEmptyObj(out ho_Rectangle);
            HOperatorSet.GenEmptyObj(out ho_Ellipse);
            HOperatorSet.GenEmptyObj(out ho_RegionTrans);
            try
            {
                ho_ImageReduced.Dispose();
                HOperatorSet.ReduceDomain(ho_Image, ho_ROI_0, out ho_ImageReduced);
                ho_Image_Emph.Dispose();
                // A 7x7 mask with factor 1 raises local contrast before the fixed threshold below.
                HOperatorSet.Emphasize(ho_ImageReduced, out ho_Image_Emph, 7, 7, 1);
                ho_Regions1.Dispose();
                // Keeps grey values from 90 to 255 of the emphasized image, i.e. the bright
                // pixels.
                HOperatorSet.Threshold(ho_Image_Emph, out ho_Regions1, 90, 255);
                ho_RegionClosing1.Dispose();
                HOperatorSet.ClosingCircle(ho_Regions1, out ho_RegionClosing1, 15);
                ho_RegionOpening1.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionClosing1, out ho_RegionOpening1, 5);
                ho_RegionClosing2.Dispose();
                // A 50-wide by 10-high rectangle bridges horizontal gaps more readily than
                // vertical ones.
                HOperatorSet.ClosingRectangle1(ho_RegionOpening1, out ho_RegionClosing2, 50, 10);
                ho_RegionOpening2.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionClosing2, out ho_RegionOpening2, 8);
                ho_RegionOpening3.Dispose();
                // Opening with a 20x2 rectangle removes any part narrower than 20 columns or
                // shorter than 2 rows.
                HOperatorSet.OpeningRectangle1(ho_RegionOpening2, out ho_RegionOpening3, 20, 2);
                ho_ConnectedRegions1.Dispose();
                HOperatorSet.Connection(ho_RegionOpening3, out ho_ConnectedRegions1);
                ho_RegionFillUp.Dispose();
                // max_area keeps only the largest connected component, so one bright area goes
                // forward even if several survive.
                HOperatorSet.SelectShapeStd(ho_ConnectedRegions1, out ho_RegionFillUp, "max_area",
                    70);
                ho_Image_Reduced.Dispose();
                // The second stage is confined to that largest bright component of the emphasized
                // image, not to the whole ROI.
                HOperatorSet.ReduceDomain(ho_Image_Emph, ho_RegionFillUp, out ho_Image_Reduced
                    );
                ho_FoG.Dispose();
                HOperatorSet.DiffOfGauss(ho_Image_Reduced, out ho_FoG, 3, 1.6);
                ho_Regions2.Dispose();
                // Keeps pixels where the difference of Gaussians is between -50 and -8, i.e. a
                // clearly negative response.
                HOperatorSet.Threshold(ho_FoG, out ho_Regions2, -50, -8);
                ho_RegionOpening4.Dispose();
                HOperatorSet.OpeningCircle(ho_Regions2, out ho_RegionOpening4, 1);
                ho_ConnectedRegions2.Dispose();
                HOperatorSet.Connection(ho_RegionOpening4, out ho_ConnectedRegions2);
                ho_RegionUnion.Dispose();
                // The three tuples are feature names, minima and maxima in matching order. With
                // "and", a blob must pass all four at once: area up to 177.98, circularity 0.23578
                // to 1, width up to 19.63 and height up to 20.
                HOperatorSet.SelectShape(ho_ConnectedRegions2, out ho_RegionUnion, ((((((new HTuple("area")).TupleConcat(
                    "circularity"))).TupleConcat("width"))).TupleConcat("height")), "and", 
                    ((((new HTuple(0)).TupleConcat(0.23578)).TupleConcat(0)).TupleConcat(0)), 
                    ((((new HTuple(177.98)).TupleConcat(1)).TupleConcat(19.63)).TupleConcat(20)
                    ));
                ho_RegionUnion2.Dispose();
                // The small blobs are united so the radius-20 closing can join neighbouring ones
                // into larger areas.
                HOperatorSet.Union1(ho_RegionUnion, out ho_RegionUnion2);
                ho_RegionClosing3.Dispose();
                HOperatorSet.ClosingCircle(ho_RegionUnion2, out ho_RegionClosing3, 20);
                ho_RegionOpening5.Dispose();
                HOperatorSet.OpeningCircle(ho_RegionClosing3, out ho_RegionOpening5, 5);
                ho_ConnectedRegions3.Dispose();
                // From here to ho_Ellipse the variable names follow their slot rather than the
                // operator. ho_ConnectedRegions3 holds a 20x20 rectangle closing, and the next
                // line's connection result goes into ho_RegionClosing4.
                HOperatorSet.ClosingRectangle1(ho_RegionOpening5, out ho_ConnectedRegions3, 20, 
                    20);
                ho_RegionClosing4.Dispose();
                HOperatorSet.Connection(ho_ConnectedRegions3, out ho_RegionClosing4);
                ho_RegionOpening6.Dispose();
                // Components under 15000 pixels are dropped, leaving only large blocks.
                HOperatorSet.SelectShape(ho_RegionClosing4, out ho_RegionOpening6, "area", "and",
                    15000, 9999999);
                ho_ConnectedRegions4.Dispose();
                // A 90x90 closing merges blocks that lie close together.
                HOperatorSet.ClosingRectangle1(ho_RegionOpening6, out ho_ConnectedRegions4, 90, 
                    90);
                ho_RegionOpening7.Dispose();
                HOperatorSet.OpeningCircle(ho_ConnectedRegions4, out ho_RegionOpening7, 15);
                ho_ConnectedRegions5.Dispose();
                // Only components at least 150 pixels wide are kept before they are united.
                HOperatorSet.SelectShape(ho_RegionOpening7, out ho_ConnectedRegions5, "width", 
                    "and", 150, 99999);
                ho_RegionUnion1.Dispose();
                HOperatorSet.Union1(ho_ConnectedRegions5, out ho_RegionUnion1);
                ho_Rectangle.Dispose();
                // Opening with a 1-wide, 45-high rectangle removes parts shorter than 45 rows. The
                // radius-25 circle opening that follows then removes parts too thin to hold that
                // circle.
                HOperatorSet.OpeningRectangle1(ho_RegionUnion1, out ho_Rectangle, 1, 45);
                ho_Ellipse.Dispose();
                HOperatorSet.OpeningCircle(ho_Rectangle, out ho_Ellipse, 25);
                ho_RegionTrans.Dispose();
                // rectangle1 replaces the remaining region by its smallest axis-parallel enclosing
                // rectangle; this is the region the caller receives.
                HOperatorSet.ShapeTrans(ho_Ellipse, out ho_RegionTrans, "rectangle1");
                ho_Region.Dispose();
                // A copy is handed out because ho_RegionTrans is disposed below; the caller owns
                // ho_Region.
                ho_Region = ho_RegionTrans.CopyObj(1, -1);
                HOperatorSet.SmallestRectangle1(ho_RegionTrans, out hv_Row1, out hv_Column1, out hv_Row2,
                    out hv_Column2);
                // Column1 and Column2 are inclusive corner columns, so the result is one less than
                // the pixel width. A box covering columns 100 to 599 gives 499.
                hv_Distance =  hv_Column2 - hv_Column1;
                ho_ImageReduced.Dispose();
                ho_Image_Emph.Dispose();
                ho_Regions1.Dispose();
                ho_RegionClosing1.Dispose();
                ho_RegionOpening1.Dispose();
                ho_RegionClosing2.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionOpening3.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_RegionFillUp.Dispose();
                ho_Image_Reduced.Dispose();
                ho_FoG.Dispose();
                ho_Regions2.Dispose();
                ho_RegionOpening4.Dispose();
                ho_ConnectedRegions2.Dispose();
                ho_RegionUnion.Dispose();
                ho_RegionUnion2.Dispose();
                ho_RegionClosing3.Dispose();
                ho_RegionOpening5.Dispose();
                ho_ConnectedRegions3.Dispose();
                ho_RegionClosing4.Dispose();
                ho_RegionOpening6.Dispose();
                ho_ConnectedRegions4.Dispose();
                ho_RegionOpening7.Dispose();
                ho_ConnectedRegions5.Dispose();
                ho_RegionUnion1.Dispose();
                ho_Rectangle.Dispose();
                ho_Ellipse.Dispose();
                ho_RegionTrans.Dispose();

                return;
            }
            catch (CalculatorException HDevExpDefaultException)
            {
                ho_ImageReduced.Dispose();
                ho_Image_Emph.Dispose();
                ho_Regions1.Dispose();
                ho_RegionClosing1.Dispose();
                ho_RegionOpening1.Dispose();
                ho_RegionClosing2.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionOpening3.Dispose();
                ho_ConnectedRegions1.Dispose();
                ho_RegionFillUp.Dispose();
                ho_Image_Reduced.Dispose();
                ho_FoG.Dispose();
                ho_Regions2.Dispose();
                ho_RegionOpening4.Dispose();
                ho_ConnectedRegions2.Dispose();
                ho_RegionUnion.Dispose();
                ho_RegionUnion2.Dispose();
                ho_RegionClosing3.Dispose();
                ho_RegionOpening5.Dispose();
                ho_ConnectedRegions3.Dispose();
                ho_RegionClosing4.Dispose();
                ho_RegionOpening6.Dispose();
                ho_ConnectedRegions4.Dispose();
                ho_RegionOpening7.Dispose();
                ho_ConnectedRegions5.Dispose();
                ho_RegionUnion1.Dispose();
                ho_Rectangle.Dispose();
                ho_Ellipse.Dispose();
                ho_RegionTrans.Dispose();

                throw HDevExpDefaultException;
            }
        }

        #endregion
    }
}
