/*
 * Reads a line of printed characters from an image and turns them into one text result. Calculate
 * calls LoadAll to get the image and search region, falling back to the whole image when no region
 * is set. It then straightens the text by its measured slant and passes the image to
 * metal_ocr_detection. That method uses HALCON region operations to isolate the character shapes,
 * paints them solid black on white, and classifies them with an MLP OCR model. Calculate joins the
 * recognized names into one string and records it, or records the caught exception instead.
 */
using System;
using System.Collections.Generic;
using Calculators;

namespace Operators
{
    /// <summary>
    /// A text-reading operator that exposes one integer parameter to the host through GetParameters
    /// and SetParameters and produces its result in Calculate.
    /// </summary>
    class CodeEmptySpecOperator : EmptyOperator, ICalculator
    {
        /// <summary>
        /// Set to 60 by the constructor and replaced by SetParameters. It is only read by
        /// GetParameters; none of the thresholds in metal_ocr_detection take it.
        /// </summary>
        private int gray;

        public override string Type => "文字识别";

        public override string Mode => "特殊空心字识别";

        public override string Help => "";

        public override bool ROI => false;

        /// <summary>
        /// LoadAll checks this flag, and because it returns true, the LoadModel step there always
        /// runs for this operator.
        /// </summary>
        public override bool MODEL => true;

        public override bool VALUE => true;

        /// <summary>
        /// Returns a one-element list holding gray. SetParameters reads the same slot, index 0, so
        /// the two calls round-trip the value.
        /// </summary>
        public override List<object> GetParameters()
        {
            List<object> list = new List<object>();
            list.Add(gray);
            return list;
        }

