/*
 * Measures the length of each bar found in a camera image. The region that LoadAll supplies limits
 * the search, and the image-to-world calibration is read from workspace files. Calculate finds
 * dark elongated regions and handles them one at a time in sorted order. For each one it finds a
 * centre line, converts the line's points to world coordinates and adds up the distances between
 * neighbouring points. It then adds an end allowance based on column differences and a fixed 3.3.
 * The first five lengths are written on the window and saved as a screenshot. Only the first
 * length and the first bar's region are passed to RecordResult.
 */
using Calculators;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Utils;

namespace Operators
{
    /// <summary>
    /// Operator with no tunable parameters. Calculate keeps its intermediate HALCON objects in
    /// locals, so nothing carries over from one call to the next apart from the base-class state it
    /// touches (paras, error, CalcTimeSW).
    /// </summary>
    class OpMeasureGalralioDis : EmptyOperator, ICalculator, ICloneable
    {
        #region 继承属性
        public override string Type
        {
            get { return "尺寸测量"; }
        }

        public override string Mode
        {
            get { return "德阳钢筋长度测量"; }
        }

        public override string Help
        {
            get { return ""; }
        }

        /// <summary>
        /// No ROI is needed, because the search area comes from the model region that LoadAll
        /// returns. Calculate uses that region as the domain for the whole search.
        /// </summary>
        public override bool ROI
        {
            get { return false; }
        }

        /// <summary>
        /// Calculate depends on a model object from LoadAll and reduces the image to its domain
        /// before it thresholds.
        /// </summary>
        public override bool MODEL
        {
            get { return true; }
        }

        /// <summary>
        /// The operator produces a value, namely the first bar length in millimetres that Calculate
        /// records.
        /// </summary>
        public override bool VALUE
        {
            get { return true; }
        }
        #endregion
        /// <summary>
        /// Returns a new empty list on every call, because createParaGroup registers no parameters.
        /// </summary>
        public override List<object> GetParameters()
        {
            List<object> list = new List<object>();
            return list;
        }

