/*
 * Measures three angles on a part in a fixed window of the loaded image. Calculate crops the image
 * and thresholds it, either by an absolute gray range or against a median-smoothed copy. It then
 * splits the result into parts, takes the two leftmost as a spot and the part, and fits lines to
 * the part's skeleton. It reports the pairwise angles between the first three fitted lines. The
 * settings live in private fields that GetParameters and SetParameters expose as an ordered list;
 * createParaGroup binds them to panel controls, and each control's handler writes straight back
 * into its field.
 */
using Calculators;


using System;
using System.Collections.Generic;
using System.Windows.Forms;


namespace Operators
{
    public class OpCheckDegree : EmptyOperator, ICalculator, ICloneable
    {
        /// <summary>
        /// In absolute gray mode grayStart and grayEnd are the gray bounds; in relative mode
        /// grayStart is the median radius, held to 1..10, and grayEnd the required gray difference.
        /// </summary>
        private int grayStart;
        private int grayEnd;
        /// <summary>
        /// Radius of the circular opening; the panel offers 1.0 to 20.0 in steps of 0.1.
        /// </summary>
        private double opening;
        private bool isCluster;
        private int minArea;
        /// <summary>
        /// Holds "dark" or "light"; Calculate passes it to DynThreshold only in relative mode.
        /// </summary>
        private string errorDegree;
        private string grayType;
        private bool isMax;

