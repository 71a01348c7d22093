/*
 * Locates a shape model in a gray image and reads the characters inside the first two matches with
 * an MLP OCR classifier. For each of the two matches, Calculate turns the model's contour region
 * upright (or by 180 degrees), splits it into character regions sorted left to right, masks the
 * image through p_pentu and classifies the regions. The text is reported only when both passes
 * give the same classes; otherwise the result is "NG", and fewer than two matches give a separate
 * error text. The fields codeLib and reRotate are the state shared by the constructor,
 * GetParameters/SetParameters, the combo boxes built in createParaGroup, and Calculate.
 */
using Calculators;
using System;
using System.Collections.Generic;
using Utils;

namespace Operators
{
    class CodePc888 : EmptyOperator, ICalculator, ICloneable
    {
        /// <summary>
        /// codeLib is joined into the classifier path .\ocr\&lt;codeLib&gt;.omc; reRotate is
        /// compared only against "0" and "180" in Calculate.
        /// </summary>
        string codeLib,reRotate;
        public override string Type
        {
            get
            {
                return "文字识别";
            }
        }

        public override string Mode
        {
            get
            {
                return "888字体识别";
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
        /// The order is fixed: index 0 is codeLib and index 1 is reRotate, the same order
        /// SetParameters reads back.
        /// </summary>
        public override List<Object> GetParameters()
        {
            var list = new List<Object>();
            list.Add(codeLib);
            list.Add(reRotate);
            
            return list;
        }

        public override void SetParameters(List<Object> para)
        {
            // With fewer than two items both fields keep their current values, but the parameter
            // group is still rebuilt below.
            if (para.Count > 1)
            {
                codeLib = Convert.ToString(para[0]);
                reRotate = Convert.ToString(para[1]);
            }
            createParaGroup();
        }

        /// <summary>
        /// The fields must be set before createParaGroup runs, because it reads them as the initial
        /// combo values.
        /// </summary>
        public CodePc888()
        {
            codeLib = "Industrial_0-9_NoRej";
            reRotate = "180";
            createParaGroup();
           
        }

        /// <summary>
        /// Rebuilds the parameter group from scratch; each handler writes the selected combo item
        /// back into its field, so the next Calculate uses the new choice.
        /// </summary>
        void createParaGroup()
        {
             paras.clear();
            
            // The library choices come from BasedOcrLib.GetLib(); the handler casts sender to
            // ComboBox, so it relies on the parameter being shown as one.
            paras.addParameter("字库", codeLib, BasedOcrLib.GetLib(), (sender, e) => { var txt = (System.Windows.Forms.ComboBox)sender;
                codeLib = (string)txt.SelectedItem; });
            paras.addParameter("再识别旋转", reRotate, new string[] { "0", "180"},
                           (sender, e) =>
                           {
                               var txt = (System.Windows.Forms.ComboBox)sender;
                               reRotate = (string)txt.SelectedItem;
                               // Only the rotation handler rebuilds and refreshes the group after
                               // a change; the library handler just stores the value.
                               createParaGroup();
                               paras.Refresh();
                           });



        }

        /// <summary>
        /// Builds a two-level image from a region (ho_region) and a gray image (ho_image1). Pixels
        /// outside the region become 255, and pixels inside become 0.
        /// </summary>
        public void p_pentu(HObject ho_region, HObject ho_image1, out HObject ho_pentu)
        {
            // Local iconic variables 

            HObject ho_ImageInvert = null;
            HObject ho_PaintRegion3 = null;
            HObject ho_PaintRegion5 = null;
            HOperatorSet.GenEmptyObj(out ho_pentu);
            HOperatorSet.GenEmptyObj(out ho_ImageInvert);
            HOperatorSet.GenEmptyObj(out ho_PaintRegion3);
            HOperatorSet.GenEmptyObj(out ho_PaintRegion5);
            // Complement gives everything outside ho_region; after both PaintRegion calls, every
            // pixel of the image domain is either 255 or 0.
            ho_ImageInvert.Dispose();
            HOperatorSet.Complement(ho_region, out ho_ImageInvert);
            ho_PaintRegion3.Dispose();
            HOperatorSet.PaintRegion(ho_ImageInvert, ho_image1, out ho_PaintRegion3, 255,
                "fill");
            ho_PaintRegion5.Dispose();
            // The second paint works on the output of the first, so the region's 0 is applied
            // last.
            HOperatorSet.PaintRegion(ho_region, ho_PaintRegion3, out ho_PaintRegion5, 0, "fill");

            ho_pentu.Dispose();
            // CopyObj(1, -1) copies every object, so ho_PaintRegion5 can be disposed below without
            // affecting the output.
            ho_pentu = ho_PaintRegion5.CopyObj(1, -1);

            ho_ImageInvert.Dispose();
            ho_PaintRegion3.Dispose();
            ho_PaintRegion5.Dispose();

            return;
        }

        /// <summary>
        /// window is null in a normal run; time is only handed on to TraceDebug for display.
        /// </summary>
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            // Local iconic variables 
            HObject ho_image = null,ho_Image=null;
            HObject ho_ModelContours=null;
            HObject ho_TransContours=null, ho_ShapeModelRegionFilled=null;
            HObject ho_ShapeModelRegionOpened=null, ho_ShapeModelRegionFiltered=null;
            HObject ho_ShapeModelUnion=null;
            HObject ho_RegionUpright=null;
            HObject ho_ShapeModelRegionFilled1=null, ho_RegionDilation=null;
            HObject ho_ConnectedRegions=null, ho_ShapeTrans=null;
            HObject ho_RegionGrid=null, ho_RegionIntersection=null;
            HObject ho_ShapeTrans2=null, ho_RegionDifference=null, ho_RegionOpening2=null;
            HObject ho_RegionDifference1=null, ho_RegionOpening1=null;
            HObject ho_SortRegion1=null, ho_Union=null,ho_pentu=null;
            HObject ho_Threshold=null;
            HObject ho_RegionIntersection1=null, ho_SortRegion=null;


            // Local control variables 
           

            HTuple
              hv_ModelID = null,
                  hv_Angle = null;
            HTuple
              hv_Score = new HTuple();
            HTuple hv_Row = new HTuple(), hv_Column = new HTuple();
            HTuple
              hv_Index = new HTuple(), hv_Phi = new HTuple();
            HTuple
              hv_Class2 = new HTuple();
            HTuple
              hv_HomMat2D = new HTuple();
            HTuple
              hv_Area = new HTuple(), hv_Row1 = new HTuple(), hv_Column1 = new HTuple();
         
            HTuple
              hv_HomMat2D2 = new HTuple();
          
            HTuple
              hv_OCRHandle = new HTuple(), hv_Class = new HTuple(), hv_Confidence = new HTuple();
            HTuple hv_Class1 = new HTuple();
            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_image);
            HOperatorSet.GenEmptyObj(out ho_Image);
            HOperatorSet.GenEmptyObj(out ho_ModelContours);
            HOperatorSet.GenEmptyObj(out ho_TransContours);
            HOperatorSet.GenEmptyObj(out ho_ShapeModelRegionFilled);
            HOperatorSet.GenEmptyObj(out ho_ShapeModelRegionOpened);
            HOperatorSet.GenEmptyObj(out ho_ShapeModelRegionFiltered);
            HOperatorSet.GenEmptyObj(out ho_ShapeModelUnion);
            HOperatorSet.GenEmptyObj(out ho_RegionUpright);
            HOperatorSet.GenEmptyObj(out ho_ShapeModelRegionFilled1);
            HOperatorSet.GenEmptyObj(out ho_RegionDilation);
            HOperatorSet.GenEmptyObj(out ho_ConnectedRegions);
            HOperatorSet.GenEmptyObj(out ho_ShapeTrans);
            HOperatorSet.GenEmptyObj(out ho_RegionGrid);
            HOperatorSet.GenEmptyObj(out ho_RegionIntersection);
            HOperatorSet.GenEmptyObj(out ho_ShapeTrans2);
            HOperatorSet.GenEmptyObj(out ho_RegionDifference);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening2);
            HOperatorSet.GenEmptyObj(out ho_RegionDifference1);
            HOperatorSet.GenEmptyObj(out ho_RegionOpening1);
            HOperatorSet.GenEmptyObj(out ho_SortRegion1);
            HOperatorSet.GenEmptyObj(out ho_Union);
            HOperatorSet.GenEmptyObj(out ho_pentu);
            HOperatorSet.GenEmptyObj(out ho_Threshold);
            HOperatorSet.GenEmptyObj(out ho_RegionIntersection1);
            HOperatorSet.GenEmptyObj(out ho_SortRegion);
            try
            {
                // The stopwatch is restarted only when there is no window, but the finally block
                // stops it in every case.
                if (window == null)
                    CalcTimeSW.Restart();

                 //图片加载
                    HObject ho_ROI;
                string text;
                // LoadAll supplies the color image and the ROI; the ROI is used only when the
                // result is recorded.
                LoadAll(out ho_image,out ho_ROI);
                ho_Image.Dispose();
                HOperatorSet.Rgb1ToGray(ho_image, out ho_Image);
                //
                //3. 3. 找轮廓（FindShapeModel，ReadShapeModel，第一个参数是检测的图像，第二个参数是该图像对应的模型.
                //
                // The model is written by a LocationModelOperator named model_0 into the work space.
                HOperatorSet.ReadShapeModel(GlobalVars.WorkSpace + "\\model_0.shm", out hv_ModelID);
                ho_ModelContours.Dispose();
                HOperatorSet.GetShapeModelContours(out ho_ModelContours, hv_ModelID, 1);
                // Searches the full 0 to 360 degree range with a minimum score of 0.5, NumMatches
                // 0 for all matches, overlap up to 0.5, least-squares subpixel refinement,
                // NumLevels 0 and greediness 0.9.
                HOperatorSet.FindShapeModel(ho_Image, hv_ModelID, 0, ((new HTuple(360)).TupleRad()
                    ), 0.5, 0, 0.5, "least_squares", 0, 0.9, out hv_Row, out hv_Column,
                    out hv_Angle, out hv_Score);
                // The model is released here; the contours were already copied out by
                // GetShapeModelContours.
                HOperatorSet.ClearShapeModel(hv_ModelID);

                //
                //4. 4.  通过判断找到的个数是否大于等于2,选择是否进行下一步.
                //
                if ((int)(new HTuple((new HTuple(hv_Score.TupleLength())).TupleGreaterEqual(2))) != 0)
                {
                    // Only matches 0 and 1 are processed; any further matches are ignored.
                    for (hv_Index = 0; (int)hv_Index <= 1; hv_Index = (int)hv_Index + 1)
                    { 
               
                        //
                        //5. 5. 即使当前条件找到了两个也要创建两个不同的模型，进行匹配
                        //
                        HOperatorSet.VectorAngleToRigid(0, 0, 0, hv_Row.TupleSelect(hv_Index), hv_Column.TupleSelect(hv_Index), hv_Angle.TupleSelect(hv_Index),
                            out hv_HomMat2D2);
                        ho_TransContours.Dispose();
                        // The contours are stored at the origin with angle 0, so the rigid
                        // transform built above moves them to the match's row, column and angle.
                        HOperatorSet.AffineTransContourXld(ho_ModelContours, out ho_TransContours, hv_HomMat2D2);
                        ho_ShapeModelRegionFilled.Dispose();
                        HOperatorSet.GenRegionContourXld(ho_TransContours, out ho_ShapeModelRegionFilled,
                            "filled");
                        ho_ShapeModelRegionOpened.Dispose();
                        // Opening with radius 2 removes thin parts of the filled contour region,
                        // and the area filter then keeps only components of 30 to 300 pixels.
                        HOperatorSet.OpeningCircle(ho_ShapeModelRegionFilled, out ho_ShapeModelRegionOpened,
                            2);
                        ho_ShapeModelRegionFiltered.Dispose();
                        HOperatorSet.SelectShape(ho_ShapeModelRegionOpened, out ho_ShapeModelRegionFiltered,
                            "area", "and", 30, 300);
                        ho_ShapeModelUnion.Dispose();
                        HOperatorSet.Union1(ho_ShapeModelRegionFiltered, out ho_ShapeModelUnion);
                        // Phi and the centroid of the united region define the rotation used
                        // below, which turns the region about its own center.
                        HOperatorSet.OrientationRegion(ho_ShapeModelUnion, out hv_Phi);
                        HOperatorSet.AreaCenter(ho_ShapeModelUnion, out hv_Area, out hv_Row1, out hv_Column1);

                        if (reRotate == "0")
                        {
                            // Rotates from Phi to 0 radians, e.g. a region at 0.3 rad is turned by
                            // -0.3 rad.
                            HOperatorSet.VectorAngleToRigid(hv_Row1, hv_Column1, hv_Phi, hv_Row1, hv_Column1,
                                ((new HTuple(0)).TupleRad()), out hv_HomMat2D);
                            ho_RegionUpright.Dispose();
                            HOperatorSet.AffineTransRegion(ho_ShapeModelUnion, out ho_RegionUpright, hv_HomMat2D,
                                "nearest_neighbor");
                        }
                        // If reRotate were neither "0" nor "180", ho_RegionUpright would keep its
                        // previous content.
                        if (reRotate == "180")
                        {
                            HOperatorSet.VectorAngleToRigid(hv_Row1, hv_Column1, hv_Phi, hv_Row1, hv_Column1,
                                ((new HTuple(180)).TupleRad()), out hv_HomMat2D);
                            ho_RegionUpright.Dispose();
                            HOperatorSet.AffineTransRegion(ho_ShapeModelUnion, out ho_RegionUpright, hv_HomMat2D,
                                "nearest_neighbor");
                        }

                        //
                        //6. 6. 进行平移，膨胀，开运算，分割区域，进行字符分割找好位置
                        //
                        ho_ShapeModelRegionFilled1.Dispose();
                        HOperatorSet.ClosingCircle(ho_RegionUpright, out ho_ShapeModelRegionFilled1, 1);

                        ho_RegionDilation.Dispose();
                        // A 1 by 20 rectangle dilates only vertically, so parts of a character
                        // stacked above each other join into one connected component.
                        HOperatorSet.DilationRectangle1(ho_RegionUpright, out ho_RegionDilation, 1, 20);

                        ho_ConnectedRegions.Dispose();
                        HOperatorSet.Connection(ho_RegionDilation, out ho_ConnectedRegions);
                        ho_ShapeTrans.Dispose();
                        HOperatorSet.ShapeTrans(ho_ConnectedRegions, out ho_ShapeTrans, "rectangle1");
                        ho_RegionGrid.Dispose();
                        // Each bounding box is cut into cells about 40 wide and 50 high, and the
                        // intersection clips the upright region to those cells.
                        HOperatorSet.PartitionRectangle(ho_ShapeTrans, out ho_RegionGrid, 40, 50);
                        ho_RegionIntersection.Dispose();
                        HOperatorSet.Intersection(ho_RegionGrid, ho_RegionUpright, out ho_RegionIntersection
                            );
                        ho_ShapeTrans2.Dispose();
                        // The cells' bounding boxes minus the character pixels give the background
                        // inside each box.
                        HOperatorSet.ShapeTrans(ho_RegionIntersection, out ho_ShapeTrans2, "rectangle1");
                        ho_RegionDifference.Dispose();
                        HOperatorSet.Difference(ho_ShapeTrans2, ho_RegionIntersection, out ho_RegionDifference
                            );
                        ho_RegionOpening2.Dispose();
                        // Opening with radius 5 keeps only large background areas; subtracting
                        // them from the boxes leaves the characters with their small gaps filled,
                        // and the radius 2 opening then trims thin spurs.
                        HOperatorSet.OpeningCircle(ho_RegionDifference, out ho_RegionOpening2, 5);
                        ho_RegionDifference1.Dispose();
                        HOperatorSet.Difference(ho_ShapeTrans2, ho_RegionOpening2, out ho_RegionDifference1
                            );
                        ho_RegionOpening1.Dispose();
                        HOperatorSet.OpeningCircle(ho_RegionDifference1, out ho_RegionOpening1, 2);
                        ho_SortRegion1.Dispose();
                        // Sorting by first point in ascending column order puts the regions in
                        // left-to-right order, which fixes the order of the OCR classes.
                        HOperatorSet.SortRegion(ho_RegionOpening1, out ho_SortRegion1, "first_point",
                            "true", "column");

                        //
                        //7. 7. 合并字符区域
                        //
                        ho_Union.Dispose();
                        HOperatorSet.Union1(ho_SortRegion1, out ho_Union);

                        //
                        //8. 8. 修复出污渍的残留物
                        //
                        ho_pentu.Dispose();
                        // Because p_pentu leaves only 0 inside the union and 255 elsewhere, the
                        // 0..20 threshold returns the union area, and the intersection with
                        // ho_RegionOpening1 splits it back into one region per character.
                        p_pentu(ho_Union, ho_Image, out ho_pentu);
                        ho_Threshold.Dispose();
                        HOperatorSet.Threshold(ho_pentu, out ho_Threshold, 0, 20);
                        ho_RegionIntersection1.Dispose();
                        HOperatorSet.Intersection(ho_RegionOpening1, ho_Threshold, out ho_RegionIntersection1
                            );
                        ho_SortRegion.Dispose();
                        // Sorted again because the intersection does not keep the earlier order.
                        HOperatorSet.SortRegion(ho_RegionIntersection1, out ho_SortRegion, "first_point",
                            "true", "column");

                        //
                        //9. 9. 用模型进行识别
                        //
                        HOperatorSet.ReadOcrClassMlp(@".\ocr\" + codeLib + ".omc", 
                            out hv_OCRHandle);
                        // Returns one class and confidence per region, in the sorted order; the
                        // classifier is read and released on each pass.
                        HOperatorSet.DoOcrMultiClassMlp(ho_SortRegion, ho_pentu, hv_OCRHandle, out hv_Class,
                            out hv_Confidence);
                        HOperatorSet.ClearOcrClassMlp(hv_OCRHandle);
                        //
                        //10. 10. 分别保存两个模型的识别结果
                        //
                        if ((int)(new HTuple(hv_Index.TupleEqual(0))) != 0)
                        {
                            // The first pass goes into hv_Class1 and the second into
                            // hv_Class2. The two are compared after the loop.
                            hv_Class1 = hv_Class.Clone();
                        }
                        else
                        {
                            // The second pass's classes are kept apart from the first so both can
                            // be compared after the loop.
                            hv_Class2 = hv_Class.Clone();
                        }
 
                    }

                    //11. 两次识别结果一致则显示结果，否则显示NG
                    //
                    if ((int)(new HTuple(hv_Class1.TupleEqual(hv_Class2))) != 0)
                    {
                        // Only the regions of the second pass are drawn, since ho_SortRegion holds
                        // the last loop result.
                        HalconUtils.TraceDebug(window, ho_SortRegion, time,false,"fill");
                        // The class strings are joined with no separator, e.g. classes "1", "2",
                        // "3" give "123".
                        text = string.Concat(hv_Class1.ToSArr());
                    }
                    else
                    {
                        // Any difference in the class tuples, including a different number of
                        // characters, leads here.
                        text = "NG";
                    }
                }
                else
                {
                    // Reached when FindShapeModel returned fewer than two matches.
                    text = "错误";
                }
                // The text is shown when there is a window and is always recorded as the result.
                if (window != null)
                {
                    // The text is written at row 200, column 200 of the window.
                    HOperatorSet.SetTposition(window.HalconWindow, 200, 200);
                    HOperatorSet.WriteString(window.HalconWindow, text);
                }
                // Every successful run records a text, whichever branch set it.
                RecordResult(text, ho_ROI);

                ho_image.Dispose();
                ho_Image.Dispose();
                ho_ModelContours.Dispose();
                ho_TransContours.Dispose();
                ho_ShapeModelRegionFilled.Dispose();
                ho_ShapeModelRegionOpened.Dispose();
                ho_ShapeModelRegionFiltered.Dispose();
                ho_ShapeModelUnion.Dispose();
                ho_RegionUpright.Dispose();
                ho_ShapeModelRegionFilled1.Dispose();
                ho_RegionDilation.Dispose();
                ho_ConnectedRegions.Dispose();
                ho_ShapeTrans.Dispose();
                ho_RegionGrid.Dispose();
                ho_RegionIntersection.Dispose();
                ho_ShapeTrans2.Dispose();
                ho_RegionDifference.Dispose();
                ho_RegionOpening2.Dispose();
                ho_RegionDifference1.Dispose();
                ho_RegionOpening1.Dispose();
                ho_SortRegion1.Dispose();
                ho_Union.Dispose();
                ho_pentu.Dispose();
                ho_Threshold.Dispose();
                ho_RegionIntersection1.Dispose();
                // The finally block still runs after this return, so timing stops and collection
                // happens on this path too.
                ho_SortRegion.Dispose(); return;

            }
            catch (Exception e)
            {
                // The exception message is kept in error and the exception itself is recorded as
                // the result in place of a text.
                error = e.Message;
                RecordResult(e);
            }
            finally
            {
                CalcTimeSW.Stop();
                // A full garbage collection is forced after every run, whether it succeeded or
                // failed.
                GC.Collect();
            }
        }
    }
     }