        /// <summary>
        /// The count checks read nothing from para, so the only effect is resetting the parameter
        /// group. Exceptions are passed on to the caller unchanged.
        /// </summary>
        public override void SetParameters(List<object> para)
        {
            try
            {
                if (para.Count > 6)
                {
                }
                if (para.Count > 7)
                {
                }
                // Clears paras so that the group matches the empty list from GetParameters.
                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Starts with an empty parameter group, matching the state after SetParameters.
        /// </summary>
        public OpMeasureGalralioDis()
        {
            createParaGroup();
        }

        /// <summary>
        /// Clears the shared paras collection. No entries are added, so the operator exposes no
        /// parameters.
        /// </summary>
        void createParaGroup()
        {
            paras.clear();
        }

        /// <summary>
        /// Computes up to five bar lengths in one pass. The per-bar loop runs once for each region
        /// found, and the first five results go into hv_junsu_1 to hv_junsu_5. The stopwatch is
        /// restarted only when no window is given, but it is stopped in finally on every path. Any
        /// HALCON error is stored in error and recorded as the result instead of a value.
        /// </summary>
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            // Local iconic variables

            HObject ho_Bg = null, ho_ImageReduced1 = null, ho_Regions = null;
            HObject ho_RegionOpening = null, ho_ConnectedRegions = null, ho_SelectedRegions = null;
            HObject ho_RegionFillUp = null, ho_SortedRegions = null, ho_Rectangle = null;
            HObject ho_Rectangle2 = null, ho_ObjectSelected3 = null, ho_ImageReduced5 = null;
            HObject ho_Regions3 = null, ho_RegionOpening3 = null, ho_RegionOpening4 = null;
            HObject ho_ConnectedRegions3 = null, ho_SelectedRegions5 = null, ho_RegionFillUp2 = null;
            HObject ho_ObjectSelected4 = null, ho_Rectangle4 = null, ho_Rectangle5 = null;
            HObject ho_RegionIntersection = null, ho_ConnectedRegions4 = null, ho_OpenedRegion1 = null;
            HObject ho_Boundary1 = null, ho_Rectangle6 = null, ho_Boundary2 = null;
            HObject ho_RegionIntersection2 = null, ho_ConnectedRegions5 = null, ho_SortedRegions3 = null;
            HObject ho_SelectedRegions6 = null, ho_Cross1 = null, ho_SelectedRegions7 = null;
            HObject ho_Cross2 = null, ho_OpenedRegion3 = null, ho_Boundary3 = null;
            HObject ho_Rectangle7 = null, ho_Rectangle9 = null, ho_RegionIntersection5 = null;
            HObject ho_ConnectedRegions6 = null, ho_SortedRegions4 = null, ho_SelectedRegions9 = null;
            HObject ho_Cross3 = null, ho_SelectedRegions10 = null, ho_Cross4 = null;
            HObject ho_OpenedRegion7 = null, ho_RegionMoved1 = null, ho_OpenedRegion2 = null;
            HObject ho_OpenedRegion8 = null, ho_OpenedRegion9 = null, ho_Skeleton2 = null;
            HObject ho_Contours3 = null, ho_Contours4 = null, ho_SegmentedContours = null;
            HObject ho_Cross5 = null, ho_ObjectSelected = null, ho_ContCircle = null;
            HObject ho_RegionConcat = null, ho_Bar1 = null;
            // Local control variables
            HTuple hv_HomMat2D = null, hv_Index = new HTuple();
            HTuple hv_number = new HTuple(), hv_Row = new HTuple(), hv_Column = new HTuple();
            HTuple hv_Phi = new HTuple(), hv_Length1 = new HTuple(), hv_Length2 = new HTuple();
            HTuple hv_junsu_1 = new HTuple(), hv_junsu_2 = new HTuple();
            HTuple hv_junsu_3 = new HTuple(), hv_junsu_4 = new HTuple();
            HTuple hv_junsu_5 = new HTuple(), hv_i = new HTuple();
            HTuple hv_Row1 = new HTuple(), hv_Column1 = new HTuple(), hv_Phi1 = new HTuple();
            HTuple hv_Length11 = new HTuple(), hv_Length21 = new HTuple();
            HTuple hv_AreaEdge = new HTuple(), hv_RowEdge = new HTuple(), hv_ColumnEdge = new HTuple();
            HTuple hv_Diameter = new HTuple();
            HTuple hv_Row11 = new HTuple(), hv_Column11 = new HTuple();
            HTuple hv_Row21 = new HTuple(), hv_Column21 = new HTuple(), hv_Count1 = new HTuple();
            HTuple hv_AreaFirst1 = new HTuple(), hv_RowFirst1 = new HTuple(), hv_ColumnFirst1 = new HTuple();
            HTuple hv_AreaLast1 = new HTuple(), hv_RowLast1 = new HTuple(), hv_ColumnLast1 = new HTuple();
            HTuple hv_Row12 = new HTuple(), hv_Column12 = new HTuple();
            HTuple hv_Row22 = new HTuple(), hv_Column22 = new HTuple(), hv_Count2 = new HTuple();
            HTuple hv_AreaFirst2 = new HTuple(), hv_RowFirst2 = new HTuple(), hv_ColumnFirst2 = new HTuple();
            HTuple hv_AreaLast2 = new HTuple(), hv_RowLast2 = new HTuple(), hv_ColumnLast2 = new HTuple();
            HTuple hv_X1 = new HTuple(), hv_Y1 = new HTuple(), hv_X2 = new HTuple(), hv_Y2 = new HTuple();
            HTuple hv_X3 = new HTuple(), hv_Y3 = new HTuple(), hv_X4 = new HTuple(), hv_Y4 = new HTuple();
            HTuple hv_between_zhijing = new HTuple(), hv_Scale = new HTuple(), hv_biaoz_cout = new HTuple();
            HTuple hv_Area7 = new HTuple(), hv_Row7 = new HTuple(), hv_Column7 = new HTuple();
            HTuple hv_RowBegin1 = new HTuple(), hv_ColBegin1 = new HTuple();
            HTuple hv_RowEnd1 = new HTuple(), hv_ColEnd1 = new HTuple();
            HTuple hv_SegmentCount = new HTuple(), hv_Seg1 = new HTuple(), hv_j = new HTuple();
            HTuple hv_RowC05 = new HTuple(), hv_ColumnC05 = new HTuple();
            HTuple hv_RowC06 = new HTuple(), hv_ColumnC06 = new HTuple();
            HTuple hv_distance = new HTuple(), hv_num = new HTuple();
            HTuple hv_text01_1 = new HTuple();
            HTuple end_val200, step_val200;
            string text;
            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_Bg);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced1);
            HOperatorSet.GenEmptyObj(out ho_Regions);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions);
            HOperatorSet.GenEmptyObj(out ho_RegionFillUp);
            HOperatorSet.GenEmptyObj(out ho_SortedRegions);
            HOperatorSet.GenEmptyObj(out ho_Rectangle);
            HOperatorSet.GenEmptyObj(out ho_Rectangle2);
            HOperatorSet.GenEmptyObj(out ho_ObjectSelected3);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced5);
            HOperatorSet.GenEmptyObj(out ho_Regions3);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening3);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening4);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions3);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions5);
            HOperatorSet.GenEmptyObj(out ho_RegionFillUp2);
            HOperatorSet.GenEmptyObj(out ho_ObjectSelected4);
            HOperatorSet.GenEmptyObj(out ho_Rectangle4);
            HOperatorSet.GenEmptyObj(out ho_Rectangle5);
            HOperatorSet.GenEmptyObj(out ho_RegionIntersection);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions4);
            HOperatorSet.GenEmptyObj(out ho_OpenedRegion1);
            HOperatorSet.GenEmptyObj(out ho_Boundary1);
            HOperatorSet.GenEmptyObj(out ho_Rectangle6);
            HOperatorSet.GenEmptyObj(out ho_Boundary2);
            HOperatorSet.GenEmptyObj(out ho_RegionIntersection2);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions5);
            HOperatorSet.GenEmptyObj(out ho_SortedRegions3);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions6);
            HOperatorSet.GenEmptyObj(out ho_Cross1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions7);
            HOperatorSet.GenEmptyObj(out ho_Cross2);
            HOperatorSet.GenEmptyObj(out ho_OpenedRegion3);
            HOperatorSet.GenEmptyObj(out ho_Boundary3);
            HOperatorSet.GenEmptyObj(out ho_Rectangle7);
            HOperatorSet.GenEmptyObj(out ho_Rectangle9);
            HOperatorSet.GenEmptyObj(out ho_RegionIntersection5);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions6);
            HOperatorSet.GenEmptyObj(out ho_SortedRegions4);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions9);
            HOperatorSet.GenEmptyObj(out ho_Cross3);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions10);
            HOperatorSet.GenEmptyObj(out ho_Cross4);
            HOperatorSet.GenEmptyObj(out ho_OpenedRegion7);
            HOperatorSet.GenEmptyObj(out ho_RegionMoved1);
            HOperatorSet.GenEmptyObj(out ho_OpenedRegion2);
            HOperatorSet.GenEmptyObj(out ho_OpenedRegion8);
            HOperatorSet.GenEmptyObj(out ho_OpenedRegion9);
            HOperatorSet.GenEmptyObj(out ho_Skeleton2);
            HOperatorSet.GenEmptyObj(out ho_Contours3);
            HOperatorSet.GenEmptyObj(out ho_Contours4);
            HOperatorSet.GenEmptyObj(out ho_SegmentedContours);
            HOperatorSet.GenEmptyObj(out ho_Cross5);
            HOperatorSet.GenEmptyObj(out ho_ObjectSelected);
            HOperatorSet.GenEmptyObj(out ho_ContCircle);
            HOperatorSet.GenEmptyObj(out ho_Bar1);
           
            // Any operator failure in here, such as a bar region with fewer than two edge pieces,
            // jumps to the catch block. In that case no length is recorded for this call.
            try
            {
                // The stopwatch is restarted only for runs without a window. With a window it
                // keeps its earlier value and is still stopped in finally.
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }

                #region 通用代码

                LoadAll(out HObject image, out HObject model);


                // The calibration matrix written by the nine-point step (九点标定) is read from the
                // workspace on every call and maps image (column, row) to world (x, y). Every
                // millimetre value below depends on it.
                HOperatorSet.ReadTuple(GlobalVars.WorkSpace + "\\jiu.tup", out hv_HomMat2D);
                #endregion

                #region  自己算子代码

                // ho_Bg holds the same image object, not a copy. It is shown again at the end
                // behind the overlays.
                ho_Bg = image;

                // hv_Index is set to 0 and then raised to 1. Its only later use is as the suffix
                // of the screenshot file name.
                hv_Index = 0;

                hv_Index = hv_Index + 1;

                // Every later threshold works inside the model region, so bars outside it are
                // never found.
                HOperatorSet.ReduceDomain(ho_Bg, model, out ho_ImageReduced1);

                // Local dynamic threshold that keeps pixels darker than their surroundings. The
                // opening with radius 2 removes thin noise before the pieces are separated into
                // regions.
                HOperatorSet.VarThreshold(ho_ImageReduced1, out ho_Regions, 50, 50, 0.2, 2, "dark");
                HOperatorSet.OpeningCircle(ho_Regions, out ho_RegionOpening, 2);
                HOperatorSet.Connection(ho_RegionOpening, out ho_ConnectedRegions);
                // Keeps regions that are at least 500 pixels wide and at least 20000 pixels in
                // area. Small blobs and short marks are dropped, so each region that remains is
                // taken to be one bar.
                HOperatorSet.SelectShape(ho_ConnectedRegions, out ho_SelectedRegions, new HTuple("width").TupleConcat("area"), "and", new HTuple(500).TupleConcat(20000), new HTuple(999999).TupleConcat(9999999999));
                // Fills holes so that each bar is a solid region before its enclosing rectangle is
                // fitted.
                HOperatorSet.FillUp(ho_SelectedRegions, out ho_RegionFillUp);

                HOperatorSet.CountObj(ho_RegionFillUp, out hv_number);
                HOperatorSet.SortRegion(ho_RegionFillUp, out ho_SortedRegions, "character", "true", "column");

                // Fits one rotated rectangle per bar region. This means hv_Phi has one entry per
                // bar, and its length sets how many times the loop runs.
                HOperatorSet.SmallestRectangle2(ho_RegionFillUp, out hv_Row, out hv_Column, out hv_Phi, out hv_Length1, out hv_Length2);
                HOperatorSet.GenRectangle2(out ho_Rectangle, hv_Row, hv_Column, hv_Phi, hv_Length1, hv_Length2);

                // Sorts the rectangles in ascending order in "character" mode by column. SelectObj
                // index i, and therefore the junsu slot a bar fills, follows this order.
                HOperatorSet.SortRegion(ho_Rectangle, out ho_Rectangle2, "character", "true", "column");

                // Slots that no bar fills stay at 0. For example, with three bars found, lengths
                // four and five are shown as 0.
                hv_junsu_1 = 0;
                hv_junsu_2 = 0;
                hv_junsu_3 = 0;
                hv_junsu_4 = 0;
                hv_junsu_5 = 0;
                text = "";

                // HALCON-style loop with i running from 1 to the number of rectangles inclusive.
                // If no bar was found, the loop body never runs.
                HTuple end_val93 = hv_Phi.TupleLength();
                HTuple step_val93 = 1;
                for (hv_i = 1; hv_i.Continue(end_val93, step_val93); hv_i = hv_i.TupleAdd(step_val93))
                {
                    // Thresholds again inside only this bar's rotated rectangle. The added closing
                    // with radius 3.5 bridges small gaps, so the bar comes out as one piece at
                    // least 500 pixels wide.
                    HOperatorSet.SelectObj(ho_Rectangle2, out ho_ObjectSelected3, hv_i);
                    HOperatorSet.ReduceDomain(ho_ImageReduced1, ho_ObjectSelected3, out ho_ImageReduced5);
                    HOperatorSet.VarThreshold(ho_ImageReduced5, out ho_Regions3, 50, 50, 0.2, 2, "dark");
                    HOperatorSet.OpeningCircle(ho_Regions3, out ho_RegionOpening3, 2);
                    HOperatorSet.ClosingCircle(ho_RegionOpening3, out ho_RegionOpening4, 3.5);
                    HOperatorSet.Connection(ho_RegionOpening4, out ho_ConnectedRegions3);
                    HOperatorSet.SelectShape(ho_ConnectedRegions3, out ho_SelectedRegions5, "width", "and",
                        500, 999999);
                    HOperatorSet.FillUp(ho_SelectedRegions5, out ho_RegionFillUp2);

                    // Takes the inner boundary of the filled bar, so the later intersections give
                    // thin edge pieces instead of filled areas.
                    HOperatorSet.Boundary(ho_RegionFillUp2, out ho_ObjectSelected4, "inner");

                    //截取钢筋   ↓
                    HOperatorSet.SmallestRectangle2(ho_ObjectSelected4, out hv_Row1, out hv_Column1, out hv_Phi1, out hv_Length11, out hv_Length21);
                    // The second rectangle is a thin strip across the bar at its centre. It has
                    // half-length 10 along the bar axis and half-width Length21 plus 20 across it,
                    // so it crosses both long edges of the boundary.
                    HOperatorSet.GenRectangle2(out ho_Rectangle4, hv_Row1, hv_Column1, hv_Phi1, hv_Length11, hv_Length21);
                    HOperatorSet.GenRectangle2(out ho_Rectangle5, hv_Row1, hv_Column1, hv_Phi1, 10, hv_Length21 + 20);
                    HOperatorSet.Intersection(ho_ObjectSelected4, ho_Rectangle5, out ho_RegionIntersection);

                    HOperatorSet.Connection(ho_RegionIntersection, out ho_ConnectedRegions4);
                    // The strip cuts the boundary into one piece on each side of the bar. The
                    // distance between the centres of the first two pieces gives hv_Diameter, the
                    // bar's width in pixels. With fewer than two pieces, TupleSelect(1) fails and
                    // the catch block records the error.
                    HOperatorSet.AreaCenter(ho_ConnectedRegions4, out hv_AreaEdge, out hv_RowEdge, out hv_ColumnEdge);
                    HOperatorSet.DistancePp(hv_RowEdge.TupleSelect(0), hv_ColumnEdge.TupleSelect(0), hv_RowEdge.TupleSelect(1),
                        hv_ColumnEdge.TupleSelect(1), out hv_Diameter);

                    if (HDevWindowStack.IsOpen())
                        HOperatorSet.DispObj(ho_RegionFillUp2, HDevWindowStack.GetActive());

                    //获取外边界
                    HOperatorSet.OpeningCircle(ho_RegionFillUp2, out ho_OpenedRegion1, 5);
                    // The opening with radius 5 smooths the outline. The pieces of the outline
                    // that touch its axis-aligned bounding box then mark where the bar reaches its
                    // outermost extent.
                    HOperatorSet.Boundary(ho_OpenedRegion1, out ho_Boundary1, "inner");
                    HOperatorSet.SmallestRectangle1(ho_OpenedRegion1, out hv_Row11, out hv_Column11, out hv_Row21, out hv_Column21);

                    //把外边界 转换成外部区域
                    HOperatorSet.GenRectangle1(out ho_Rectangle6, hv_Row11, hv_Column11, hv_Row21, hv_Column21);
                    HOperatorSet.Boundary(ho_Rectangle6, out ho_Boundary2, "inner");
                    // Only the points where the smoothed outline lies on its bounding box survive.
                    // After connection, each touching stretch becomes a separate piece.
                    HOperatorSet.Intersection(ho_Boundary1, ho_Boundary2, out ho_RegionIntersection2);
                    //找到外部区域中的圆圈
                    HOperatorSet.Connection(ho_RegionIntersection2, out ho_ConnectedRegions5);
                    // Sorted by the column of each piece's first point, so index 1 is the
                    // left-most contact and index Count1 is the right-most. The centres of these
                    // two are the outer end points, in pixels.
                    HOperatorSet.SortRegion(ho_ConnectedRegions5, out ho_SortedRegions3, "first_point", "true",
                        "column");
                    HOperatorSet.CountObj(ho_SortedRegions3, out hv_Count1);
                    HOperatorSet.SelectObj(ho_SortedRegions3, out ho_SelectedRegions6, 1);
                    HOperatorSet.AreaCenter(ho_SelectedRegions6, out hv_AreaFirst1, out hv_RowFirst1, out hv_ColumnFirst1);
                    HOperatorSet.GenCrossContourXld(out ho_Cross1, hv_RowFirst1, hv_ColumnFirst1, 10, hv_Phi1);

                    HOperatorSet.SelectObj(ho_SortedRegions3, out ho_SelectedRegions7, hv_Count1);
                    HOperatorSet.AreaCenter(ho_SelectedRegions7, out hv_AreaLast1, out hv_RowLast1, out hv_ColumnLast1);
                    HOperatorSet.GenCrossContourXld(out ho_Cross2, hv_RowLast1, hv_ColumnLast1, 10, hv_Phi1);

                    if (HDevWindowStack.IsOpen())
                        HOperatorSet.DispObj(ho_RegionFillUp2, HDevWindowStack.GetActive());

                    // Opens with a radius that grows with the measured width, which removes the
                    // narrow ends that the smaller opening kept. For example, a Diameter of 40
                    // gives a radius of 14. The same bounding-box contact method then gives the
                    // left and right end points of the remaining body.
                    HOperatorSet.OpeningCircle(ho_RegionFillUp2, out ho_OpenedRegion3, (hv_Diameter - 12) / 2);
                    HOperatorSet.Boundary(ho_OpenedRegion3, out ho_Boundary3, "inner");
                    HOperatorSet.SmallestRectangle1(ho_Boundary3, out hv_Row12, out hv_Column12, out hv_Row22, out hv_Column22);
                    HOperatorSet.GenRectangle1(out ho_Rectangle7, hv_Row12, hv_Column12, hv_Row22, hv_Column22);
                    HOperatorSet.Boundary(ho_Rectangle7, out ho_Rectangle9, "inner");
                    // Same contact method as for the outer outline, applied to the more heavily
                    // opened region. It gives the column of the first contact (ColumnFirst2) and
                    // of the last contact (ColumnLast2).
                    HOperatorSet.Intersection(ho_Boundary3, ho_Rectangle9, out ho_RegionIntersection5);
                    HOperatorSet.Connection(ho_RegionIntersection5, out ho_ConnectedRegions6);
                    HOperatorSet.SortRegion(ho_ConnectedRegions6, out ho_SortedRegions4, "first_point", "true",
                        "column");
                    HOperatorSet.CountObj(ho_SortedRegions4, out hv_Count2);
                    HOperatorSet.SelectObj(ho_SortedRegions4, out ho_SelectedRegions9, 1);
                    HOperatorSet.AreaCenter(ho_SelectedRegions9, out hv_AreaFirst2, out hv_RowFirst2, out hv_ColumnFirst2);
                    HOperatorSet.GenCrossContourXld(out ho_Cross3, hv_RowFirst2, hv_ColumnFirst2,
                        10, hv_Phi1);

                    HOperatorSet.SelectObj(ho_SortedRegions4, out ho_SelectedRegions10, hv_Count2);
                    HOperatorSet.AreaCenter(ho_SelectedRegions10, out hv_AreaLast2, out hv_RowLast2, out hv_ColumnLast2);
                    HOperatorSet.GenCrossContourXld(out ho_Cross4, hv_RowLast2, hv_ColumnLast2, 10,
                        hv_Phi1);

                    ////////测量尺寸
                    HOperatorSet.AffineTransPoint2d(hv_HomMat2D, hv_ColumnFirst1, hv_RowFirst1,
                        out hv_X1, out hv_Y1);
                    HOperatorSet.AffineTransPoint2d(hv_HomMat2D, hv_ColumnLast1, hv_RowLast1,
                        out hv_X2, out hv_Y2);
                    HOperatorSet.AffineTransPoint2d(hv_HomMat2D, hv_ColumnFirst2, hv_RowFirst2,
                        out hv_X3, out hv_Y3);
                    HOperatorSet.AffineTransPoint2d(hv_HomMat2D, hv_ColumnLast2, hv_RowLast2, out hv_X4,
                        out hv_Y4);

                    hv_between_zhijing = (((hv_X3 - hv_X1)).TupleAbs() / 2) + (((hv_X2 - hv_X4)).TupleAbs() / 2);



                    // Pixel-to-millimetre factor from the workspace. It is reread on every loop
                    // pass, so all bars in one call use the value stored in the file at that time.
                    HOperatorSet.ReadTuple(GlobalVars.WorkSpace + "\\mjiu.tup", out hv_Scale);
                    // Half of the left gap plus half of the right gap between the two pairs of end
                    // points, in pixel columns, converted with hv_Scale. Example: ColumnFirst2
                    // minus ColumnFirst1 is 8, ColumnLast1 minus ColumnLast2 is 8, and Scale is
                    // 0.1, giving 0.4 plus 0.4, which is 0.8.
                    hv_biaoz_cout = ((((hv_ColumnFirst2 - hv_ColumnFirst1)) * hv_Scale) / 2) + ((((hv_ColumnLast1 - hv_ColumnLast2)) * hv_Scale) / 2);



                    if (HDevWindowStack.IsOpen())
                        HOperatorSet.DispObj(ho_RegionFillUp2, HDevWindowStack.GetActive());
                    // A slightly larger opening radius than before. For example, a Diameter of 40
                    // gives a radius of 12.5, and its result is the body from which the centre
                    // line is taken.
                    HOperatorSet.OpeningCircle(ho_RegionFillUp2, out ho_OpenedRegion7, (hv_Diameter - 15) / 2);
                    HOperatorSet.AreaCenter(ho_OpenedRegion7, out hv_Area7, out hv_Row7, out hv_Column7);


                    // Shifts the region by Diameter/2 minus 9 rows, with no column shift, and
                    // keeps only its overlap with the unshifted copy. This thins the bar along the
                    // row direction before the skeleton is taken. For example, a Diameter of 40
                    // gives a shift of 11 rows.
                    HOperatorSet.MoveRegion(ho_OpenedRegion7, out ho_RegionMoved1, hv_Diameter / 2 - 9,
                        0);
                    HOperatorSet.Intersection(ho_RegionMoved1, ho_OpenedRegion7, out ho_OpenedRegion2);

                    // Opening with radius 4 removes slivers left by the overlap. For bar 1, this
                    // result is what RecordResult later receives as the picture.
                    HOperatorSet.OpeningCircle(ho_OpenedRegion2, out ho_OpenedRegion8, 4);
                    // A closing with radius 250 merges any pieces separated by gaps, so the
                    // skeleton follows one continuous line.
                    HOperatorSet.ClosingCircle(ho_OpenedRegion8, out ho_OpenedRegion9, 250);
                    HOperatorSet.Skeleton(ho_OpenedRegion9, out ho_Skeleton2);
                    HOperatorSet.GenContoursSkeletonXld(ho_Skeleton2, out ho_Contours3, 1, "filter");
                    // Splits the skeleton into straight pieces and returns the start and end
                    // points of each piece.
                    HOperatorSet.SplitSkeletonLines(ho_Skeleton2, 5, out hv_RowBegin1, out hv_ColBegin1,
                        out hv_RowEnd1, out hv_ColEnd1);
                    // Builds one polyline from the first start point followed by every end point.
                    // Consecutive points from the split are joined into a single path along the
                    // bar.
                    HOperatorSet.GenContourPolygonXld(out ho_Contours4, ((hv_RowBegin1.TupleSelect(
                        0))).TupleConcat(hv_RowEnd1), ((hv_ColBegin1.TupleSelect(0))).TupleConcat(
                        hv_ColEnd1));
                    // Splits the polyline into line and circle parts, so that each part is
                    // measured point by point in the loop below.
                    HOperatorSet.SegmentContoursXld(ho_Contours4, out ho_SegmentedContours, "lines_circles",
                        5, 4, 2);
                    HOperatorSet.CountObj(ho_SegmentedContours, out hv_SegmentCount);
                    hv_Seg1 = new HTuple();
                    HOperatorSet.GenEmptyObj(out ho_Cross5);

                    // HALCON-style loop over the segments, from 1 up to and including
                    // hv_SegmentCount. If there are no segments, hv_Seg1 stays empty and sums to
                    // 0.
                    end_val200 = hv_SegmentCount;
                    step_val200 = 1;
                    hv_j = 1;
                    for (; hv_j.Continue(end_val200, step_val200); hv_j = hv_j.TupleAdd(step_val200))
                    {
                        HOperatorSet.SelectObj(ho_SegmentedContours, out ho_ObjectSelected, hv_j);
                        HOperatorSet.GetContourXld(ho_ObjectSelected, out hv_RowC05, out hv_ColumnC05);
                        HOperatorSet.GenCrossContourXld(out ho_ContCircle, hv_RowC05, hv_ColumnC05, 16,
                            hv_Phi1);
                        // Converts every contour point to world coordinates with the calibration.
                        // The two outputs hold the transformed coordinates in the order
                        // AffineTransPoint2d returns them, and DistancePp gives the same distance
                        // either way.
                        HOperatorSet.AffineTransPoint2d(hv_HomMat2D, hv_ColumnC05, hv_RowC05, out hv_RowC06,
                            out hv_ColumnC06);
                        // Pairs each point with the next one, using indices 0 to n-2 against 1 to
                        // n-1. The sum is the segment's length in world units. For example, with
                        // points at 0, 3 and 7 along a line, the distances are 3 and 4, and the
                        // sum is 7.
                        HOperatorSet.DistancePp(hv_RowC06.TupleSelectRange(0, (new HTuple(hv_RowC05.TupleLength()
                            )) - 2), hv_ColumnC06.TupleSelectRange(0, (new HTuple(hv_RowC05.TupleLength()
                            )) - 2), hv_RowC06.TupleSelectRange(1, (new HTuple(hv_RowC05.TupleLength()
                            )) - 1), hv_ColumnC06.TupleSelectRange(1, (new HTuple(hv_RowC05.TupleLength()
                            )) - 1), out hv_distance);

                        // Collects every measured segment in ho_Cross5, which is drawn in red
                        // after the loop. It is reset before each bar, so only the last bar's
                        // segments are drawn.
                        HOperatorSet.ConcatObj(ho_Cross5, ho_ObjectSelected, out ho_RegionConcat);
                        ho_Cross5 = ho_RegionConcat;

                        // Keeps one length per segment, so the bar length is the sum of all
                        // segment lengths.
                        hv_Seg1 = hv_Seg1.TupleConcat(hv_distance.TupleSum());
                    }
                    // The bar length is the centre-line length plus the end allowance
                    // hv_biaoz_cout plus a fixed 3.3. For example, 500.0 plus 0.8 plus 3.3 gives
                    // 504.1.
                    hv_num = (hv_Seg1.TupleSum()) + hv_biaoz_cout + 3.3;

                    // Only indices 1 to 5 are stored. Any bar beyond the fifth is measured, but
                    // its result is overwritten on the next pass and then lost.
                    if ((int)(new HTuple(hv_i.TupleEqual(1))) != 0)
                    {
                        hv_junsu_1 = hv_num.Clone();
                        // Keeps the first bar's thinned region as the picture passed to
                        // RecordResult. If no bar is found, the empty object created earlier is
                        // passed instead.
                        ho_Bar1 = ho_OpenedRegion8;
                    }
                    if ((int)(new HTuple(hv_i.TupleEqual(2))) != 0)
                    {
                        hv_junsu_2 = hv_num.Clone();
                    }
                    if ((int)(new HTuple(hv_i.TupleEqual(3))) != 0)
                    {
                        hv_junsu_3 = hv_num.Clone();
                    }
                    if ((int)(new HTuple(hv_i.TupleEqual(4))) != 0)
                    {
                        hv_junsu_4 = hv_num.Clone();
                    }
                    if ((int)(new HTuple(hv_i.TupleEqual(5))) != 0)
                    {
                        hv_junsu_5 = hv_num.Clone();
                    }
                }

                // These calls draw only when an HDevelop window stack is open. They show the
                // image, the last bar's segments in red, and then switch the colour to green.
                if (HDevWindowStack.IsOpen())
                    HOperatorSet.DispObj(ho_Bg, HDevWindowStack.GetActive());
                if (HDevWindowStack.IsOpen())
                    HOperatorSet.SetColor(HDevWindowStack.GetActive(), "red");
                if (HDevWindowStack.IsOpen())
                    HOperatorSet.DispObj(ho_Cross5, HDevWindowStack.GetActive());
                if (HDevWindowStack.IsOpen())
                    HOperatorSet.SetColor(HDevWindowStack.GetActive(), "green");

                // The lengths are written on the window and saved as a screenshot only when a
                // window is shown; unattended runs only record the result.
                if (window != null)
                {
                    // Writes the five lengths 150 pixels apart in rows, starting at row 200, all
                    // at column 200. Slots with no bar show 0 mm.
                    HOperatorSet.SetTposition(window.HalconWindow, 200, 200);
                    HOperatorSet.WriteString(window.HalconWindow, "第一跟长度为：" + hv_junsu_1 + " mm");
                    HOperatorSet.SetTposition(window.HalconWindow, 350, 200);
                    HOperatorSet.WriteString(window.HalconWindow, "第二跟长度为：" + hv_junsu_2 + " mm");
                    HOperatorSet.SetTposition(window.HalconWindow, 500, 200);
                    HOperatorSet.WriteString(window.HalconWindow, "第三跟长度为：" + hv_junsu_3 + " mm");
                    HOperatorSet.SetTposition(window.HalconWindow, 650, 200);
                    HOperatorSet.WriteString(window.HalconWindow, "第四跟长度为：" + hv_junsu_4 + " mm");
                    HOperatorSet.SetTposition(window.HalconWindow, 800, 200);
                    HOperatorSet.WriteString(window.HalconWindow, "第五跟长度为：" + hv_junsu_5 + " mm");
                    // Joins the five lengths, each followed by "#", and appends "texted". The
                    // result is the start of the screenshot file name.
                    hv_text01_1 = ((hv_junsu_1 + "#") + hv_junsu_2 + "#") + hv_junsu_3 + "#" + hv_junsu_4 + "#" + hv_junsu_5 + "#";
                    text = (hv_text01_1 + "texted").S;
                    // Saves the window as a bmp in the workspace. The file name is the joined
                    // lengths followed by hv_Index formatted with "01", so runs with equal lengths
                    // write to the same file name.
                    HOperatorSet.DumpWindow(window.HalconWindow, "bmp", GlobalVars.WorkSpace + "\\" + text + hv_Index.TupleString("01"));
                }



                #endregion
                #region 算子写值

                //写值里面有图片 还有具体的值  值必须全部是double，图片是HObject.否则写值不正确
                RecordResult(hv_junsu_1.D, ho_Bar1);
                #endregion
            }
            catch (Exception ex)
            {
                // The message is kept in error, and the exception itself is recorded in place of a
                // value.
                error = ex.Message;
                RecordResult(ex);
            }
            finally //代码块用于清理代码，无论try里面有无异常在代码之后都会执行
            {
                // Runs on both the success path and the error path. The GC.Collect call follows
                // each calculation.
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }
    }

}