        public override string Type
        {
            get
            {
                return "缺陷检测";
            }
        }
        public override string Mode
        {
            get
            {
                return "度数或弧度测量";
            }
        }
        public override string Help
        {
            get
            {
                return "";
            }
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


        /// <summary>
        /// The list order is the contract with SetParameters: index 0 is grayStart through index 7
        /// isMax.
        /// </summary>
        public override List<object> GetParameters()
        {
            var retvalue = new List<object>();
            retvalue.Add(grayStart);
            retvalue.Add(grayEnd);
            retvalue.Add(opening);
            retvalue.Add(isCluster);
            retvalue.Add(minArea);
            retvalue.Add(errorDegree);
            retvalue.Add(grayType);
            retvalue.Add(isMax);
            return retvalue;
        }
        public override void SetParameters(List<object> para)
        {
            try
            {
                // A list with eight or more entries is read by position; a shorter list leaves
                // every field as it was, and the panel is still rebuilt. A failed Convert is
                // rethrown to the caller.
                if (para.Count > 7)
                {
                    grayStart = Convert.ToInt32(para[0]);
                    grayEnd = Convert.ToInt32(para[1]);
                    opening = Convert.ToDouble(para[2]);
                    isCluster = Convert.ToBoolean(para[3]);
                    minArea = Convert.ToInt32(para[4]);
                    errorDegree = Convert.ToString(para[5]);
                    grayType = Convert.ToString(para[6]);
                    isMax = Convert.ToBoolean(para[7]);
                }
                createParaGroup();
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// With these defaults the operator starts in absolute mode with gray bounds 0..112,
        /// opening radius 1, and parts of at least 20 pixels.
        /// </summary>
        public OpCheckDegree()
        {
            grayStart = 0;
            grayEnd = 112;
            opening = 1;
            isCluster = false;
            minArea = 20;
            errorDegree = "dark";
            grayType = "绝对灰度";
            isMax = false;
            createParaGroup();
        }

        /// <summary>
        /// Clears and rebuilds the panel from the current field values, so it must run again
        /// whenever a field changes outside the controls, as SetParameters does.
        /// </summary>
        private void createParaGroup()
        {
            paras.clear();
            paras.addParameter("黑/白点", errorDegree, new string[] { "dark", "light" },
                (object sender, EventArgs e) => { var cb = (ComboBox)sender; errorDegree = (string)cb.SelectedItem; });
            // Changing the gray mode rebuilds the panel and refreshes it, so the two gray sliders
            // switch between the absolute and relative ranges.
            paras.addParameter("灰度模式", grayType, new string[] { "绝对灰度", "相对灰度" },
                (object sender, EventArgs e) => { var cb = (ComboBox)sender; grayType = (string)cb.SelectedItem; createParaGroup(); paras.Refresh(); });
            if (grayType == "绝对灰度")
            {
                paras.addParameter("灰度起始", grayStart, 0, 255, 1,
                    (object sender, EventArgs e) => { var tb = (TrackBar)sender; grayStart = tb.Value; });
                paras.addParameter("灰度结束", grayEnd, 0, 255, 1,
                    (object sender, EventArgs e) => { var tb = (TrackBar)sender; grayEnd = tb.Value; });
            }
            else
            {
                // The relative slider only spans 1..10, so the stored value is clamped to fit it,
                // and the clamped value stays in the field. For example, the default 0 becomes 1,
                // and it remains 1 after switching back to absolute mode.
                if (grayStart > 10)
                {
                    grayStart = 10;
                }
                else if (grayStart < 1)
                {
                    grayStart = 1;
                }
                paras.addParameter("平滑系数", grayStart, 1, 10, 1,
                    (object sender, EventArgs e) => { var tb = (TrackBar)sender; grayStart = tb.Value; });
                paras.addParameter("灰度差异", grayEnd, 1, 255, 1,
                    (object sender, EventArgs e) => { var tb = (TrackBar)sender; grayEnd = tb.Value; });
            }

            paras.addParameter("去噪", opening, 1.0, 20.0, 0.1,
                (object sender, EventArgs e) => { var tb = (NumericUpDown)sender; opening = Convert.ToDouble(tb.Value);  });
            paras.addParameter("坏点最小面积", minArea, 0, 999, 1,
                (object sender, EventArgs e) => { var tb = (TrackBar)sender; minArea = tb.Value; });
            paras.addParameter("取最大点", isMax,
                (object sender, EventArgs e) => { var cb = (CheckBox)sender; isMax = cb.Checked; });
            paras.addParameter("相邻聚类", isCluster,
                (object sender, EventArgs e) => { var cb = (CheckBox)sender; isCluster = cb.Checked; });

        }

        //算法处理
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            // The stopwatch is restarted only when no window is passed, but it is stopped in every
            // case in finally.
            if (window == null)
                CalcTimeSW.Restart();

            HObject srcImg, modelImg, mCalcImage, mCropImage, threshReg, sortedReg, selectedReg, spotReg, pReg, lReg;
            HObject skeletonContours, segmentContours, lineContours;
            HTuple rowBegin = null, colBegin = null, rowEnd = null, colEnd = null;
            HTuple w = null, h = null, WindowHandle_2 = null;
            // Every object starts out empty so that the Dispose calls in finally are valid even
            // when an exception occurs before the object is produced.
            HOperatorSet.GenEmptyObj(out mCalcImage);
            HOperatorSet.GenEmptyObj(out mCropImage);
            HOperatorSet.GenEmptyObj(out threshReg);
            HOperatorSet.GenEmptyObj(out sortedReg);
            HOperatorSet.GenEmptyObj(out selectedReg);
            HOperatorSet.GenEmptyObj(out spotReg);
            HOperatorSet.GenEmptyObj(out pReg);
            HOperatorSet.GenEmptyObj(out lReg);
            HOperatorSet.GenEmptyObj(out skeletonContours);
            HOperatorSet.GenEmptyObj(out segmentContours);
            HOperatorSet.GenEmptyObj(out lineContours);
            try
            {
                // 加载原图和模板
                LoadAll(out srcImg, out modelImg);
                // Closes the window that an earlier run pushed before opening a new one, so this
                // stack holds at most one such window.
                if (HDevWindowStack.IsOpen())
                    HOperatorSet.CloseWindow(HDevWindowStack.Pop());

                mCalcImage.Dispose();
                HOperatorSet.CopyObj(srcImg, out mCalcImage, 1, -1);
                mCropImage.Dispose();
            	// Rows 75..400 and columns 0..400 are cut out, giving an image 401 pixels wide and
            	// 326 high; all later coordinates are relative to this crop.
            	HOperatorSet.CropRectangle1(mCalcImage, out mCropImage, 75, 0, 400, 400);
            	HOperatorSet.GetImageSize(mCropImage, out w, out h);
            	HOperatorSet.SetWindowAttr("background_color","black");
            	HOperatorSet.OpenWindow(0,0,w,h,0,"","",out WindowHandle_2);
            	HDevWindowStack.Push(WindowHandle_2);
            	if (HDevWindowStack.IsOpen())
            		HOperatorSet.DispObj(mCropImage, HDevWindowStack.GetActive());
                threshReg.Dispose();
            	// The panel's gray settings pick the spot and the part outline: absolute mode keeps gray
            	// grayStart..grayEnd (by default 0..112, the dark pixels); relative mode keeps pixels that
            	// differ from their radius-grayStart median by grayEnd in the direction errorDegree names.
            	if (grayType == "相对灰度")
            	{
            		HOperatorSet.MedianImage(mCropImage, out HObject background, "circle", grayStart, "mirrored");
            		HOperatorSet.MedianImage(mCropImage, out HObject smoothed, "circle", 1, "mirrored");
            		HOperatorSet.DynThreshold(smoothed, background, out threshReg, grayEnd, errorDegree);
            	}
            	else
            		HOperatorSet.Threshold(mCropImage, out threshReg, grayStart, grayEnd);
            	// The noise setting opens the result with a circle of that radius, and parts below the
            	// minimum area are dropped.
            	HOperatorSet.OpeningCircle(threshReg, out HObject opened, opening);
                selectedReg.Dispose();
            	HOperatorSet.Connection(opened, out HObject parts);
            	// Parts are kept from minArea up to 99999999 pixels; with the default of 20, a
            	// part of 19 pixels is dropped.
            	HOperatorSet.SelectShape(parts, out selectedReg, "area", "and", minArea, 99999999);
                sortedReg.Dispose();
            	// Sorting by the upper-left point, column first, makes index 1 the leftmost part
            	// (the spot) and index 2 the next one (the part being measured).
            	HOperatorSet.SortRegion(selectedReg, out sortedReg, "upper_left", "true", "column");
                spotReg.Dispose();
            	HOperatorSet.SelectObj(sortedReg, out spotReg, 1);
                pReg.Dispose();
            	// Fewer than two remaining parts makes this selection fail, and the catch records
            	// the error.
            	HOperatorSet.SelectObj(sortedReg, out pReg, 2);
                lReg.Dispose();
            	HOperatorSet.Skeleton(pReg, out lReg);
                skeletonContours.Dispose();
            	// The part's skeleton becomes contours, which are split into line and circle
            	// pieces. Only pieces with a length from 100 to 999 are kept for fitting.
            	HOperatorSet.GenContoursSkeletonXld(lReg, out skeletonContours, 1, "filter");
                segmentContours.Dispose();
            	HOperatorSet.SegmentContoursXld(skeletonContours, out segmentContours, "lines_circles", 5, 4, 2);
                lineContours.Dispose();
            	HOperatorSet.SelectContoursXld(segmentContours, out lineContours, "contour_length", 100, 999, -0.5, 0.5);
            	// Fits one line per kept contour, using the Tukey weighting. The begin and end
            	// tuples hold one entry per line, in contour order.
            	HOperatorSet.FitLineContourXld(lineContours, "tukey", -1, 10, 5, 2, out rowBegin, out colBegin, out rowEnd, out colEnd, out HTuple nr, out HTuple nc, out HTuple lineDist);
            	HOperatorSet.AngleLl(rowBegin.TupleSelect(0), colBegin.TupleSelect(0), rowEnd.TupleSelect(0), colEnd.TupleSelect(0), rowBegin.TupleSelect(1), colBegin.TupleSelect(1), rowEnd.TupleSelect(1), colEnd.TupleSelect(1), out HTuple angleAll0_1);
            	HOperatorSet.AngleLl(rowBegin.TupleSelect(0), colBegin.TupleSelect(0), rowEnd.TupleSelect(0), colEnd.TupleSelect(0), rowBegin.TupleSelect(2), colBegin.TupleSelect(2), rowEnd.TupleSelect(2), colEnd.TupleSelect(2), out HTuple angleAll0_2);
            	HOperatorSet.AngleLl(rowBegin.TupleSelect(1), colBegin.TupleSelect(1), rowEnd.TupleSelect(1), colEnd.TupleSelect(1), rowBegin.TupleSelect(2), colBegin.TupleSelect(2), rowEnd.TupleSelect(2), colEnd.TupleSelect(2), out HTuple angleAll1_2);
            	// AngleLl returns radians; converting to degrees and taking the absolute value
            	// maps, for example, -0.5236 to 30.
            	angleAll0_1 = angleAll0_1.TupleDeg().TupleAbs();
            	angleAll0_2 = angleAll0_2.TupleDeg().TupleAbs();
            	angleAll1_2 = angleAll1_2.TupleDeg().TupleAbs();
            	HOperatorSet.AreaCenter(spotReg, out HTuple Area, out HTuple Row, out HTuple Column);
            	HTuple dis = new HTuple();
            	for (int lineIndex = 0; lineIndex <= 2; lineIndex++)
            	{
            		HOperatorSet.DistancePl(Row, Column, rowBegin.TupleSelect(lineIndex), colBegin.TupleSelect(lineIndex), rowEnd.TupleSelect(lineIndex), colEnd.TupleSelect(lineIndex), out HTuple distance);
            		dis = dis.TupleConcat(distance);
            	}
            	// The three angles in degrees are the result; the part is shown where it lies in the
            	// loaded image (the crop starts at row 75).
            	HOperatorSet.MoveRegion(pReg, out HObject partReg, 75, 0);
            	// The value is the three angles with two decimals, joined by commas, for example
            	// "30.00,60.00,90.00". The outcome is always recorded as passed.
            	RecordResult(true, angleAll0_1.D.ToString("F2") + "," + angleAll0_2.D.ToString("F2") + "," + angleAll1_2.D.ToString("F2"), partReg);
            }
            catch (Exception e)
            {
                // The message is kept in error, and the exception itself is recorded as the
                // result.
                error = e.Message;
                RecordResult(e);
            }
            //结算总时间
            finally
            {
                CalcTimeSW.Stop();
                // The intermediate objects are released on success and on failure alike.
                mCalcImage.Dispose();
                mCropImage.Dispose();
                threshReg.Dispose();
                selectedReg.Dispose();
                sortedReg.Dispose();
                spotReg.Dispose();
                pReg.Dispose();
                lReg.Dispose();
                skeletonContours.Dispose();
                segmentContours.Dispose();
                lineContours.Dispose();
                GC.Collect();
            }
        }

    }
}
