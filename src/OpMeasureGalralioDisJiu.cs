/*
 * Builds a nine-point calibration from one image. For each of nine points, the user draws a circle
 * and the code finds exactly one dark mark inside it. The nine mark centres, paired in drawing
 * order with a fixed 3x3 world grid, give a pixel-to-world homography. The pixel size comes from
 * the distance between two of the marks. The result region is made from crosses at the mark
 * centres. Any failure, including a circle that does not yield exactly one mark, becomes an error
 * result in the catch of Calculate.
 */
using System;
using System.Collections.Generic;
using Calculators;

namespace Operators
{
    /// <summary>
    /// Calibration step: the user draws nine circles, one per target mark, and the step writes a 2D
    /// homography and a pixel size to tuple files in the workspace (read by 德阳钢筋长度测量) and
    /// records the pixel size. It takes no parameters, so GetParameters always returns an empty list.
    /// </summary>
    internal class OpMeasureGalralioDisJiu : EmptyOperator
        , ICalculator, ICloneable
    {
        public override string Type
        {
            get { return "尺寸测量"; }
        }

        public override string Mode
        {
            get { return "九点标定"; }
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

        public OpMeasureGalralioDisJiu()
        {
            createParaGroup();
        }

        private void createParaGroup()
        {
            // Clears the inherited paras collection, so construction and SetParameters both leave
            // no parameters defined.
            paras.clear();
        }

        #region 主程序相关

        /// <summary>
        /// Each point is marked interactively with DrawCircle on window.HalconWindow, so the window
        /// is used on every pass of the loop.
        /// </summary>
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject ho_Image, ho_Circle, ho_ImageReduced, ho_Region, ho_RegionFillUp;
            HObject ho_ConnectedRegions, ho_SelectedRegions, ho_RegionErosion, ho_ImageReduced1;
            HObject ho_ImageMean, ho_RegionDynThresh, ho_ConnectedRegions1, ho_SelectedRegions1;
            HObject ho_SelectedRegions2, ho_Cross;

            HTuple hv_RowWorld, hv_ColumnWorld, hv_Rows, hv_Columns, hv_Index;
            HTuple hv_CircleRow = new HTuple(), hv_CircleColumn = new HTuple(), hv_CircleRadius = new HTuple();
            HTuple hv_UsedThreshold = new HTuple(), hv_Number = new HTuple(), hv_Number1 = new HTuple();
            HTuple hv_Area = new HTuple(), hv_Row = new HTuple(), hv_Column = new HTuple();
            HTuple hv_HomMat2D = null, hv_Distance, hv_PixelSize;

            HOperatorSet.GenEmptyObj(out ho_Image);
            HOperatorSet.GenEmptyObj(out ho_Circle);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced);
            HOperatorSet.GenEmptyObj(out ho_Region);
            HOperatorSet.GenEmptyObj(out ho_RegionFillUp);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions);
            HOperatorSet.GenEmptyObj(out ho_RegionErosion);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced1);
            HOperatorSet.GenEmptyObj(out ho_ImageMean);
            HOperatorSet.GenEmptyObj(out ho_RegionDynThresh);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions2);
            HOperatorSet.GenEmptyObj(out ho_Cross);

            try
            {
                if (window == null)
                {
                    #region 计时开始
                    CalcTimeSW.Restart();
                    #endregion
                }
                HObject ho_Roi;
                LoadAll(out ho_Image, out ho_Roi);

                #region 9点标定

                //标定板九个点的世界坐标
                hv_RowWorld = new HTuple();
                // The world points form a 3x3 grid with 90-unit spacing, listed column by column.
                // Indices 0 to 2 lie at column 0, rows 0, 90 and 180, then come column 90 and
                // column 180. The i-th drawn circle is paired with the i-th world point, so the
                // marks must be drawn in that order.
                hv_RowWorld[0] = 0;
                hv_RowWorld[1] = 90;
                hv_RowWorld[2] = 180;
                hv_RowWorld[3] = 0;
                hv_RowWorld[4] = 90;
                hv_RowWorld[5] = 180;
                hv_RowWorld[6] = 0;
                hv_RowWorld[7] = 90;
                hv_RowWorld[8] = 180;
                hv_ColumnWorld = new HTuple();
                hv_ColumnWorld[0] = 0;
                hv_ColumnWorld[1] = 0;
                hv_ColumnWorld[2] = 0;
                hv_ColumnWorld[3] = 90;
                hv_ColumnWorld[4] = 90;
                hv_ColumnWorld[5] = 90;
                hv_ColumnWorld[6] = 180;
                hv_ColumnWorld[7] = 180;
                hv_ColumnWorld[8] = 180;

                hv_Rows = new HTuple();
                hv_Columns = new HTuple();
                // Nine passes, one per world point; each pass appends one row and one column.
                for (hv_Index = 0; (int)hv_Index <= 8; hv_Index = (int)hv_Index + 1)
                {
                    if (HDevWindowStack.IsOpen())
                    {
                        HOperatorSet.DispObj(ho_Image, HDevWindowStack.GetActive());
                    }
                    // Waits for the user to finish drawing a circle; its centre and radius define
                    // the search area for this point.
                    HOperatorSet.DrawCircle(window.HalconWindow, out hv_CircleRow, out hv_CircleColumn,
                        out hv_CircleRadius);
                    HOperatorSet.GenCircle(out ho_Circle, hv_CircleRow, hv_CircleColumn, hv_CircleRadius);
                    HOperatorSet.ReduceDomain(ho_Image, ho_Circle, out ho_ImageReduced);
                    // max_separability picks the threshold from the histogram inside the circle
                    // and keeps the darker side. FillUp closes holes so the target becomes one
                    // blob, which must then have 150 to 99999 pixels.
                    HOperatorSet.BinaryThreshold(ho_ImageReduced, out ho_Region, "max_separability",
                        "dark", out hv_UsedThreshold);
                    HOperatorSet.FillUp(ho_Region, out ho_RegionFillUp);
                    HOperatorSet.Connection(ho_RegionFillUp, out ho_ConnectedRegions);
                    HOperatorSet.SelectShape(ho_ConnectedRegions, out ho_SelectedRegions, "area",
                        "and", 150, 99999);
                    HOperatorSet.CountObj(ho_SelectedRegions, out hv_Number);
                    // Eroding by 3.5 keeps the next step off the blob's outer edge. DynThreshold
                    // then keeps pixels at least 5 grey levels darker than their 9x9 mean, and
                    // candidates must have 100 to 300 pixels and an outer radius of 10 to 30.
                    HOperatorSet.ErosionCircle(ho_SelectedRegions, out ho_RegionErosion, 3.5);
                    HOperatorSet.ReduceDomain(ho_ImageReduced, ho_RegionErosion, out ho_ImageReduced1);
                    HOperatorSet.MeanImage(ho_ImageReduced1, out ho_ImageMean, 9, 9);
                    HOperatorSet.DynThreshold(ho_ImageReduced1, ho_ImageMean, out ho_RegionDynThresh,
                        5, "dark");
                    HOperatorSet.Connection(ho_RegionDynThresh, out ho_ConnectedRegions1);
                    HOperatorSet.SelectShape(ho_ConnectedRegions1, out ho_SelectedRegions1, "area",
                        "and", 100, 300);
                    HOperatorSet.SelectShape(ho_SelectedRegions1, out ho_SelectedRegions2, "outer_radius",
                        "and", 10, 30);
                    HOperatorSet.CountObj(ho_SelectedRegions2, out hv_Number1);
                    // Each circle must give exactly one mark centre; zero or several would put the
                    // row and column tuples out of step with the nine world points.
                    if ((int)hv_Number1 != 1)
                        throw new Exception("无法正确找到9点");
                    // The centroid of the single mark is appended, keeping Rows and Columns
                    // index-aligned with the world tuples.
                    HOperatorSet.AreaCenter(ho_SelectedRegions2, out hv_Area, out hv_Row, out hv_Column);
                    hv_Rows = hv_Rows.TupleConcat(hv_Row);
                    hv_Columns = hv_Columns.TupleConcat(hv_Column);
                }

                // One cross of size 60 at each found centre, turned by pi/4, is shown over the
                // image for checking.
                HOperatorSet.GenCrossContourXld(out ho_Cross, hv_Rows, hv_Columns, 60, 0.785398);
                if (HDevWindowStack.IsOpen())
                {
                    HOperatorSet.DispObj(ho_Image, HDevWindowStack.GetActive());
                }
                if (HDevWindowStack.IsOpen())
                {
                    HOperatorSet.DispObj(ho_Cross, HDevWindowStack.GetActive());
                }

                // Maps image (row, column) to world (row, column). It is fitted from the nine
                // pairs and saved as jiu.tup in the workspace.
                HOperatorSet.VectorToHomMat2d(hv_Rows, hv_Columns, hv_RowWorld, hv_ColumnWorld,
                    out hv_HomMat2D);
                HOperatorSet.WriteTuple(hv_HomMat2D, GlobalVars.WorkSpace + "\\jiu.tup");

                //像素尺寸
                HOperatorSet.DistancePp(hv_Rows.TupleSelect(3), hv_Columns.TupleSelect(3),
                    hv_Rows.TupleSelect(5), hv_Columns.TupleSelect(5), out hv_Distance);
                hv_PixelSize = new HTuple(180) / hv_Distance;
                // Saved as mjiu.tup, beside the homography file.
                HOperatorSet.WriteTuple(hv_PixelSize, GlobalVars.WorkSpace + "\\mjiu.tup");
                // The crosses at the found marks, as a region, are the result region.
                HOperatorSet.GenRegionContourXld(ho_Cross, out HObject ho_CrossRegion, "margin");
                // .D takes the single value of the tuple as a double.
                RecordResult(hv_PixelSize.D, ho_CrossRegion);

                #endregion
            }
            catch (Exception ex)
            {
                // The message is kept in error and the exception is recorded as the result;
                // nothing written above is undone.
                error = ex.Message; // 在此处记录计算失败的原因
                RecordResult(ex);  // 在此记录计算结果
            }
            finally
            {
                #region 计时结束
                CalcTimeSW.Stop();
                #endregion
                GC.Collect();
            }
        }
        #endregion
    }
}