        /// <summary>
        /// Updates gray only when the list has at least one element; an empty list keeps the
        /// current value but still rebuilds the parameter group.
        /// </summary>
        public override void SetParameters(List<object> para)
        {
            try
            {

                if (para.Count > 0)
                {
                    // Convert.ToInt32 accepts boxed numbers or numeric strings; anything it cannot
                    // convert throws, and the catch below rethrows it unchanged, so gray keeps its
                    // old value.
                    gray = Convert.ToInt32(para[0]);
                }

                createParaGroup();
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Sets the default before building the parameter group, so GetParameters returns 60 until
        /// SetParameters supplies another value.
        /// </summary>
        public CodeEmptySpecOperator()
        {
            gray = 60;
            createParaGroup();
        }

        /// <summary>
        /// Only empties the shared paras collection, so this operator shows no editable entries in
        /// that group.
        /// </summary>
        private void createParaGroup()
        {
            paras.clear();

        }

        /// <summary>
        /// Resets result so that each run starts fresh, then loads the selected image and region.
        /// The output image may be replaced by the model step before it is returned to Calculate.
        /// </summary>
        protected void LoadAll(out HObject mImg, out HObject mROI)
        {
            result = new BaseResult();
            mImg = LoadPic(selectImage, ImagePath);
            mROI = LoadROI(selectReg, GlobalVars);
            // A missing region falls back to a rectangle covering the whole image, so later steps
            // always get a region.
            if (mROI == null)
            {
                HTuple mWidth, mHeight;
                HOperatorSet.GetImageSize(mImg, out mWidth, out mHeight);
                // GenRectangle1 takes row1, column1, row2, column2. A 640 by 480 image gives a
                // rectangle with rows 0 to 480 and columns 0 to 640.
                HOperatorSet.GenRectangle1(out mROI, 0, 0, mHeight, mWidth);
            }

            if (MODEL)
            {
                // Passes a copy of the first object of the image, and the call's output overwrites
                // mImg for the caller.
                LoadModel(selectModel, mImg.CopyObj(1,1), out mImg);
            }
        }

        /// <summary>
        /// Runs the full read: load, deskew, segment and classify, then record. Any exception
        /// becomes the recorded result instead of leaving the method, and the finally block stops
        /// timing and forces a garbage collection either way.
        /// </summary>
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject ModelRoi;
            HObject RoiCopy;
            HTuple Result=null;
            try
            {
                // Timing restarts only when no display window is given, so interactive runs with a
                // window do not reset the stopwatch here.
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }
                HObject Image0, ho_Rectangle2;
                LoadAll(out Image0, out ho_Rectangle2);
                // The region is copied before use, so the pipeline works on its own object while
                // ho_Rectangle2 stays available for the LoadModel call below.
                HOperatorSet.CopyObj(ho_Rectangle2, out RoiCopy, 1, 1);

                // Draws the image and then the region copy in the window when one is supplied.
                HalconUtils.TraceDebug(window,Image0, 0, true);
                HalconUtils.TraceDebug(window, RoiCopy, time, false);

                HTuple hv_Angle;
                // Estimates the text line slant with the image passed both as the region and as
                // the image, so the image's own domain is searched. Character height is assumed to
                // be 50, and the search range is limited to minus 30 to plus 30 degrees, given in
                // radians.
                HOperatorSet.TextLineOrientation(Image0, Image0, 50, (new HTuple(-30)).TupleRad()
                        , (new HTuple(30)).TupleRad(), out hv_Angle);
                // The angle is in radians and RotateImage takes degrees, so it is converted and
                // negated. A measured slant of 0.1 rad rotates the image by about minus 5.7
                // degrees.
                HOperatorSet.RotateImage(Image0, out Image0, -hv_Angle.TupleDeg(), "constant");

                // Segmentation and OCR run on the rotated image. The region copy is passed as it
                // was loaded.
                metal_ocr_detection(Image0, RoiCopy, out Result);
                ModelRoi = LoadModel(selectModel, ho_Rectangle2);
                // TupleSum on a tuple of strings joins them, so character names A, B and 7 are
                // recorded as "AB7".
                RecordResult(Result.TupleSum().S, ModelRoi);
            }
            catch (Exception ex)
            {
                // The message is kept in error and the exception is recorded as the result.
                // Returning here still runs the finally block.
                error = ex.Message;
                RecordResult(ex);
                return;
            }
            finally
            {
                // Stops the stopwatch whether the run succeeded or failed.
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }

        /// <summary>
        /// Segments the characters inside ho_Rectangle and returns their recognized names in
        /// reading order. It first finds the dark wide structures in the region and removes them.
        /// It then rebuilds the hollow character outlines from a locally thresholded mask, filters
        /// the candidates by area, height, compactness and bulkiness, and paints the survivors
        /// black on a white image for the OCR classifier. Each intermediate object is disposed
        /// before its variable receives a new out value, and all of them are disposed at the end.
        /// </summary>
        public void metal_ocr_detection(HObject ho_Image, HObject ho_Rectangle, out HTuple hv_result)
        {
            // Local iconic variables 

            HObject ho_GrayImage;
            HObject ho_MedianImage = null, ho_EmphasizeImage = null, ho_ImageReduced = null;
            HObject ho_Region = null, ho_RegionClosing = null, ho_ConnectedRegionsDel1 = null;
            HObject ho_Regions = null, ho_ConnectedRegions = null, ho_RegionsRed = null;
            HObject ho_RepRedUnion = null, ho_RectangleDifference = null;
            HObject ho_ConnectRegionDel2 = null, ho_ConnectedRegionsDel2 = null;
            HObject ho_UnionReg = null, ho_RectangleDifference1 = null;
            HObject ho_DilationDel2 = null;
            HObject ho_UnionRegionDel2 = null;
            HObject ho_Region1 = null, ho_ConnectedRegions1 = null, ho_SelectedRegion = null;
            HObject ho_UnionReg2 = null, ho_UnionReg3 = null, ho_RepDifference = null;
            HObject ho_RepUnion1 = null, ho_ConnectUni1 = null, ho_SelectedUni1 = null;
            HObject ho_UniUnion = null, ho_ClosingUiL = null, ho_ConnectClo1 = null, ho_OpeningL = null;
            HObject ho_ExceptRepReg = null, ho_UnionSingAn = null, ho_Difference = null;
            HObject ho_Intersection = null, ho_Difference1 = null, ho_Intersection1 = null;
            HObject ho_RegionClosing1 = null, ho_ConnectRepInt = null, ho_SelectedRegion2 = null, ho_Dilation1 = null;
            HObject ho_SelectedRegion1 = null, ho_UnionDilationL1 = null, ho_ClosingRectL1 = null, ho_ConnectedL1 = null;
            HObject ho_ConvexL1 = null, ho_DifferenceL1 = null, ho_DifferenceL2 = null;
            HObject ho_ComplementL1 = null, ho_ClosingL1 = null, ho_CharRegions = null;
            HObject ho_SelectedChars = null, ho_CharRects = null, ho_SelectedCharRects = null;
            HObject ho_IntersectChars = null, ho_UnionChars = null, ho_OpeningChars = null;
            HObject ho_DilationChars = null, ho_UnionDilationChars = null, ho_ImagePaintLett1 = null;
            HObject ho_ImagePaintLett2 = null, ho_BinImageInv = null, ho_BinImage = null;
            HObject ho_ConnectBinImage = null, ho_ErosionConnectChars = null;
            HObject ho_SelectedRegion3 = null, ho_ConnectChars3 = null, ho_SelectedChars3 = null;
            HObject ho_ShapeTrans = null, ho_SelectedRegions3 = null;
            HObject ho_IntersectChars3 = null;
            HObject ho_SortedChars = null;

            HTuple hv_Area = null, hv_Column = null, hv_Area2 = null;
            HTuple hv_Row = null;
            HTuple hv_CharacterNames = null, hv_Confidence = null, hv_CharacterConfIDSameWid = null;
            // Initialize local and output iconic variables 
            hv_result = new HTuple();
            // Every variable starts as an empty object, so the Dispose call before each first
            // assignment below has a valid object to release.
            HOperatorSet.GenEmptyObj(out ho_GrayImage);
            HOperatorSet.GenEmptyObj(out ho_MedianImage);
            HOperatorSet.GenEmptyObj(out ho_EmphasizeImage);
            HOperatorSet.GenEmptyObj(out ho_ImageReduced);
            HOperatorSet.GenEmptyObj(out ho_Region);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegionsDel1);
            HOperatorSet.GenEmptyObj(out ho_Regions);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_RegionsRed);
            HOperatorSet.GenEmptyObj(out ho_RepRedUnion);
            HOperatorSet.GenEmptyObj(out ho_RectangleDifference);
            HOperatorSet.GenEmptyObj(out ho_ConnectRegionDel2);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegionsDel2);
            HOperatorSet.GenEmptyObj(out ho_UnionReg);
            HOperatorSet.GenEmptyObj(out ho_DilationDel2);
            HOperatorSet.GenEmptyObj(out ho_UnionRegionDel2);
            HOperatorSet.GenEmptyObj(out ho_Region1);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegion);
            HOperatorSet.GenEmptyObj(out ho_UnionReg2);
            HOperatorSet.GenEmptyObj(out ho_UnionReg3);
            HOperatorSet.GenEmptyObj(out ho_RepDifference);
            HOperatorSet.GenEmptyObj(out ho_RepUnion1);
            HOperatorSet.GenEmptyObj(out ho_ConnectUni1);
            HOperatorSet.GenEmptyObj(out ho_SelectedUni1);
            HOperatorSet.GenEmptyObj(out ho_UniUnion);
            HOperatorSet.GenEmptyObj(out ho_ClosingUiL);
            HOperatorSet.GenEmptyObj(out ho_ConnectClo1);
            HOperatorSet.GenEmptyObj(out ho_OpeningL);
            HOperatorSet.GenEmptyObj(out ho_ExceptRepReg);
            HOperatorSet.GenEmptyObj(out ho_UnionSingAn);
            HOperatorSet.GenEmptyObj(out ho_Difference);
            HOperatorSet.GenEmptyObj(out ho_Intersection);
            HOperatorSet.GenEmptyObj(out ho_Difference1);
            HOperatorSet.GenEmptyObj(out ho_Intersection1);
            HOperatorSet.GenEmptyObj(out ho_RegionClosing1);
            HOperatorSet.GenEmptyObj(out ho_ConnectRepInt);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegion2);
            HOperatorSet.GenEmptyObj(out ho_Dilation1);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegion1);
            HOperatorSet.GenEmptyObj(out ho_UnionDilationL1);
            HOperatorSet.GenEmptyObj(out ho_ClosingRectL1);
            HOperatorSet.GenEmptyObj(out ho_ConnectedL1);
            HOperatorSet.GenEmptyObj(out ho_ConvexL1);
            HOperatorSet.GenEmptyObj(out ho_DifferenceL1);
            HOperatorSet.GenEmptyObj(out ho_DifferenceL2);
            HOperatorSet.GenEmptyObj(out ho_ComplementL1);
            HOperatorSet.GenEmptyObj(out ho_ClosingL1);
            HOperatorSet.GenEmptyObj(out ho_CharRegions);
            HOperatorSet.GenEmptyObj(out ho_SelectedChars);
            HOperatorSet.GenEmptyObj(out ho_CharRects);
            HOperatorSet.GenEmptyObj(out ho_SelectedCharRects);
            HOperatorSet.GenEmptyObj(out ho_IntersectChars);
            HOperatorSet.GenEmptyObj(out ho_UnionChars);
            HOperatorSet.GenEmptyObj(out ho_OpeningChars);
            HOperatorSet.GenEmptyObj(out ho_DilationChars);
            HOperatorSet.GenEmptyObj(out ho_UnionDilationChars);
            HOperatorSet.GenEmptyObj(out ho_RectangleDifference1);
            HOperatorSet.GenEmptyObj(out ho_ImagePaintLett1);
            HOperatorSet.GenEmptyObj(out ho_ImagePaintLett2);
            HOperatorSet.GenEmptyObj(out ho_BinImageInv);
            HOperatorSet.GenEmptyObj(out ho_BinImage);
            HOperatorSet.GenEmptyObj(out ho_ConnectBinImage);
            HOperatorSet.GenEmptyObj(out ho_ErosionConnectChars);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegion3);
            HOperatorSet.GenEmptyObj(out ho_ConnectChars3);
            HOperatorSet.GenEmptyObj(out ho_SelectedChars3);
            HOperatorSet.GenEmptyObj(out ho_ShapeTrans);
            HOperatorSet.GenEmptyObj(out ho_SelectedRegions3);
            HOperatorSet.GenEmptyObj(out ho_IntersectChars3);
            HOperatorSet.GenEmptyObj(out ho_SortedChars);


            /******************************* Settings Part *************************/
            //灰度化
            ho_GrayImage.Dispose();
            HOperatorSet.Rgb1ToGray(ho_Image, out ho_GrayImage);

            //滤波
            ho_MedianImage.Dispose();
            // A circular median filter of radius 2 with mirrored borders suppresses speckle before
            // contrast is raised.
            HOperatorSet.MedianImage(ho_GrayImage, out ho_MedianImage, "circle", 2,
                "mirrored");

            //变换图像：以便突出我们感兴趣的字符区域 
            ho_EmphasizeImage.Dispose();
            // A 7 by 25 mask with factor 1 sharpens local contrast. The result is then limited to
            // the search region, so later thresholds only see pixels inside it.
            HOperatorSet.Emphasize(ho_MedianImage, out ho_EmphasizeImage, 7, 25, 1);
            ho_ImageReduced.Dispose();
            HOperatorSet.ReduceDomain(ho_EmphasizeImage, ho_Rectangle, out ho_ImageReduced
                );

            //固定阈值分割，得到二值化的图像
            ho_Region.Dispose();
            // Keeps pixels with gray values 0 to 50, that is the darkest areas, using a minimum
            // segment size of 20.
            HOperatorSet.FastThreshold(ho_ImageReduced, out ho_Region, 0, 50, 20);

            /******************** Settings for segmentation **********************/
            //闭运算去掉了比较小的开裂
            ho_RegionClosing.Dispose();
            // A circle of radius 3.5 fills small cracks in the dark region.
            HOperatorSet.ClosingCircle(ho_Region, out ho_RegionClosing, 3.5);

            //开运算去掉红色层
            ho_ConnectedRegionsDel1.Dispose();
            // Only parts where a 100 pixel wide by 10 pixel high rectangle fits survive, so narrow
            // strokes drop out and wide horizontal dark bands remain.
            HOperatorSet.OpeningRectangle1(ho_RegionClosing, out ho_ConnectedRegionsDel1,
                100, 10);

            //得到独立的连通区域
            ho_Regions.Dispose();
            HOperatorSet.Connection(ho_ConnectedRegionsDel1, out ho_Regions);

            //获得粘连连通区域的独立连通区域
            ho_ConnectedRegions.Dispose();
            // Replaces each band by its convex hull so that notched bands become solid shapes.
            HOperatorSet.ShapeTrans(ho_Regions, out ho_ConnectedRegions, "convex");
            //对分割后的独立区域进行腐蚀
            ho_RegionsRed.Dispose();
            // The 8 by 8 erosion shrinks each hull. This shrunken copy is used later to cut the
            // dark areas out of the adaptive threshold result.
            HOperatorSet.ErosionRectangle1(ho_ConnectedRegions, out ho_RegionsRed, 8, 8);

            ho_RepRedUnion.Dispose();
            // The unshrunk hulls are merged into one region so they can be subtracted from the
            // search rectangle in a single step.
            HOperatorSet.Union1(ho_ConnectedRegions, out ho_RepRedUnion);

            /*腐蚀操作：因为Rectangle1中不仅仅包含有字符区域，还有基板存在，
             * 此时，直接利用差集得到的图像还不仅仅有字符区域，所以用腐蚀图像经过开运
             * 算操作可以将两者分离（字符通常范围小，而基板范围大）。
             * ************** */
            ho_RectangleDifference.Dispose();
            HOperatorSet.Difference(ho_Rectangle, ho_RepRedUnion, out ho_RectangleDifference
                );
            ho_ConnectRegionDel2.Dispose();
            // A 60 by 20 opening keeps only the large open areas of the remaining rectangle. Each
            // piece is then reduced to its largest inner axis-parallel rectangle.
            HOperatorSet.OpeningRectangle1(ho_RectangleDifference, out ho_ConnectRegionDel2,
                60, 20);
            ho_ConnectedRegionsDel2.Dispose();
            HOperatorSet.Connection(ho_ConnectRegionDel2, out ho_ConnectedRegionsDel2);
            ho_UnionReg.Dispose();
            HOperatorSet.ShapeTrans(ho_ConnectedRegionsDel2, out ho_UnionReg, "inner_rectangle1");

            //膨胀连通区域以便能将字符间断开的区域连起来
            ho_DilationDel2.Dispose();
            // The rectangles grow by 2 pixels in width and 40 in height, so the area above and
            // below each one is included as well.
            HOperatorSet.DilationRectangle1(ho_UnionReg, out ho_DilationDel2, 2, 40);
            ho_UnionRegionDel2.Dispose();
            HOperatorSet.Union1(ho_DilationDel2, out ho_UnionRegionDel2);

            //求两个区域的交集
            {
                HObject ExpTmpOutVar_0;
                // Clipping to the grown rectangles keeps only the part of the band-free area near
                // those open zones. The temporary holds the result so that the old object can be
                // disposed before reuse.
                HOperatorSet.Intersection(ho_RectangleDifference, ho_UnionRegionDel2, out ExpTmpOutVar_0
                    );
                ho_RectangleDifference.Dispose();
                ho_RectangleDifference = ExpTmpOutVar_0;
            }

            //红色调节参数
            ho_Region1.Dispose();
            // Adaptive dark threshold with a 20 by 13 mask. A pixel is kept when it is darker than
            // its local mean by at least the larger of 0.3 times the local deviation and 5 gray
            // levels.
            HOperatorSet.VarThreshold(ho_ImageReduced, out ho_Region1, 20, 13, 0.3
                , 5, "dark");
            ho_ConnectedRegions1.Dispose();
            HOperatorSet.Connection(ho_Region1, out ho_ConnectedRegions1);
            ho_SelectedRegion.Dispose();
            // Drops fragments smaller than 50 pixels, so noise does not enter the character mask.
            HOperatorSet.SelectShape(ho_ConnectedRegions1, out ho_SelectedRegion, "area",
                "and", 50, 99999);
            //求得两个区域的并集
            ho_UnionReg2.Dispose();
            HOperatorSet.Union1(ho_SelectedRegion, out ho_UnionReg2);
            ho_UnionReg3.Dispose();
            HOperatorSet.Union2(ho_UnionReg2, ho_UnionReg2, out ho_UnionReg3);
            //求两个区域的差集
            ho_RepDifference.Dispose();
            // Removes the shrunken dark bands from the adaptive mask, leaving mostly thin outline
            // strokes.
            HOperatorSet.Difference(ho_UnionReg2, ho_RegionsRed, out ho_RepDifference);

            //得到连接的连部
            ho_RepUnion1.Dispose();
            HOperatorSet.Connection(ho_RepDifference, out ho_RepUnion1);
            ho_ConnectUni1.Dispose();
            // A radius 1 opening breaks one-pixel bridges before components are counted again.
            HOperatorSet.OpeningCircle(ho_RepUnion1, out ho_ConnectUni1, 1);
            ho_SelectedUni1.Dispose();
            HOperatorSet.Connection(ho_ConnectUni1, out ho_SelectedUni1);

            //选择形状，按面积式区域选择
            ho_UniUnion.Dispose();
            // Keeps components with area 600 to 7000, compactness 0 to 35 and height 35 to 200. A
            // stroke of area 1200 and height 50 passes, while a 30 pixel high fleck fails on
            // height.
            HOperatorSet.SelectShape(ho_SelectedUni1, out ho_UniUnion, ((new HTuple("area")).TupleConcat(
                "compactness")).TupleConcat("height"), "and", ((new HTuple(600)).TupleConcat(
                0)).TupleConcat(35), ((new HTuple(7000)).TupleConcat(35)).TupleConcat(
                200));

            ho_ClosingUiL.Dispose();
            HOperatorSet.Union1(ho_UniUnion, out ho_ClosingUiL);
            //把相连的连域再次连接
            ho_ConnectClo1.Dispose();
            HOperatorSet.ClosingCircle(ho_ClosingUiL, out ho_ConnectClo1, 3.5);
            ho_OpeningL.Dispose();
            HOperatorSet.Connection(ho_ConnectClo1, out ho_OpeningL);
            ho_ExceptRepReg.Dispose();
            // A 60 by 2 closing bridges horizontal gaps of up to 60 pixels, so neighboring strokes
            // merge into line-shaped zones.
            HOperatorSet.ClosingRectangle1(ho_OpeningL, out ho_ExceptRepReg, 60, 2);

            //获得连接部分的选择区域
            ho_UnionSingAn.Dispose();
            // Takes the band-free area and removes the outline strokes. The result is used twice:
            // it is clipped to the line zones here and split on its own below.
            HOperatorSet.Difference(ho_RectangleDifference, ho_RepDifference, out ho_UnionSingAn
                );

            //获得两个区域的交集
            ho_Difference.Dispose();
            // Keeps only the part that lies inside the merged line zones.
            HOperatorSet.Intersection(ho_ExceptRepReg, ho_UnionSingAn, out ho_Difference
                );

            //获得连通区域
            ho_Intersection.Dispose();
            HOperatorSet.Connection(ho_Difference, out ho_Intersection);
            //选择形状的基本特征：面积
            ho_Difference1.Dispose();
            // Components under 100 pixels are dropped. The rest are merged and closed with radius
            // 2 to smooth their edges.
            HOperatorSet.SelectShape(ho_Intersection, out ho_Difference1, "area", "and",
                100, 99999);
            ho_Intersection1.Dispose();
            HOperatorSet.Union1(ho_Difference1, out ho_Intersection1);
            ho_RegionClosing1.Dispose();
            HOperatorSet.ClosingCircle(ho_Intersection1, out ho_RegionClosing1, 2);

            //再次连接部分区域
            ho_ConnectRepInt.Dispose();
            HOperatorSet.Connection(ho_RegionClosing1, out ho_ConnectRepInt);

            //选择图形的基本形状特征
            ho_SelectedRegion2.Dispose();
            // Keeps pieces with area 100 to 3000 and bulkiness 1.5 to 30. These become the
            // candidate character interiors.
            HOperatorSet.SelectShape(ho_ConnectRepInt, out ho_SelectedRegion2, (new HTuple("area")).TupleConcat(
                "bulkiness"), "and", (new HTuple(100)).TupleConcat(1.5), (new HTuple(3000)).TupleConcat(
                30));

            ho_OpeningL.Dispose();
            HOperatorSet.Connection(ho_UnionSingAn, out ho_OpeningL);
            ho_Dilation1.Dispose();
            // A second, independent pass on the same stroke-free area opens with radius 2 and then
            // with a 3 by 2 rectangle to strip thin bridges.
            HOperatorSet.OpeningCircle(ho_OpeningL, out ho_Dilation1, 2);
            {
                HObject ExpTmpOutVar_0;
                HOperatorSet.OpeningRectangle1(ho_Dilation1, out ExpTmpOutVar_0, 3, 2);
                ho_Dilation1.Dispose();
                ho_Dilation1 = ExpTmpOutVar_0;
            }
            ho_OpeningL.Dispose();
            HOperatorSet.Connection(ho_Dilation1, out ho_OpeningL);
            ho_SelectedRegion1.Dispose();
            // Keeps pieces with area 100 to 3000 and height 20 to 100.
            HOperatorSet.SelectShape(ho_OpeningL, out ho_SelectedRegion1, (new HTuple("area")).TupleConcat(
                "height"), "and", (new HTuple(100)).TupleConcat(20), (new HTuple(3000)).TupleConcat(
                100));

            ho_ClosingUiL.Dispose();
            HOperatorSet.Union1(ho_SelectedRegion1, out ho_ClosingUiL);
            ho_UnionDilationL1.Dispose();
            // A radius 2 closing and then a 2 by 8 closing join the vertically broken parts of
            // each piece before their hulls are built.
            HOperatorSet.ClosingCircle(ho_ClosingUiL, out ho_UnionDilationL1, 2);
            ho_ClosingRectL1.Dispose();
            HOperatorSet.ClosingRectangle1(ho_UnionDilationL1, out ho_ClosingRectL1, 2, 8);
            ho_ConnectedL1.Dispose();
            HOperatorSet.Connection(ho_ClosingRectL1, out ho_ConnectedL1);

            ho_ConvexL1.Dispose();
            // The convex hulls fill concave bays. Subtracting the pieces themselves leaves only
            // those bays and holes.
            HOperatorSet.ShapeTrans(ho_ConnectedL1, out ho_ConvexL1, "convex");
            ho_DifferenceL1.Dispose();
            HOperatorSet.Difference(ho_ConvexL1, ho_SelectedRegion1, out ho_DifferenceL1);
            ho_DifferenceL2.Dispose();
            // Removing the bays from the candidate interiors keeps only the parts that are not
            // enclosed by another piece's outline.
            HOperatorSet.Difference(ho_SelectedRegion2, ho_DifferenceL1, out ho_DifferenceL2
                );

            ho_ComplementL1.Dispose();
            HOperatorSet.Union1(ho_DifferenceL2, out ho_ComplementL1);
            ho_ClosingL1.Dispose();
            // A 2 by 7 closing rejoins vertical breaks, and each connected component becomes one
            // character candidate.
            HOperatorSet.ClosingRectangle1(ho_ComplementL1, out ho_ClosingL1, 2, 7);
            ho_CharRegions.Dispose();
            HOperatorSet.Connection(ho_ClosingL1, out ho_CharRegions);
            //获得区域的中心坐标
            HOperatorSet.AreaCenter(ho_CharRegions, out hv_Area, out hv_Row, out hv_Column);

            //选择最大字符区域
            HOperatorSet.TupleMax(hv_Area, out hv_Area2);

            //根据字符区域选择后面的连接后的区域
            ho_SelectedChars.Dispose();
            // Keeps candidates whose area lies between 30 percent of the largest area and that
            // area plus one, and whose height is 40 to 100. With a largest area of 2000, the area
            // range is 600 to 2001.
            HOperatorSet.SelectShape(ho_CharRegions, out ho_SelectedChars, (new HTuple("area")).TupleConcat(
                "height"), "and", ((hv_Area2 * 0.3)).TupleConcat(
                40), ((hv_Area2 + (new HTuple(1)))).TupleConcat(
                100));

            ho_CharRects.Dispose();
            // The bounding boxes must cover at least 2800 pixels, for example 40 by 70.
            // Intersecting with the candidates maps a passing box back to its actual shape.
            HOperatorSet.ShapeTrans(ho_SelectedChars, out ho_CharRects, "rectangle1");
            ho_SelectedCharRects.Dispose();
            HOperatorSet.SelectShape(ho_CharRects, out ho_SelectedCharRects, "area", "and", 2800,
                99999);
            ho_IntersectChars.Dispose();
            HOperatorSet.Intersection(ho_SelectedCharRects, ho_SelectedChars, out ho_IntersectChars
                );
            ho_UnionChars.Dispose();
            HOperatorSet.Union1(ho_IntersectChars, out ho_UnionChars);

            ho_OpeningChars.Dispose();
            HOperatorSet.OpeningCircle(ho_UnionChars, out ho_OpeningChars, 1);
            ho_DilationChars.Dispose();
            // A radius 1 opening removes thin spurs, and a 3.5 dilation thickens the strokes for
            // painting.
            HOperatorSet.DilationCircle(ho_OpeningChars, out ho_DilationChars, 3.5);
            ho_UnionDilationChars.Dispose();
            HOperatorSet.Union1(ho_DilationChars, out ho_UnionDilationChars);
            //image补集操作
            ho_RectangleDifference1.Dispose();
            // The complement covers everything outside the dilated characters, so the next two
            // paints leave just two gray levels.
            HOperatorSet.Complement(ho_UnionDilationChars, out ho_RectangleDifference1);
            //将第一红色区域填充成黑色
            ho_ImagePaintLett1.Dispose();
            // Writes gray 0 over the character area of the reduced image. This must happen before
            // the complement is painted white.
            HOperatorSet.PaintRegion(ho_UnionDilationChars, ho_ImageReduced, out ho_ImagePaintLett1,
                0, "fill");
            //将第二红色补集区域填充成白色
            ho_ImagePaintLett2.Dispose();
            // After this paint the image is black characters on white, which is also the image the
            // OCR classifier reads.
            HOperatorSet.PaintRegion(ho_RectangleDifference1, ho_ImagePaintLett1, out ho_ImagePaintLett2,
                255, "fill");

            //阈值分割
            ho_BinImageInv.Dispose();
            // Gray values 0 to 50 now match only the painted character mask, within the image's
            // domain.
            HOperatorSet.Threshold(ho_ImagePaintLett2, out ho_BinImageInv, 0, 50);

            //闭操作
            ho_BinImage.Dispose();
            // A 100 by 10 closing merges the characters of one line into a single blob.
            HOperatorSet.ClosingRectangle1(ho_BinImageInv, out ho_BinImage, 100, 10);

            //连接字符获得独立连通区域
            ho_ConnectBinImage.Dispose();
            HOperatorSet.Connection(ho_BinImage, out ho_ConnectBinImage);
            ho_ErosionConnectChars.Dispose();
            // Keeps only the largest blob, which is the dominant text line.
            HOperatorSet.SelectShapeStd(ho_ConnectBinImage, out ho_ErosionConnectChars,
                "max_area", 70);
            //求区域的交集
            ho_SelectedRegion3.Dispose();
            // Intersecting that line blob with the unmerged mask brings back the separate
            // characters, now limited to that line.
            HOperatorSet.Intersection(ho_ErosionConnectChars, ho_BinImageInv, out ho_SelectedRegion3
                );
            //连接独立区域
            ho_ConnectChars3.Dispose();
            HOperatorSet.Connection(ho_SelectedRegion3, out ho_ConnectChars3);
            //选择出形状符合字符的区域
            ho_SelectedChars3.Dispose();
            // Keeps characters with area at least 800, height 60 to 120, compactness 1 to 20 and
            // bulkiness 1.15 to 5.
            HOperatorSet.SelectShape(ho_ConnectChars3, out ho_SelectedChars3, (((new HTuple("area")).TupleConcat(
                "height")).TupleConcat("compactness")).TupleConcat("bulkiness"), "and", (((new HTuple(800)).TupleConcat(60)).TupleConcat(
                1)).TupleConcat(1.15), (((new HTuple(99999)).TupleConcat(
                120)).TupleConcat(20)).TupleConcat(5));

            ho_ShapeTrans.Dispose();
            // Bounding boxes must cover 3500 to 10000 pixels. For example, 50 by 80 gives 4000 and
            // passes, while 120 by 100 gives 12000 and fails.
            HOperatorSet.ShapeTrans(ho_SelectedChars3, out ho_ShapeTrans, "rectangle1");
            ho_SelectedRegions3.Dispose();
            HOperatorSet.SelectShape(ho_ShapeTrans, out ho_SelectedRegions3, "area", "and", 3500,
                10000);
            //求出字符区域
            ho_IntersectChars3.Dispose();
            HOperatorSet.Intersection(ho_SelectedRegions3, ho_SelectedChars3, out ho_IntersectChars3
                );

            /************************* Solve Characters Problem **********************/
            //对区域重新排序
            ho_SortedChars.Dispose();
            // Orders the characters by their top-left points, row first and then column,
            // ascending, so the classifier output follows reading order.
            HOperatorSet.SortRegion(ho_IntersectChars3, out ho_SortedChars, "character", "true",
                "row");

            /************************************染料识别*************************/
            HOperatorSet.ReadOcrClassMlp("Industrial_0-9A-Z_NoRej.omc", out hv_CharacterConfIDSameWid);
            // Each region is classified from the gray values of the black-on-white painted image.
            // The model is read from Industrial_0-9A-Z_NoRej.omc on every call, and the handle is
            // cleared afterward.
            HOperatorSet.DoOcrMultiClassMlp(ho_SortedChars, ho_ImagePaintLett2, hv_CharacterConfIDSameWid,
                out hv_CharacterNames, out hv_Confidence);
            HOperatorSet.ClearOcrClassMlp(hv_CharacterConfIDSameWid);

            //记录计算结果
            hv_result = hv_CharacterNames.Clone();


            // Releases every intermediate object. The character names were cloned into hv_result
            // above, so they do not depend on any object disposed here.
            ho_GrayImage.Dispose();
            ho_MedianImage.Dispose();
            ho_EmphasizeImage.Dispose();
            ho_ImageReduced.Dispose();
            ho_Region.Dispose();
            ho_RegionClosing.Dispose();
            ho_ConnectedRegionsDel1.Dispose();
            ho_Regions.Dispose();
            ho_ConnectedRegions.Dispose();
            ho_RegionsRed.Dispose();
            ho_RepRedUnion.Dispose();
            ho_RectangleDifference.Dispose();
            ho_ConnectRegionDel2.Dispose();
            ho_ConnectedRegionsDel2.Dispose();
            ho_UnionReg.Dispose();
            ho_DilationDel2.Dispose();
            ho_UnionRegionDel2.Dispose();
            ho_Region1.Dispose();
            ho_ConnectedRegions1.Dispose();
            ho_SelectedRegion.Dispose();
            ho_UnionReg2.Dispose();
            ho_UnionReg3.Dispose();
            ho_RepDifference.Dispose();
            ho_RepUnion1.Dispose();
            ho_ConnectUni1.Dispose();
            ho_SelectedUni1.Dispose();
            ho_UniUnion.Dispose();
            ho_ClosingUiL.Dispose();
            ho_ConnectClo1.Dispose();
            ho_OpeningL.Dispose();
            ho_ExceptRepReg.Dispose();
            ho_UnionSingAn.Dispose();
            ho_Difference.Dispose();
            ho_Intersection.Dispose();
            ho_Difference1.Dispose();
            ho_Intersection1.Dispose();
            ho_RegionClosing1.Dispose();
            ho_ConnectRepInt.Dispose();
            ho_SelectedRegion2.Dispose();
            ho_Dilation1.Dispose();
            ho_SelectedRegion1.Dispose();
            ho_UnionDilationL1.Dispose();
            ho_ClosingRectL1.Dispose();
            ho_ConnectedL1.Dispose();
            ho_ConvexL1.Dispose();
            ho_DifferenceL1.Dispose();
            ho_DifferenceL2.Dispose();
            ho_ComplementL1.Dispose();
            ho_ClosingL1.Dispose();
            ho_CharRegions.Dispose();
            ho_SelectedChars.Dispose();
            ho_CharRects.Dispose();
            ho_SelectedCharRects.Dispose();
            ho_IntersectChars.Dispose();
            ho_UnionChars.Dispose();
            ho_OpeningChars.Dispose();
            ho_DilationChars.Dispose();
            ho_UnionDilationChars.Dispose();
            ho_RectangleDifference1.Dispose();
            ho_ImagePaintLett1.Dispose();
            ho_ImagePaintLett2.Dispose();
            ho_BinImageInv.Dispose();
            ho_BinImage.Dispose();
            ho_ConnectBinImage.Dispose();
            ho_ErosionConnectChars.Dispose();
            ho_SelectedRegion3.Dispose();
            ho_ConnectChars3.Dispose();
            ho_SelectedChars3.Dispose();
            ho_ShapeTrans.Dispose();
            ho_SelectedRegions3.Dispose();
            ho_IntersectChars3.Dispose();
            ho_SortedChars.Dispose();

            return;
        }


    }
}
