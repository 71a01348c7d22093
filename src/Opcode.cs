/*
 * Decodes one-dimensional bar codes inside the loaded region with HALCON's bar code reader.
 * Calculate limits the image to the first loaded region and converts it to gray. It inverts the
 * image for a black background and can brighten and sharpen it before searching with a new model
 * of automatic code type. The settings are saved through GetParameters and SetParameters in
 * matching order.
 */
namespace Operators
{
  using System.Collections.Generic;
  using System.Windows.Forms;
  using System;
  using Calculators;
  public class Opcode : EmptyOperator, ICalculator
  {
    public override string Type
    {
      get { return "文字识别"; }
    }

    public override string Mode
    {
      get { return "一维码识别"; }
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
    /// The order is background, codeType, empModel, smallModel, and SetParameters reads these same
    /// indices back.
    /// </summary>
    public override List<object> GetParameters()
    {
      List<Object> result = new List<Object>();
      result.Add(background);
      result.Add(codeType);
      result.Add(empModel);
      result.Add(smallModel);
      return result;
    }

    public override void SetParameters(List<object> para)
    {
      try
      {
        // At least four entries are needed; a shorter list leaves every field unchanged, though
        // the group is still rebuilt.
        if (para.Count > 3)
        {
          background = Convert.ToString(para[0]);
          codeType = Convert.ToString(para[1]);
          empModel = Convert.ToBoolean(para[2]);
          smallModel = Convert.ToBoolean(para[3]);
        }
        createParaGroup();
      }
      catch (Exception)
      {
        throw;
      }
    }

    private string codeType;
    private bool empModel;
    private bool smallModel;
    private string background;

    /// <summary>
    /// empModel and codeType are not set here, so they start as false and null until SetParameters
    /// runs.
    /// </summary>
    public Opcode()
    {
      background = "黑色";
      smallModel = false;
      createParaGroup();
    }

    /// <summary>
    /// Only background, empModel and smallModel get an editor; each handler copies the control's
    /// state into its field.
    /// </summary>
    private void createParaGroup()
    {
      paras.clear();

      paras.addParameter("背景颜色", background, new String[] { "黑色", "白色" }, (sender, e) =>
      {
        ComboBox cb = (ComboBox)sender;
        background = (string)cb.SelectedItem;
      });

      paras.addParameter("一维码边缘较模糊识别", empModel, (sender, e) =>
      {
        CheckBox cb = (CheckBox)sender;
        empModel = cb.Checked;
      });

      paras.addParameter("一维码模块较小识别", smallModel, (sender, e) =>
      {
        CheckBox cb = (CheckBox)sender;
        smallModel = cb.Checked;
      });
    }
    public override void Calculate(HWindowPlusControl window = null, int time = 0)
    {
      HObject  ExpImg, Region1;
      try
      {
        if (window == null)
        {
          CalcTimeSW.Restart();
        }

        HObject ho_image, ho_Region;
        LoadAll(out ho_image, out ho_Region);
        // Only the first region is copied, and this copy is the one recorded with the result.
        HOperatorSet.CopyObj(ho_Region, out Region1, 1, 1);
        HOperatorSet.ReduceDomain(ho_image, Region1, out ExpImg);

        HObject imageForCode;
        HalconUtils.ImageToGray(ExpImg, out imageForCode);
        // InvertImage maps a byte value g to 255 − g, so 30 becomes 225 and a dark background
        // turns light.
        if (background == "黑色")
        {
          HObject inverted;
          HOperatorSet.InvertImage(imageForCode, out inverted);
          imageForCode.Dispose();
          imageForCode = inverted;
        }
        HalconUtils.TraceDebug(window, imageForCode, time);

        if (empModel)
        {
          HObject imageForCodeBack;
          // Offset 10 brightens every pixel, clipped at 255. Emphasize with factor 1 then adds the
          // difference from the 7 by 7 mean once, sharpening blurred edges.
          HOperatorSet.ScaleImage(imageForCode, out imageForCodeBack, 1, 10);
          imageForCode.Dispose();
          HOperatorSet.Emphasize(imageForCodeBack, out imageForCode, 7, 7, 1);
          imageForCodeBack.Dispose();
        }
        HalconUtils.TraceDebug(window, imageForCode, time);

        HTuple ModelID;
        HOperatorSet.CreateBarCodeModel(new HTuple(), new HTuple(), out ModelID);
        HOperatorSet.SetBarCodeParam(ModelID, "stop_after_result_num", 0);
        if (smallModel)
        {
          // Lowering element_size_min to 1 lets bars about one pixel wide be accepted.
          HOperatorSet.SetBarCodeParam(ModelID, "element_size_min", 1);
        }

        HObject RegionBarCode;
        HTuple DecodedDataStrings;
        // "auto" tries the reader's supported code types. The model is cleared right after, so
        // every call builds a new one.
        HOperatorSet.FindBarCode(imageForCode, out RegionBarCode, ModelID, "auto", out DecodedDataStrings);
        HOperatorSet.ClearBarCodeModel(ModelID);

        HalconUtils.TraceDebug(window, RegionBarCode, time, false);
        RegionBarCode.Dispose();
        imageForCode.Dispose();
        ExpImg.Dispose();
        
        RecordResult(DecodedDataStrings.S, Region1);
      }
      catch (Exception ex)
      {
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
