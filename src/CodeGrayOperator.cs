/*
 * Reads a grayscale image region, turns dark glyphs into separate character regions and recognises
 * them with a HALCON MLP OCR classifier loaded from the `ocr` folder. The fields hold the tuning
 * values; the constructor seeds them, and SetParameters restores them in the order GetParameters
 * saves them. Both then rebuild the parameter panel, whose callbacks write the fields directly.
 * When the recognised text differs from OcrStd, Calculate can retry on the image rotated in fixed
 * steps inside a user-drawn rectangle.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Calculators;

namespace Operators
{
    public class CodeGrayOperator : EmptyOperator, ICalculator, ICloneable
    {
        public override string Type
        {
            get { return "文字识别"; }
        }
        public override string Mode
        {
            get { return "灰度识别"; }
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

        public override List<object> GetParameters()
        {
            #region 保存参数
            // Eleven values in a fixed order that SetParameters reads back by index, so adding,
            // removing or reordering an entry here must be mirrored there.
            List<object> list = new List<object>();
            list.Add(gray);
            list.Add(partition);
            list.Add(row2);

            list.Add(codeLib);
            list.Add(background);
            list.Add(reRotate);

            list.Add(column1);
            list.Add(column2);
            list.Add(row1);

            list.Add(rotateText);
            list.Add(dotDel);
            #endregion
            return list;
        }

        public override void SetParameters(List<object> para)
        {
            try
            {
                #region 加载参数
                // A list with fewer than eleven entries leaves every field at its current value,
                // but the panel is still rebuilt below.
                if (para.Count > 10)
                {
                    gray = Convert.ToInt32(para[0]);
                    partition = Convert.ToInt32(para[1]);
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
                #endregion

                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        int gray;
        int partition;

        string codeLib;
        string background;
        string reRotate;

        /// <summary>
        /// Bounds of the rectangle searched when reRotate is not "0"; 9999 for row2 and column2 is
        /// the default until a region is drawn.
        /// </summary>
        int column1, column2, row1, row2;

        int rotateText;

        bool dotDel;

        public CodeGrayOperator()
        {
            gray = 100;
            partition = 40;

            codeLib = "Document_0-9A-Z";
            background = "白色";
            reRotate = "0";

            row1 = 0;
            column1 = 0;
            row2 = 9999;
            column2 = 9999;

            rotateText = 0;

            dotDel = false;

            createParaGroup();
        }

        void createParaGroup()
        {
            // Clears the panel before adding controls, so repeated calls rebuild it rather than
            // stacking duplicate controls.
            paras.clear();

            paras.addParameter("字库", codeLib, BasedOcrLib.GetLib(), delegate(object sender, EventArgs e)
            {
                ComboBox b = (ComboBox)sender;
                codeLib = (string)b.SelectedItem;
            });

            paras.addParameter("背景颜色", background, new string[] { "黑色", "白色" }, delegate(object sender, EventArgs e)
            {
                ComboBox b = (ComboBox)sender;
                background = (string)b.SelectedItem;
            });

            paras.addParameter("文字旋转", rotateText, 0, 360, 1, delegate(object sender, EventArgs e)
            {
                TrackBar b = (TrackBar)sender;
                rotateText = b.Value;
            });

            paras.addParameter("文字筛选", gray, 0, 255, 1, delegate(object sender, EventArgs e)
            {
                TrackBar b = (TrackBar)sender;
                gray = b.Value;
            });

            paras.addParameter("文字大小", partition, 0, 150, 1, delegate(object sender, EventArgs e)
            {
                TrackBar b = (TrackBar)sender;
                partition = b.Value;
            });

            paras.addParameter("标点不识别", dotDel, delegate(object sender, EventArgs e)
            {
                CheckBox b = (CheckBox)sender;
                dotDel = b.Checked;
            });

            // Changing this choice rebuilds the panel, because whether the region-selection button
            // exists depends on reRotate.
            paras.addParameter("再识别旋转", reRotate, new string[] { "0", "90", "180" }, delegate(object sender, EventArgs e)
            {
                ComboBox b = (ComboBox)sender;
                reRotate = (string)b.SelectedItem;
                createParaGroup();
                paras.Refresh();
            });

            // The drawn rectangle is used only by the rotation retry path, so the button is
            // offered only when a retry angle is set.
            if (reRotate != "0")
            {
                paras.addParameter("选择文字区域", delegate(object sender, EventArgs e)
                {
                    try
                    {
                        HTuple row11, column11, row22, column22;
                        HObject drawn;
                        HObject roi = LoadROI(selectReg, GlobalVars);
                        HObject hoImage = LoadPic(selectImage, ImagePath);

                        // With no stored ROI, the whole image becomes the drawable area.
                        if (roi == null)
                        {
                            HTuple width, height;
                            HOperatorSet.GetImageSize(hoImage, out width, out height);
                            HOperatorSet.GenRectangle1(out roi, 0, 0, height, width);
                        }

                        HOperatorSet.ReduceDomain(hoImage, roi, out hoImage);
                        FrmDrawRegion frm = new FrmDrawRegion(hoImage, BaseRegion.RegionType.RECTANGLE);
                        frm.ShowDialog();
                        drawn = frm.ROI;
                        frm.Dispose();

                        // Only the axis-aligned bounding box of the drawn shape is kept, so any
                        // shape is reduced to four corner values.
                        HOperatorSet.SmallestRectangle1(drawn, out row11, out column11, out row22, out column22);
                        row1 = (int)row11;
                        row2 = (int)row22;
                        column1 = (int)column11;
                        column2 = (int)column22;
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                });
            }
        }

        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject image;
            HObject regionArea, baseRegion, smallArea, connectedRegion, openRegion, mask, grayImage;
            HTuple model;
            bool reCheck = false;

            HTuple[] Hv_OCRResult = new HTuple[10], Hv_Confidence = new HTuple[10];
            string res = "";

            try
            {
                // The stopwatch is restarted only for calls without a display window but is
                // stopped in every case in the finally block.
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }

                HObject image0;
                LoadAll(out image, out image0);

                HOperatorSet.CopyObj(image0, out baseRegion, 1, 1);

                HOperatorSet.ReduceDomain(image, baseRegion, out mask);

                HalconUtils.ImageToGray(mask, out grayImage);
                HalconUtils.TraceDebug(window, grayImage, time, true, "default");

                if (background == "黑色")
                {
                    HOperatorSet.InvertImage(grayImage, out grayImage);
                }

                int num;
                if (reRotate == "0")
                {
                    num = 1;
                }
                else
                {
                    // Gives the number of attempts for a full turn: "90" yields 360 / 90 = 4
                    // passes and "180" yields 2.
                    num = 360 / Convert.ToInt32(reRotate);
                }

                // Post-decrement runs the body exactly num times; the first pass has reCheck
                // false, so with "90" the passes see the image turned 0, 90, 180 and 270 degrees.
                while (num-- != 0)
                {
                    if (reRotate != "0")
                    {
                        if (reCheck)
                        {
                            Int32 _angle = Convert.ToInt32(reRotate);
                            HalconUtils.ImageRotate(grayImage, baseRegion, out mask, _angle);
                            // The rotated result replaces grayImage, which is why the cumulative
                            // angle grows by reRotate on each retry.
                            grayImage = mask;
                        }
                        // The fixed rectangle is rebuilt each pass because regionArea is
                        // overwritten by the partition step below.
                        HOperatorSet.GenRectangle1(out regionArea, row1, column1, row2, column2);
                    }
                    else
                    {
                        regionArea = image0;
                    }
                    HalconUtils.ImageRotate(grayImage, regionArea, out smallArea, rotateText);
                    HalconUtils.TraceDebug(window, smallArea, time / 2, true, "default");

                    // Selects pixels from 0 to gray, so glyphs must be dark; this is why a
                    // background of "黑色" is inverted first.
                    HOperatorSet.Threshold(smallArea, out mask, 0, gray);
                    HalconUtils.TraceDebug(window, mask, time, false, "fill");

                    HOperatorSet.Connection(mask, out connectedRegion);
                    // A radius-1 opening removes isolated specks and one-pixel bridges so touching
                    // glyphs split apart in the connection step.
                    HOperatorSet.OpeningCircle(connectedRegion, out openRegion, 1);
                    // Cuts regions wider than partition into pieces of about that width, letting
                    // the split point move by up to 20 percent to find a narrow spot.
                    HOperatorSet.PartitionDynamic(openRegion, out regionArea, partition, 20);

                    if (dotDel)
                    {
                        HTuple area, row, column;
                        HOperatorSet.AreaCenter(regionArea, out area, out row, out column);
                        // Keeps regions of at least 30 percent of the largest area; with a largest
                        // glyph of 500 pixels, anything under 150 pixels, such as a 40-pixel dot,
                        // is dropped, and the upper bound of max + 1 keeps the largest.
                        HOperatorSet.SelectShape(regionArea, out regionArea, "area", "and", area.TupleMax() * 0.3, area.TupleMax() + 1);
                    }

                    // Orders regions left to right by their first point, so the concatenated
                    // characters read in image order.
                    HOperatorSet.SortRegion(regionArea, out connectedRegion, "first_point", "true", "column");

                    if (window != null)
                    {
                        // The bounding rectangles are built only to draw outlines in the window;
                        // recognition uses connectedRegion.
                        HOperatorSet.ShapeTrans(connectedRegion, out regionArea, "rectangle1");
                        HalconUtils.TraceDebug(window, smallArea, 0, true, "default");
                        HalconUtils.TraceDebug(window, connectedRegion, 0, false, "fill");
                        HalconUtils.TraceDebug(window, regionArea, time, false, "margin");
                    }

                    // The classifier file is named after codeLib and is read and freed on every
                    // pass.
                    HOperatorSet.ReadOcrClassMlp(@".\ocr\" + codeLib + ".omc", out model);
                    HOperatorSet.DoOcrMultiClassMlp(connectedRegion, smallArea, model, out Hv_OCRResult[0], out Hv_Confidence[0]);
                    HOperatorSet.ClearOcrClassMlp(model);
                    
                    // Reset per pass so only the last attempt's characters are kept.
                    res = "";
                    foreach (string stm in Hv_OCRResult[0].ToSArr())
                    {
                        res += stm;
                    }

                    HalconUtils.TraceDebug(window, image, 0, true, "default");
                    HalconUtils.TraceDebug(window, res, 10, 10, 0, false);
                    HalconUtils.TraceDebug(window, connectedRegion, time, false, "fill");

                    // A match ends the retries; otherwise the next pass rotates further, and after
                    // the last pass res holds the final attempt's text.
                    if (res != OcrStd) { reCheck = true; }
                    else { break; }
                }

                RecordResult(res, image0);
            }
            catch (Exception ex)
            {
                // Failures are kept in error and passed to RecordResult instead of being thrown to
                // the caller.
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
