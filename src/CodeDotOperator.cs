/*
 * Reads dot-matrix printed text inside the operator region with a Halcon MLP OCR font and records
 * the joined string. The constructor and SetParameters fill the private fields and then rebuild
 * the parameter panel through createParaGroup. The panel's control handlers write user edits
 * straight back into those same fields, which Calculate reads. Calculate enhances the dots, closes
 * them into solid strokes, splits and sorts the character regions, and classifies them. When a
 * retry angle is chosen, it repeats with the image turned by that angle until the result equals
 * OcrStd or the attempts run out, and it records the last string tried.
 */
using Calculators;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Operators
{
    public class CodeDotOperator : EmptyOperator, ICalculator
    {
        public override string Type { get { return "文字识别"; } }
        public override string Mode { get { return "点字识别"; } }
        public override string Help { get { return ""; } }
        public override bool ROI { get { return false; } }
        public override bool MODEL { get { return true; } }
        public override bool VALUE { get { return true; } }

        #region 私有参数
        /// <summary>
        /// Approximate character width passed to PartitionDynamic; the panel limits it to 0 to 300.
        /// </summary>
        private int partition;
        /// <summary>
        /// Size of the closing elements that merge dots into strokes; the panel allows 0 to 15 in
        /// steps of 0.1.
        /// </summary>
        private double closing;
        private string codeLib;
        private string background;
        /// <summary>
        /// Retry angle kept as text, one of "0", "90" or "180"; "0" turns off both retries and the
        /// picked text rectangle.
        /// </summary>
        private string reRotate;
        /// <summary>
        /// Text rectangle in image coordinates, used by Calculate only when reRotate is not "0"; it
        /// stays at 0 and 9999 until a rectangle is picked.
        /// </summary>
        private int column1, column2, row1, row2;
        /// <summary>
        /// Degrees, 0 to 360, by which the text image is turned on every pass before thresholding.
        /// </summary>
        private int rotateText;
        /// <summary>
        /// When true, small regions such as punctuation are dropped before OCR.
        /// </summary>
        private bool dotDel;
        #endregion

        /// <summary>
        /// 获取参数集合
        /// </summary>
        /// <returns></returns>
        public override List<object> GetParameters()
        {
            // SetParameters reads entries back at these same indexes, with row2 at index 2 before
            // codeLib, so reordering one method without the other shifts every value.
            List<object> objs = new List<object>();
            objs.Add(partition);
            objs.Add(closing);
            objs.Add(row2);
            objs.Add(codeLib);
            objs.Add(background);
            objs.Add(reRotate);
            objs.Add(column1);
            objs.Add(column2);
            objs.Add(row1);
            objs.Add(rotateText);
            objs.Add(dotDel);
            return objs;
        }
        /// <summary>
        /// 设置参数集合
        /// </summary>
        /// <param name="para"></param>
        public override void SetParameters(List<object> para)
        {
            try
            {
                // A list of 10 or fewer entries leaves the current fields as they are, but the
                // panel is still rebuilt.
                if (para.Count > 10)
                {
                    partition = Convert.ToInt32(para[0]);
                    closing = Convert.ToDouble(para[1]);
                    row2 = Convert.ToInt32(para[2]);
                    codeLib = Convert.ToString(para[3]);
                    background = Convert.ToString(para[4]);
                    reRotate = Convert.ToString(para[5]);
                    column1 = Convert.ToInt32(para[6]);
                    column2 = Convert.ToInt32(para[7]);
                    row1 = Convert.ToInt32(para[8]);
                    rotateText = Convert.ToInt32(para[9]);
                    dotDel = Convert.ToBoolean(para[10]);
                }
                // Rebuilding makes the panel controls show the values just loaded.
                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }

        }

        public CodeDotOperator()
        {
            partition = 40;
            closing = 4;
            codeLib = "DotPrint";
            background = "白色";
            reRotate = "0";
            row1 = 0;
            column1 = 0;
            row2 = 9999;
            column2 = 9999;
            rotateText = 0;
            dotDel = false;
            // The panel is built last so every control starts from the defaults set above.
            createParaGroup();
        }
        private void createParaGroup()
        {
            // Rebuilds start from an empty group, because SetParameters and the retry-angle
            // handler call this method again.
            paras.clear();
            paras.addParameter("字库", codeLib, BasedOcrLib.GetDotLib(), new EventHandler((sender, e) =>
            {
                ComboBox conbox = (ComboBox)sender;
                codeLib = (string)conbox.SelectedItem;
            }));
            paras.addParameter("背景颜色", background, new string[] { "黑色", "白色" }, new EventHandler((sender, e) =>
            {
                ComboBox conbox = (ComboBox)sender;
                background = (string)conbox.SelectedItem;
            }));
            paras.addParameter("文字旋转", rotateText, 0, 360, 1, new EventHandler((sender, e) =>
            {
                TrackBar tb1 = (TrackBar)sender;
                rotateText = tb1.Value;

            }));
            paras.addParameter("文字筛选", partition, 0, 300, 1, new EventHandler((sender, e) =>
            {
                TrackBar tb1 = (TrackBar)sender;
                partition = tb1.Value;

            }));
            paras.addParameter("点密度", closing, 0, 15, 0.1, new EventHandler((sender, e) =>
            {
                NumericUpDown tb1 = (NumericUpDown)sender;
                closing = Convert.ToDouble(tb1.Value);

            }));
            paras.addParameter("标点不识别", dotDel, new EventHandler((sender, e) =>
            {
                CheckBox tb1 = (CheckBox)sender;
                dotDel = tb1.Checked;

            }));
            paras.addParameter("再识别旋转", reRotate, new string[] { "0", "90", "180" }, new EventHandler((sender, e) =>
            {
                ComboBox conbox = (ComboBox)sender;
                reRotate = (string)conbox.SelectedItem;
                // The retry angle decides whether the rectangle picker below exists, so the group
                // is rebuilt and refreshed whenever the angle changes.
                createParaGroup();
                paras.Refresh();
            }));
            // Calculate uses the picked rectangle only when retries are on, so the picker is
            // offered only then.
            if (reRotate != "0")
            {
                paras.addParameter("选择文字区域", new EventHandler((sender, e) =>
                {
                    try
                    {
                        HTuple r1, r2, c1, c2;
                        HObject region = LoadROI(selectReg,GlobalVars), img = LoadPic(selectImage, ImagePath);
                        if(region == null)
                        {
                            // Without a stored ROI the full image is used.
                            HTuple w, h;
                            HOperatorSet.GetImageSize(img,out w,out h);
                            HOperatorSet.GenRectangle1(out region, 0, 0, h, w);
                        }
                        // ReduceDomain keeps full-image coordinates, so the rectangle taken from
                        // the drawing lines up with the GenRectangle1 call in Calculate.
                        HOperatorSet.ReduceDomain(img, region, out img);
                        FrmDrawRegion fdr = new FrmDrawRegion(img, BaseRegion.RegionType.RECTANGLE);
                        fdr.ShowDialog();
                        HObject select = fdr.ROI;
                        fdr.Dispose();
                        // Only the bounding box of the drawn shape is kept, as row1, column1, row2
                        // and column2.
                        HOperatorSet.SmallestRectangle1(select, out r1, out c1, out r2, out c2);
                        row1 = (int)r1;
                        row2 = (int)r2;
                        column1 = (int)c1;
                        column2 = (int)c2;

                    }
                    catch (Exception ex)
                    {
                        // Failures inside the UI handler are stored in error instead of being
                        // thrown.
                        error = ex.Message;
                    }
                }));
            }

        }

        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject reducedImg, rectSrcRegions, textArea, tmpRegion, rectRegions, grayImg, textImg, selectRegions, textRegions;
            HTuple
                font = null, row, column,
                resultOcr1 = null, confidence1 = null,
                area;
            bool rotated = false;
            string resultStr = "", filterType = "dark";
            try
            {
                // The stopwatch is restarted only for runs without a display window, and the
                // finally block stops it either way.
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }
                int rotateCount;
                HObject roi, imgSelect;

                LoadAll(out imgSelect, out roi);

                HOperatorSet.CopyObj(roi, out rectSrcRegions, 1, 1);
                HOperatorSet.ReduceDomain(imgSelect, rectSrcRegions, out reducedImg);
                HalconUtils.ImageToGray(reducedImg, out grayImg);
                // On a black background the printed dots are bright, so DotsImage looks for light
                // dots; 5 is the dot diameter it is given.
                if (background == "黑色")
                {
                    filterType = "light";
                }
                HOperatorSet.DotsImage(grayImg, out grayImg, 5, filterType, 2);
                // Number of attempts is 360 divided by the angle: "90" gives 4 passes, "180" gives
                // 2, and "0" gives a single pass.
                if (reRotate == "0")
                {
                    rotateCount = 1;
                }
                else
                {
                    rotateCount = 360 / Convert.ToInt32(reRotate);
                }
                // The loop stops early when the result equals OcrStd; otherwise each failed pass
                // lowers the count by one.
                while (rotateCount != 0)
                {
                    if (reRotate != "0")
                    {
                        // The first pass uses the unturned image; each later pass turns the
                        // already turned image again, so with "90" the fourth pass sees it at 270
                        // degrees.
                        if (rotated)
                        {
                            int rotateNum = Convert.ToInt32(reRotate);
                            HalconUtils.ImageRotate(grayImg, rectSrcRegions, out reducedImg, rotateNum);
                            grayImg = reducedImg;
                        }
                        // Retries read the rectangle picked in the panel instead of the operator
                        // region.
                        HOperatorSet.GenRectangle1(out textArea, row1, column1, row2, column2);
                    }
                    else
                    {
                        textArea = roi;
                    }
                    HalconUtils.ImageRotate(grayImg, textArea, out textImg, rotateText);
                    HalconUtils.TraceDebug(window, textImg, time, true);

                    // The fixed range 60 to 255 keeps the bright response that the dot filter
                    // gives for the dots.
                    HOperatorSet.Threshold(textImg, out textRegions, 60, 255);

                    // Opening with radius 1 removes single-pixel specks before the dots are
                    // merged.
                    HOperatorSet.OpeningCircle(textRegions, out tmpRegion, 1);
                    HOperatorSet.ClosingRectangle1(tmpRegion, out textArea, closing, closing); //闭运算，形状包含文字的最小闭合多边形
                                                                                                //闭合文字的孔洞，
                    HOperatorSet.GenRectangle2(out tmpRegion, closing, closing, new HTuple(45).TupleRad(), closing / 2, 0);
                    // Each closing here uses the thin diagonal made just above it, with
                    // half-length closing/2 and zero width, so a line about closing pixels long, 4
                    // at the default. One is at 45 degrees and the next at 135, so dots that touch
                    // only diagonally also join into one stroke.
                    HOperatorSet.Closing(textArea, tmpRegion, out textArea);
                    HOperatorSet.GenRectangle2(out tmpRegion, closing, closing, new HTuple(135).TupleRad(), closing / 2, 0);
                    HOperatorSet.Closing(textArea, tmpRegion, out textArea);

                    HalconUtils.TraceDebug(window, textArea, time, false, "fill");

                    HOperatorSet.Connection(textArea, out rectRegions);

                    // Wide connected blocks are split into separate characters at about the width
                    // set by partition; 20 is the search range for the cut.
                    HOperatorSet.PartitionDynamic(rectRegions, out rectRegions, partition, 20);

                    // The area filter keeps regions of at least 30% of the largest; with a largest
                    // character of 400 pixels, anything under 120, such as a full stop, is
                    // dropped.
                    if (dotDel)
                    {
                        HOperatorSet.AreaCenter(rectRegions, out area, out row, out column);
                        HOperatorSet.SelectShape(rectRegions, out rectRegions, "area", "and", area.TupleMax() * 0.3, area.TupleMax() + 1);
                    }
                    // Trims the merged blobs back to the thresholded dots, so the classifier sees
                    // the dot pattern rather than the filled shapes.
                    HOperatorSet.Intersection(rectRegions, textRegions, out rectRegions);

                    // Sorts in reading order, row by row, so the joined string follows the text.
                    HOperatorSet.SortRegion(rectRegions, out selectRegions, "character", "true", "row");

                    if (window != null)
                    {
                        // The bounding boxes are only for display and are not passed to the OCR.
                        HOperatorSet.ShapeTrans(selectRegions, out rectRegions, "rectangle1");
                        HalconUtils.TraceDebug(window, grayImg, 0, true, "default");
                        HalconUtils.TraceDebug(window, selectRegions, 0, false, "fill");
                        HalconUtils.TraceDebug(window, rectRegions, time, false, "margin");
                    }

                    // The font file is found by name under the ocr folder relative to the working
                    // directory, and it is freed after each pass, so every pass reads it again.
                    HOperatorSet.ReadOcrClassMlp(".\\ocr\\" + codeLib + ".omc", out font);
                    HOperatorSet.DoOcrMultiClassMlp(selectRegions, textImg, font, out resultOcr1, out confidence1);
                    HOperatorSet.ClearOcrClassMlp(font);
                    HalconUtils.TraceDebug(window, imgSelect, 0, true, "default");
                    HalconUtils.TraceDebug(window, selectRegions, time, false, "fill");

                    resultStr = "";
                    foreach (string word in resultOcr1.ToSArr())
                    {
                        resultStr += word;
                    }
                    HalconUtils.TraceDebug(window, resultStr, 10, 10, 0, false);

                    // A mismatch with OcrStd uses up one attempt and makes the next pass turn the
                    // image.
                    if (resultStr != OcrStd)
                    {
                        rotated = true;
                        rotateCount--;
                    }
                    else
                    {
                        break;
                    }
                }
                // The last string tried is recorded even when no pass matched.
                RecordResult(resultStr, roi);

            }
            catch (Exception es)
            {
                error = es.Message;
                RecordResult(es);
            }
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }
    }
}
