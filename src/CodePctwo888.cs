/*
 * Reads a line of bright characters from an image with a HALCON OCR classifier. Calculate finds a
 * bright field of small blobs whose bounding box holds 7000 to 8000 pixels. It then splits the
 * character pixels into vertical groups and has p_pentu1 paint them 0 on a 250 background before
 * classifying. The three string fields are edited through the combo boxes from createParaGroup and
 * saved through GetParameters and SetParameters in the same order. The joined text, or any
 * exception raised, goes to RecordResult.
 */
namespace Operators
{
  using System.Collections.Generic;
  using System.Windows.Forms;
  using System;
  using Calculators;
  using System.Drawing;
  internal class CodePctwo888 : EmptyOperator, ICalculator
  {
    public override string Type
    {
      get { return "文字识别"; }
    }

    public override string Mode
    {
      get { return "888字体识别2"; }
    }

    public override string Help
    {
      get { return ""; }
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

    /// <summary>
    /// The order codeLib, reRotate, background is the order SetParameters reads back, so both
    /// methods must change together.
    /// </summary>
    public override List<object> GetParameters()
    {
      List<Object> result = new List<Object>();
      result.Add(codeLib);
      result.Add(reRotate);
      result.Add(background);
      return result;
    }

    public override void SetParameters(List<object> para)
    {
      // With fewer than three entries the fields keep their current values, but the parameter
      // group is still rebuilt.
      if (para.Count > 2)
      {
        codeLib = Convert.ToString(para[0]);
        reRotate = Convert.ToString(para[1]);
        background = Convert.ToString(para[2]);
      }
      createParaGroup();
    }

    private string reRotate;
    private string codeLib;    //字库选择
    private string background;  //背景色

    public CodePctwo888()
    {
      codeLib = "Industrial_0-9_NoRej";
      reRotate = "180";
      background = "白字黑底";

      createParaGroup();
    }

    /// <summary>
    /// Clears and re-adds the three parameters from the current field values, and each handler
    /// writes the selected item straight back into its field. Calculate reads codeLib and reRotate,
    /// so a change there applies on its next run.
    /// </summary>
    private void createParaGroup()
    {
      paras.clear();

      paras.addParameter("字库", codeLib, BasedOcrLib.GetLib(), (sender, e) =>
      {
        ComboBox cb = (ComboBox)sender;
        codeLib = (string)cb.SelectedItem;
      });

      paras.addParameter("背景颜色", background, new String[] { "黑字白底", "白字黑底" }, (sender, e) =>
      {
        ComboBox cb = (ComboBox)sender;
        background = (string)cb.SelectedItem;
      });

      paras.addParameter("再识别旋转", reRotate, new String[] { "0", "180" }, (sender, e) =>
      {
        ComboBox cb = (ComboBox)sender;
        reRotate = (string)cb.SelectedItem;
        // Unlike the other two handlers, a change of rotation also rebuilds the whole group from
        // the fields and refreshes it.
        createParaGroup();
        paras.Refresh();
      });
    }
    /// <summary>
    /// Builds the OCR image. Pixels of ho_regionA are painted 250 on ho_image, then pixels of
    /// ho_regionB are painted 0 over that result. ho_regionB is painted last, so it wins wherever
    /// the two regions overlap. The caller owns ho_image1.
    /// </summary>
    public void p_pentu1(HObject ho_image, HObject ho_regionA, HObject ho_regionB,
        out HObject ho_image1)
    {
      HOperatorSet.GenEmptyObj(out ho_image1);
      HObject ho_image8;
      HOperatorSet.GenEmptyObj(out ho_image8);

      //建立画布尺寸大小：regionA和regionB的Domain完全相同
      ho_image8.Dispose();
      HOperatorSet.PaintRegion(ho_regionA, ho_image, out ho_image8, 250, "fill");
      ho_image1.Dispose();
      // ho_image1 is disposed before it is reassigned, because PaintRegion returns a new object
      // through out and the empty object from GenEmptyObj would otherwise stay allocated.
      HOperatorSet.PaintRegion(ho_regionB, ho_image8, out ho_image1, 0, "fill");

      ho_image8.Dispose();

      return;
    }
    public override void Calculate(HWindowPlusControl window = null, int time = 0) 
    {//默认window = null, int time = 0
      HObject Image = null,
          image, ImageGray, Image1, brightRegion,
          region, ConnectedRegions, SelectedRegions, Union, DilatedRegions, rectangle1;
      
      HObject ExpTmpOutVar_0;
      HObject rectangle2 = null,
          rectangleOrigin = null,
          Reduction = null,
          fieldRegion = null,
          fieldImage = null,
          Rectangle = null,
          RectRegion = null,
          regionDifference = null,
          OpeingRegion3 = null,
          regionDifference1 = null,
          regionOpening1 = null,
          regionUnion = null,
          regionComplement = null,//获得背景区域
          ocrImage = null,//黑白颜色
          SortedRegions = null;
      HTuple hv_Ore = new HTuple(), hv_Area = new HTuple(), hv_Row = new HTuple(), hv_Column = new HTuple();
      HTuple hv_PoseOut = new HTuple();
      HTuple hv_OCRHandle = new HTuple(), hv_Number = new HTuple(), hv_Confidence = new HTuple();
      try
      {
        // The stopwatch is restarted only for runs without a display window, but the finally block
        // stops it on every run.
        if (window == null)
        {
          CalcTimeSW.Restart();
        }
        HObject roi;
        // roi is not used in the processing below and is only handed to RecordResult together with
        // the text.
        LoadAll(out Image, out roi);
        // Each working object starts out empty, so the Dispose call before every reassignment
        // below always has an instance to release.
        HOperatorSet.GenEmptyObj(out image);
        HOperatorSet.GenEmptyObj(out ImageGray);
        HOperatorSet.GenEmptyObj(out Image1);
        HOperatorSet.GenEmptyObj(out brightRegion);
        HOperatorSet.GenEmptyObj(out region);
        HOperatorSet.GenEmptyObj(out ConnectedRegions);
        HOperatorSet.GenEmptyObj(out SelectedRegions);
        HOperatorSet.GenEmptyObj(out Union);
        HOperatorSet.GenEmptyObj(out DilatedRegions);
        HOperatorSet.GenEmptyObj(out rectangle1);
        HOperatorSet.GenEmptyObj(out rectangle2);
        HOperatorSet.GenEmptyObj(out rectangleOrigin);
        HOperatorSet.GenEmptyObj(out Reduction);
        HOperatorSet.GenEmptyObj(out fieldRegion);
        HOperatorSet.GenEmptyObj(out fieldImage);
        HOperatorSet.GenEmptyObj(out Rectangle);
        HOperatorSet.GenEmptyObj(out RectRegion);
        HOperatorSet.GenEmptyObj(out regionDifference);
        HOperatorSet.GenEmptyObj(out OpeingRegion3);
        HOperatorSet.GenEmptyObj(out regionDifference1);
        HOperatorSet.GenEmptyObj(out regionOpening1);
        HOperatorSet.GenEmptyObj(out regionUnion);
        HOperatorSet.GenEmptyObj(out regionComplement);
        HOperatorSet.GenEmptyObj(out ocrImage);
        HOperatorSet.GenEmptyObj(out SortedRegions);
        
        //将图像转换为灰度图
        HOperatorSet.Rgb1ToGray(Image, out ImageGray);
        //对灰度图进行克隆
        Image.Dispose();
        // Image is replaced by a copy of the gray image, so every later step works on gray values
        // only.
        Image =  ImageGray.CopyObj(1, -1);

        //对图像进行锐化，突出边缘
        Image1.Dispose();
        // With a 7 by 7 mean and factor 9, a pixel becomes roughly gray + 9 × (gray − mean). For
        // example, 180 on a local mean of 170 gives about 270, which is clipped to 255 and clears
        // the threshold of 200 below.
        HOperatorSet.Emphasize(Image, out Image1, 7, 7, 9);

        //图像阈值分割
        brightRegion.Dispose();
        HOperatorSet.Threshold(Image1, out brightRegion, 200, 255);

        //区域图分区
        region.Dispose();
        HOperatorSet.Connection(brightRegion, out region);

        //对完成分区的区域进行筛选
        SelectedRegions.Dispose();
        // Only blobs of 30 to 100 pixels survive, so large bright areas and tiny specks are both
        // dropped before grouping.
        HOperatorSet.SelectShape(region, out SelectedRegions, "area", "and", 30, 100);

        //对图像区域进行填充，填硬条码外检测后形成的缺口
        DilatedRegions.Dispose();
        // A radius of 8 merges blobs separated by gaps of up to about 16 pixels. Union1 followed
        // by Connection then turns each merged cluster into one candidate field.
        HOperatorSet.DilationCircle(SelectedRegions, out DilatedRegions, 8);
        Union.Dispose();
        HOperatorSet.Union1(DilatedRegions, out Union);
        region.Dispose();
        HOperatorSet.Connection(Union, out region);
        //创建一个最小矩形
        rectangle1.Dispose();
        HOperatorSet.ShapeTrans(region, out rectangle1, "rectangle1");
        //找到合适的最小矩形
        rectangle2.Dispose();
        // The bounding box must hold 7000 to 8000 pixels. A 100 by 75 box (7500) passes, while a
        // 100 by 90 box (9000) does not.
        HOperatorSet.SelectShape(rectangle1, out rectangle2, "area", "and", 7000, 8000);
        //将不是矩形的去除
        rectangleOrigin.Dispose();
        HOperatorSet.SelectShape(rectangle2, out rectangleOrigin, "rectangularity", "and", 0.7, 1.0);
        //填补取到矩形的洞
        Reduction.Dispose();
        HOperatorSet.FillUp(rectangleOrigin, out Reduction);
        //选取矩形区域
        fieldRegion.Dispose();
        // Index 1 takes the first remaining box, and any further candidates are ignored.
        HOperatorSet.SelectObj(Reduction, out fieldRegion, 1);
        
        //将矩形区域重现到原图中
        fieldImage.Dispose();
        // Image1 is the sharpened image, so the second threshold works on the same emphasized
        // values as the first, now limited to the chosen field.
        HOperatorSet.ReduceDomain(Image1, fieldRegion, out fieldImage);
        //对区域进行阈值分割
        Rectangle.Dispose();
        HOperatorSet.Threshold(fieldImage, out Rectangle, 200, 255);
        //对这些区域进行分幅
        RectRegion.Dispose();
        HOperatorSet.Connection(Rectangle, out RectRegion);
        //在对区域进行筛选得到最小包围
        regionDifference.Dispose();
        // The upper limit here is 900 rather than 100, so larger connected strokes inside the
        // field are kept as well.
        HOperatorSet.SelectShape(RectRegion, out regionDifference, "area", "and", 30, 900);

        // Union1 makes a single region, so OrientationRegion and AreaCenter measure the whole line
        // rather than each blob; hv_Ore is in radians.
        HOperatorSet.Union1(regionDifference, out ExpTmpOutVar_0);
        regionDifference.Dispose();
        regionDifference = ExpTmpOutVar_0;
        //设置调整摆放位置的参数
        HOperatorSet.OrientationRegion(regionDifference, out hv_Ore);
        HOperatorSet.AreaCenter(regionDifference, out hv_Area, out hv_Row, out hv_Column);
        //调整图像摆放位置
        if (reRotate == "180")
        {
          // Rotates about the field centre so that the text lies horizontal. With "180" it is
          // rotated a further half turn, which reads text printed upside down. Only the region is
          // transformed, while ocrImage is built from ImageGray, which is not rotated.
          HOperatorSet.VectorAngleToRigid(hv_Row, hv_Column, hv_Ore, hv_Row, hv_Column, new HTuple(180).TupleRad(), out hv_PoseOut);
          HOperatorSet.AffineTransRegion(regionDifference, out ExpTmpOutVar_0, hv_PoseOut, "nearest_neighbor");
          regionDifference.Dispose();
          regionDifference = ExpTmpOutVar_0;
        }
        else
        {
          HOperatorSet.VectorAngleToRigid(hv_Row, hv_Column, hv_Ore, hv_Row, hv_Column, new HTuple(0).TupleRad(), out hv_PoseOut);
          HOperatorSet.AffineTransRegion(regionDifference, out ExpTmpOutVar_0, hv_PoseOut, "nearest_neighbor");
          regionDifference.Dispose();
          regionDifference = ExpTmpOutVar_0;
        }
        regionOpening1.Dispose();
        // A rectangle 1 pixel wide and 20 pixels tall dilates vertically only. Pieces stacked in
        // the same column join, while neighbouring columns stay apart.
        HOperatorSet.DilationRectangle1(regionDifference, out regionOpening1, 1, 20);
        region.Dispose();
        HOperatorSet.Connection(regionOpening1, out region);
        //将区域图与连接成横向直方图方向的象素作交集处理
        regionUnion.Dispose();
        // Intersecting each dilated component with the undilated pixels keeps only the original
        // pixels but groups them per vertical component.
        HOperatorSet.Intersection(region, regionDifference, out regionUnion);
        //在对区域进行筛选，选择合适的区域
        ConnectedRegions.Dispose();
        HOperatorSet.OpeningCircle(regionUnion, out ConnectedRegions, 1);
        //选取上下边框，准备剔除边框操作
        regionDifference.Dispose();
        // Each group is replaced by its bounding box. The next Difference subtracts the union of
        // all groups from every box, leaving the empty pixels inside each box.
        HOperatorSet.ShapeTrans(ConnectedRegions, out regionDifference, "rectangle1");
        SelectedRegions.Dispose();
        HOperatorSet.Difference(regionDifference, ConnectedRegions, out SelectedRegions);
        //开运算再次去除多余边框
        OpeingRegion3.Dispose();
        // Opening with radius 5 keeps only gaps wide enough to hold that disc. Subtracting them
        // from the boxes fills the narrow gaps between strokes and leaves the large open parts
        // empty.
        HOperatorSet.OpeningCircle(SelectedRegions, out OpeingRegion3, 5);
        HOperatorSet.Difference(regionDifference, OpeingRegion3, out ExpTmpOutVar_0);
        regionDifference.Dispose();
        regionDifference = ExpTmpOutVar_0;
        regionDifference1.Dispose();
        HOperatorSet.OpeningCircle(regionDifference, out regionDifference1, 1);
        //得到字符完整背景区域
        regionOpening1.Dispose();
        HOperatorSet.Union1(regionDifference1, out regionOpening1);
        regionComplement.Dispose();
        // The complement covers everything outside the character regions and becomes the 250
        // background in p_pentu1.
        HOperatorSet.Complement(regionOpening1, out regionComplement);

        ocrImage.Dispose();
        // Because both regions are painted with fixed values, character pixels end up 0 and all
        // others 250, whatever the gray values were in ImageGray.
        p_pentu1(ImageGray, regionComplement, regionOpening1, out ocrImage);//进行区域图形填充

        //将区域图进行排序
        SortedRegions.Dispose();
        // Sorting ascending by the column of each region's first point makes the classified
        // characters come out left to right.
        HOperatorSet.SortRegion(regionDifference1, out SortedRegions, "first_point", "true", "column");
        //建立识别模型
        HOperatorSet.ReadOcrClassMlp(new HTuple(codeLib + ".omc"), out hv_OCRHandle);
        //单个字符识别
        HOperatorSet.DoOcrMultiClassMlp(SortedRegions, ocrImage, hv_OCRHandle, out hv_Number, out hv_Confidence);
        //将句柄释放
        HOperatorSet.ClearOcrClassMlp(hv_OCRHandle);
        
        // These checks use the HDevelop window stack, which is separate from the window argument
        // used below.
        if (HDevWindowStack.IsOpen())
        {
          //将窗口里的画面擦除
          HOperatorSet.ClearWindow(HDevWindowStack.GetActive());
        }
        if (HDevWindowStack.IsOpen())
        {
          HOperatorSet.DispObj(SortedRegions, HDevWindowStack.GetActive());
        }
        // The recognized text is drawn only when a display window is passed in.
        if (window != null)
        {
          //设置识别结果的显示位置
          HOperatorSet.SetTposition(window.HalconWindow, 200, 200);
          //显示识别结果
          HOperatorSet.WriteString(window.HalconWindow, hv_Number);
        }
        // The class strings are joined with no separator, so the per-region results "1", "2", "3"
        // become "123".
        RecordResult(string.Concat(hv_Number.ToSArr()), roi);
        Image.Dispose();
        image.Dispose();
        ImageGray.Dispose();
        Image1.Dispose();
        brightRegion.Dispose();
        region.Dispose();
        ConnectedRegions.Dispose();
        SelectedRegions.Dispose();
        Union.Dispose();
        DilatedRegions.Dispose();
        rectangle1.Dispose();
        rectangle2.Dispose();
        rectangleOrigin.Dispose();
        Reduction.Dispose();
        fieldRegion.Dispose();
        fieldImage.Dispose();
        Rectangle.Dispose();
        RectRegion.Dispose();
        regionDifference.Dispose();
        OpeingRegion3.Dispose();
        regionDifference1.Dispose();
        regionOpening1.Dispose();
        regionUnion.Dispose();
        regionComplement.Dispose();
        ocrImage.Dispose();
        SortedRegions.Dispose();
      }
      catch (System.Exception ex)
      {
        // A failed run still yields a result entry: the message is kept in error and the exception
        // is passed to RecordResult.
        this.error = ex.Message;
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
