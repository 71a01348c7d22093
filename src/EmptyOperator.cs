/*
 * Provides the base class for the vision operators. It holds each operator's settings: the image,
 * ROI, model and calibration selections, limits, a linear scale (field/transform), the drawn
 * region, the parameter controls, the last result and a timing stopwatch. Subclasses override the
 * type/mode names, the capability flags, GetParameters/SetParameters and Calculate. A Calculate
 * run normally starts with LoadAll, which resets the result and resolves the image and ROI, and
 * ends with one of the RecordResult overloads. The calibration helpers measure in pixels and apply
 * value*field+transform when no named calibration is selected. Otherwise they map points through
 * the stored calibration matrix and return that value without field or transform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Calculators;
using Utils;
namespace Operators
{
    public class EmptyOperator : ICalculator, ICloneable
    {
        /// <summary>
        /// The shared singleton that supplies the current camera images, the named image, ROI and
        /// model lists, and the calibration list used by the loaders and calibration helpers.
        /// </summary>
        protected CalculatorGlobal GlobalVars = CalculatorGlobal.GetInstance();
        protected CtrlParameters paras = new CtrlParameters();
        protected string imgIndex;
        protected string imgPath;
        protected string regIndex;
        protected string modIndex;
        protected string calibIndex;
        protected string name;
        /// <summary>
        /// Inclusive upper limit for the numeric quality check in RecordResult(double, HObject);
        /// min below is the lower limit, and the defaults are 0 to 100.
        /// </summary>
        protected double max;
        protected double min;
        protected string ocrStd;
        /// <summary>
        /// The linear scale applied only to uncalibrated results: reported = pixel value * field +
        /// transform, defaulting to the identity (1.0, 0.0).
        /// </summary>
        protected double field;
        protected double transform;
        protected BaseRegion draw;

        /// <summary>
        /// Replaced by a new BaseResult at the start of every LoadAll, so the RecordResult
        /// overloads fill a fresh object on each run.
        /// </summary>
        protected BaseResult result;
        protected Stopwatch CalcTimeSW;

        protected string error;
        public virtual string Type
        {
            get { return "无"; }
        }
        public virtual string Mode
        {
            get { return "无"; }
        }
        public string selectImage
        {
            get { return imgIndex; }
            set { imgIndex = value; }
        }

        public string ImagePath
        {
            get { return imgPath; }
            set { imgPath = value; }
        }
        public string selectReg
        {
            get { return regIndex; }
            set { regIndex = value; }
        }
        public string selectModel
        {
            get { return modIndex; }
            set { modIndex = value; }
        }
        public string selectCalib
        {
            get { return calibIndex; }
            set { calibIndex = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public double MeasureMax
        {
            get { return max; }
            set { max = value; }
        }
        public double MeasureMin
        {
            get { return min; }
            set { min = value; }
        }
        public string OcrStd
        {
            get { return ocrStd; }
            set { ocrStd = value; }
        }
        public double Field
        {
            get { return (field); }
            set { field = value; }
        }
        public double Transform
        {
            get { return (transform); }
            set { transform = value; }
        }
        public BaseRegion drawReg
        {
            get { return (draw); }
            set { draw = value; }
        }
        public BaseResult Result
        {
            get { return result; }
        }
        public long CalTime
        {
            get { return CalcTimeSW.ElapsedMilliseconds; }
        }

        protected string help = "通过选择计算类别切换算子，保存后重新打开可转换到对应的算子。";
        public virtual string Help
        {
            get { return help; }
        }
        public string Error
        {
            get { return error; }
        }
        public virtual bool ROI
        {
            get { return false; }
        }
        public virtual bool MODEL
        {
            get { return false; }
        }
        public virtual bool VALUE
        {
            get { return false; }
        }

        public CtrlParameters Paras
        {
            get { return paras; }
        }

        /// <summary>
        /// "无" stands for no selection for the image and model; regIndex defaults to the hand-drawn
        /// region that LoadROI builds from drawReg.
        /// </summary>
        public EmptyOperator()
        {
            name = "";
            max = 100;
            min = 0;
            ocrStd = "";
            imgIndex = "无";
            imgPath = "";
            regIndex = "自绘区域";
            modIndex = "无";
            calibIndex = "数值标定";
            field = 1.0;
            transform = 0.0;
            draw = new BaseRegion();
            result = new BaseResult();
            CalcTimeSW = new Stopwatch();
            error = "";
        }
        public virtual void Calculate(HWindowPlusControl window = null, int time = 0)
        {
        }

        public object Clone()
        {
            // A plain EmptyOperator is copied shallowly, so the clone shares paras, draw, result
            // and the stopwatch with the original.
            if (GetType() == typeof(EmptyOperator))
            {
                return this.MemberwiseClone();
            }
            else
            {

                // Subclasses are recreated through the factory by their Type and Mode, so the
                // clone gets its own constructor-built state: result, error and stopwatch are not
                // copied.
                ICalculator c = (ICalculator)Activator.CreateInstance(OperatorFactory.GetMethod(Type, Mode));
                c.ImagePath = ImagePath;
                c.selectImage = selectImage;
                c.selectModel = selectModel;
                c.selectReg = selectReg;
                c.selectCalib = selectCalib;
                c.Name = Name;
                c.MeasureMin = MeasureMin;
                c.MeasureMax = MeasureMax;
                c.Field = Field;
                c.Transform = Transform;
                c.OcrStd = OcrStd;

                // The drawn region is copied field by field into a new BaseRegion, so later edits
                // to one operator's region do not affect the other.
                c.drawReg = new BaseRegion();
                c.drawReg.type = drawReg.type;
                c.drawReg.x1 = drawReg.x1;
                c.drawReg.x2 = drawReg.x2;
                c.drawReg.x3 = drawReg.x3;
                c.drawReg.x4 = drawReg.x4;
                c.drawReg.x5 = drawReg.x5;
                // Parameters move through the same ordered list that persistence uses, so
                // SetParameters on the new instance also rebuilds its controls where the subclass
                // does that.
                c.SetParameters(this.GetParameters());
                return c;
            }
        }

        public void ClearError()
        {
            error = "";
        }

        public virtual List<object> GetParameters()
        {
            return new List<object>();
        }

        public virtual void SetParameters(List<object> paras)
        { }

        //加载选择的图像链表中的图像
        protected internal HObject LoadPic(string name, string Path = "")
        {
            try
            {
                // Resolves the image by name: "本地图片" reads the file at Path, camera names index
                // CurrentImage, "无" yields null, and any other name is looked up in ImageList;
                // only CalculatorException is turned into null.
                HOperatorSet.GenEmptyObj(out HObject hImage);
                if (name == "本地图片")
                {
                    HOperatorSet.ReadImage(out hImage, Path);
                    return hImage;
                }
                else if (name.Contains("相机") && name.Contains("图片"))
                {
                    // The character at position 2 is read as a one-based camera number, so "相机1图片"
                    // selects CurrentImage[0] and "相机2图片" selects CurrentImage[1].
                    int _index = Convert.ToInt32(name.Substring(2, 1));
                    hImage = GlobalVars.CurrentImage[_index - 1];
                    return hImage;
                }
                else if (name == "无")
                {
                    return null;
                }
                hImage = GlobalVars.ImageList[name];
                return hImage;
            }
            catch (CalculatorException)
            {
                return null;
            }
        }
        //加载ROI 区域
        protected HObject LoadROI(string RoiSelectedIndex, CalculatorGlobal Vars)
        {
            try
            {
                // The drawn region is generated from drawReg on each call; named ROIs are copied
                // out of RoiList so the caller can change its copy without changing the shared
                // entry.
                HOperatorSet.GenEmptyObj(out HObject hROI);
                switch (RoiSelectedIndex)
                {
                    case "自绘区域":
                        return LoadROI(drawReg.type, drawReg.x1, drawReg.x2, drawReg.x3, drawReg.x4, drawReg.x5);
                    default:
                        HOperatorSet.CopyObj(Vars.RoiList[RoiSelectedIndex], out hROI, 1, 1);
                        return hROI;
                }
            }
            catch (CalculatorException)
            {
                return null;
            }
        }
        //失败时标出的区域：当前选择的ROI，没有时为空
        protected HObject TakeErrorRegion()
        {
            // Falls back to an empty object, so callers get a region object even when no ROI can
            // be loaded.
            HObject reg = LoadROI(selectReg, GlobalVars);
            if (reg == null) HOperatorSet.GenEmptyObj(out reg);
            return reg;
        }
        //加载ROI 区域
        protected HObject LoadROI(int RoiTypeIndex, int Y, int X, int H, int W, int R)
        {
            // The integer is converted to BaseRegion.RegionType, and the Y, X, H, W, R order
            // matches drawReg's x1..x5 as passed by LoadROI.
            return HalconUtils.LoadROI((BaseRegion.RegionType)Enum.ToObject(typeof(BaseRegion.RegionType), RoiTypeIndex),
                Y, X, H, W, R);
        }
        //加载模板
        protected HObject LoadModel(string ModelSelectedIndex, HObject reg)
        {
            // Element 2 of the model tuple is used as the affine matrix that moves the ROI into
            // the current image; "无" or a CalculatorException returns the region unchanged.
            if (ModelSelectedIndex == "无") return reg;
            try
            {
                HTuple[] model;
                HObject hROI;
                switch (ModelSelectedIndex)
                {
                    default:
                        model = GlobalVars.ModelList[ModelSelectedIndex];
                        HOperatorSet.AffineTransRegion(reg, out hROI, model[2], "false");
                        return hROI;
                }
            }
            catch (CalculatorException)
            {
                return reg;
            }
        }
        /// <summary>
        /// Applies the inverse of the model matrix to the image, mapping it back into the model's
        /// frame instead of moving the region; "无" passes the image through and a
        /// CalculatorException yields null.
        /// </summary>
        protected void LoadModel(string ModelSelectedIndex, HObject img, out HObject newImg)
        {
            HTuple[] model = new HTuple[0];
            if (ModelSelectedIndex == "无") newImg = img;
            else
            {
                try
                {
                    switch (ModelSelectedIndex)
                    {
                        default:
                            model = GlobalVars.ModelList[ModelSelectedIndex];
                            HOperatorSet.HomMat2dInvert(model[2], out HTuple homMat2d);
                            HOperatorSet.AffineTransImage(img, out newImg, homMat2d, "constant", "false");
                            break;
                    }
                }
                catch (CalculatorException)
                {
                    newImg = null;
                }
            }

        }
        //加载图像和ROI
        protected void LoadAll(out HObject mImg, out HObject mROI)
        {
            // The result is reset before loading, so a run that fails afterwards does not report
            // the previous run's values.
            result = new BaseResult();
            mImg = LoadPic(selectImage, ImagePath);
            mROI = LoadROI(selectReg, GlobalVars);
            if (mROI == null)
            {
                // Without a usable ROI, the whole image becomes the ROI as a rectangle from (0,0)
                // to (height,width).
                HOperatorSet.GetImageSize(mImg, out HTuple width, out HTuple height);
                HOperatorSet.GenRectangle1(out mROI, 0, 0, height, width);
            }
            if (MODEL)
            {
                mROI = LoadModel(selectModel, mROI);
            }
        }
        //标定算法
        protected void Calibreate(string CalibSelectedIndex, HTuple Row, HTuple Column, out double result)
        {
            HObject ContourCalib, Polygon;
            HTuple Dist, Value, X, Y, Z;
            // Fewer than two points or unequal row and column counts give 0; two points give a
            // distance, and three or more give a polygon area.
            if (!(Row.Length > 1 && Column.Length > 1) || !(Row.Length == Column.Length))
            {
                result = 0;
            }
            else if (Row.Length == 2 && Column.Length == 2)
            {
                // IndexOf returning -1 means no named calibration: for example points (0,0) and
                // (3,4) give 5 px, and with field 2 and transform 1 the result is 11.
                if (GlobalVars.calibList.IndexOf(CalibSelectedIndex) == -1)
                {
                    HOperatorSet.DistancePp(Row[0], Column[0], Row[1], Column[1], out Dist);
                    result = Dist.D;
                    result = result * field + transform;
                }
                else
                {
                    HTuple val = GlobalVars.calibList[CalibSelectedIndex];
                    // Columns are passed as x and rows as y, so the transformed y values (Z) are
                    // used as rows and the x values (Value) as columns in the distance.
                    HOperatorSet.AffineTransPoint2d(val, Column, Row, out Value, out Z);
                    HOperatorSet.DistancePp(Z[0], Value[0], Z[1], Value[1], out Dist);
                    result = Dist.D;
                }
            }
            else
            {
                HOperatorSet.GenRegionPolygon(out Polygon, Row, Column);
                // The uncalibrated branch takes the pixel area of the polygon region, while the
                // calibrated branch takes the area of the transformed contour without field or
                // transform.
                HOperatorSet.AreaCenter(Polygon, out Dist, out Z, out Value);
                if (GlobalVars.calibList.IndexOf(CalibSelectedIndex) == -1)
                {
                    result = Dist.D;
                    result = result * field + transform;
                }
                else
                {
                    HTuple val = GlobalVars.calibList[CalibSelectedIndex];
                    HOperatorSet.AffineTransPoint2d(val, Column, Row, out Value, out Z);
                    HOperatorSet.GenContourPolygonXld(out ContourCalib, Z, Value);
                    HOperatorSet.AreaCenterXld(ContourCalib, out Dist, out Z, out Value, out Y);
                    result = Dist.D;
                }
            }
        }
        //区域面积标定算法
        protected void AreaCalibrate(string CalibSelectedIndex, HObject region, out double result)
        {
            HObject ContourCalib, RegContour, ContourTransed;
            HTuple Area, Z, Value, Row, Column;
            // A null or empty region reports 0; otherwise the pixel area is scaled by
            // field/transform, or the border contour is mapped through the calibration and its
            // enclosed area is taken.
            if (region == null || region.CountObj() == 0)
            {
                result = 0;
            }
            else if (GlobalVars.calibList.IndexOf(CalibSelectedIndex) == -1)
            {
                HOperatorSet.AreaCenter(region, out Area, out Z, out Value);
                result = Area.D;
                result = result * field + transform;
            }
            else
            {
                HTuple val = GlobalVars.calibList[CalibSelectedIndex];
                HOperatorSet.GenContourRegionXld(region, out RegContour, "border");
                HOperatorSet.GetContourXld(RegContour, out Z, out Value);
                HOperatorSet.AffineTransPoint2d(val, Value, Z, out Value, out Z);
                HOperatorSet.GenContourPolygonXld(out ContourTransed, Z, Value);
                HOperatorSet.AreaCenterXld(ContourTransed, out Area, out Z, out Value, out Row);
                result = Area.D;
            }
        }
        //直线距离标定算法
        protected void LineCalibrate(string CalibSelectedIndex, HTuple r1, HTuple r2, HTuple c1, HTuple c2, out double result)
        {
            // The two endpoints are concatenated into two-element tuples so one calibrated
            // transform maps both, and the distance then uses the transformed pair.
            if (GlobalVars.calibList.IndexOf(CalibSelectedIndex) == -1)
            {
                HOperatorSet.DistancePp(r1, c1, r2, c2, out HTuple Dist);
                result = Dist.D;
                result = result * field + transform;
            }
            else
            {
                HOperatorSet.AffineTransPoint2d(GlobalVars.calibList[CalibSelectedIndex], c1.TupleConcat(c2),
                    r1.TupleConcat(r2), out HTuple Value, out HTuple Z);
                HOperatorSet.DistancePp(Z[0], Value[0], Z[1], Value[1], out HTuple Dist);
                result = Dist.D;
            }
        }
        //曲线距离标定算法
        protected void LineCalibrate(string CalibSelectedIndex, HObject lineContour, out double result)
        {
            // The curve length is the sum of the distances between consecutive contour points, for
            // example (0,0), (0,3), (4,3) gives 3+4=7; a single point sums to 0, so the
            // uncalibrated result is just transform.
            if (lineContour == null || lineContour.CountObj() == 0)
            {
                result = 0;
            }
            else
            {
                if (GlobalVars.calibList.IndexOf(CalibSelectedIndex) == -1)
                {
                    HOperatorSet.GetContourXld(lineContour, out HTuple Z, out HTuple Value);
                    result = 0;
                    for (int i = 1; i < Z.Length; i++)
                    {
                        HOperatorSet.DistancePp(Z[i - 1], Value[i - 1], Z[i], Value[i], out HTuple Dist);
                        result = result + Dist.D;
                    }
                    result = result * field + transform;
                }
                else
                {
                    HTuple val = GlobalVars.calibList[CalibSelectedIndex];
                    HOperatorSet.GetContourXld(lineContour, out HTuple Z, out HTuple Value);
                    HOperatorSet.AffineTransPoint2d(val, Value, Z, out Value, out Z);
                    result = 0;
                    for (int j = 1; j < Z.Length; j++)
                    {
                        HOperatorSet.DistancePp(Z[j - 1], Value[j - 1], Z[j], Value[j], out HTuple Dist);
                        result = result + Dist.D;
                    }
                }
            }
        }
        protected void RecordResult(double measure, HObject region)
        {
            Result.name = Name;                     //算子名字
            Result.type = "尺寸测量";                   //视觉检测类型
            Result.measure = measure;
            Result.outText = measure.ToString();
            // Both bounds are inclusive: with min 0 and max 100, a value of 100 is green and 100.5
            // is red.
            Result.quality = Result.measure >= min && Result.measure <= max; //结果合格与否
            Result.reg = region;                                 //结果区域
            Result.regColor = (Result.quality == true ? "green" : "red");
        }
        protected void RecordResult(string recoText, HObject region)
        {
            Result.name = Name;
            Result.type = "文字识别";
            Result.recoText = recoText;
            Result.outText = recoText;
            // Passes only on an exact match with OcrStd, so any difference in case or whitespace
            // fails.
            Result.quality = Result.recoText == OcrStd;
            Result.reg = region;
            Result.regColor = (Result.quality == true ? "green" : "red");
        }
        protected void RecordResult(bool result, string outText, HObject region)
        {
            Result.name = Name;
            Result.quality = result;
            Result.reg = region;
            Result.outText = outText;
            Result.type = "缺陷检测";
            Result.regColor = (Result.quality == true ? "green" : "red");
            // The passed quality is kept, but a null region relabels the result type as an error.
            if (region == null)
            {
                Result.type = "error";
            }
        }
        protected void RecordResult(Exception e)
        {
            // Only the name, quality, color, type and text are set; measure and reg keep whatever
            // the current Result already holds.
            Result.name = Name;
            Result.quality = false;
            Result.regColor = "red";
            Result.type = "error";
            Result.outText = String.Format("算子\"{0}\"计算失败", Name);
        }
        protected void RecordResult(double measure, bool result, string type, string outText, HObject regTemp)
        {
            // The caller supplies the type and text directly, and only the color is derived from
            // the quality flag.
            Result.name = Name;
            Result.type = type;
            Result.measure = measure;
            Result.quality = result;
            Result.outText = outText;
            Result.reg = regTemp;
            Result.regColor = Result.quality == true ? "green" : "red";
        }
    }
}
