/*
 * Shows images, regions and text in HALCON window controls, pauses for debug tracing, and supplies
 * image helpers: saving, picking the largest region, single-value RGB/HSV conversion, gray
 * conversion, rotation, ROI regions built from numbers or drawn by the user, and Bitmap-to-HALCON
 * conversion. The HWindowControl overloads call HOperatorSet directly, while the
 * HWindowPlusControl overloads hand the work to that control's own methods. Color, draw mode, line
 * width and font live on the HALCON window, so each call sets what it needs and leaves it set for
 * later drawing. DisplayStr and DisplayRegWithStr scale text offsets by ImagePart, which
 * DisplayImage sets.
 */
using Calculators;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Operators
{
    public class HalconUtils
    {
        /// <summary>
        /// Sets the window's default drawing state (blue outlines one pixel wide) and clears it.
        /// TraceDebug later restores the same "margin" draw mode after its own drawing.
        /// </summary>
        public static void InitWindow(HWindowControl ctrlWindow)
        {
            HOperatorSet.SetColor(ctrlWindow.HalconWindow, "blue");
            HOperatorSet.SetDraw(ctrlWindow.HalconWindow, "margin");
            HOperatorSet.SetLineWidth(ctrlWindow.HalconWindow, 1);
            HOperatorSet.ClearWindow(ctrlWindow.HalconWindow);
        }
        /// <summary>
        /// Same setup with values chosen by the caller. The settings stay on the HALCON window
        /// until another call changes them, so they apply to every later region or text display
        /// that does not set its own.
        /// </summary>
        public static void InitWindow(HWindowControl ctrlWindow,string color,string drawType,int lineWidth)
        {
            HOperatorSet.SetColor(ctrlWindow.HalconWindow, color);
            HOperatorSet.SetDraw(ctrlWindow.HalconWindow, drawType);
            HOperatorSet.SetLineWidth(ctrlWindow.HalconWindow, lineWidth);
            HOperatorSet.ClearWindow(ctrlWindow.HalconWindow);
        }


        //显示全图
        public static void DisplayImage(HWindowControl ctrlWindow, HObject image,bool isClear)
        {
            try
            {
                // A null image and an image tuple holding no objects both end in the same "No
                // Image" text, drawn after clearing the window whatever isClear says.
                if (image == null)
                {
                    HalconUtils.DisplayStr(ctrlWindow, "No Image", 30, 10,true);
                    return;
                }
                HTuple Objnum;
                HOperatorSet.CountObj(image, out Objnum);
                if (Objnum<=0)
                {
                    HalconUtils.DisplayStr(ctrlWindow, "No Image", 30, 10,true);
                    return;
                }
                // The rectangle keeps its default origin (0,0), so the image sits at the top-left
                // of the window and any unused area lies to its right or below it.
                Rectangle rectangle = new Rectangle();
                double ratio = 0;
                HTuple width, height;
                HOperatorSet.GetImageSize(image, out width, out height);
                // The image part keeps the window's aspect ratio. The smaller of the two
                // window/image ratios fits the whole image, and the other side of the part is
                // stretched to fill the window. Example: a 2000x1000 image in a 640x480 window
                // gives ratioX = 0.32 and ratioY = 0.48, so the part is 2000 wide and 480 / 0.32 =
                // 1500 high.
                double ratioX = ((double)ctrlWindow.Width) / (width.I);
                double ratioY = ((double)ctrlWindow.Height) / (height.I);
                if (ratioX > ratioY)
                {
                    ratio = ratioY;
                    rectangle.Width = (int)(ctrlWindow.Width / ratio);
                    rectangle.Height = (int)height;
                }
                else
                {
                    ratio = ratioX;
                    rectangle.Width = (int)width;
                    rectangle.Height = (int)(ctrlWindow.Height / ratio);
                }
                // Setting ImagePart maps image coordinates to window pixels. DisplayStr and
                // DisplayRegWithStr later read its width to turn window offsets into image
                // coordinates, so it must be set before text is placed.
                ctrlWindow.ImagePart = rectangle;
                // Without clearing, the image is drawn over whatever the window already shows.
                if (isClear)
                    HOperatorSet.ClearWindow(ctrlWindow.HalconWindow);
                HOperatorSet.DispObj(image, ctrlWindow.HalconWindow);          //显示图片

            }
            catch (Exception ex)
            {
                // Any HALCON error during sizing or display becomes an on-screen message instead
                // of reaching the caller.
                HalconUtils.DisplayStr(ctrlWindow, "Disp Image error", 30, 10, true);
            }
        }

        //显示全图
        public static void DisplayImage(HWindowPlusControl ctrlWindow, HObject image,bool isClear)
        {
            // Display and fitting are left to the control's own dispImage, and the last argument
            // is always passed as true here.
            ctrlWindow.dispImage(image,isClear,true);
        }

        //显示Roi
        public static void DisplayReg(HWindowControl ctrlWindow, HObject reg, bool isClear, string color = "blue", int lineWidth = 1)
        {
            try
            {
                // An empty region tuple returns at once: nothing is drawn, and the window is not
                // cleared even when isClear is true.
                HTuple Objnum;
                HOperatorSet.CountObj(reg, out Objnum);
                if (Objnum <= 0)
                {
                    return;
                }
                // Line width and color are set before drawing and stay on the window afterwards.
                // The draw mode is not touched, so the region appears as outline or fill according
                // to whatever mode was last set (margin after InitWindow).
                HOperatorSet.SetLineWidth(ctrlWindow.HalconWindow, lineWidth);
                HOperatorSet.SetColor(ctrlWindow.HalconWindow, color);  //允许用户定义图形属性，如颜色，绘图模式等 
                if (isClear)
                    HOperatorSet.ClearWindow(ctrlWindow.HalconWindow);
                HOperatorSet.DispRegion(reg, ctrlWindow.HalconWindow);      //显示区域
            }
            catch (Exception ex)
            {
                // Unlike DisplayImage, the error text is written without clearing, so it lands on
                // top of what is already shown.
                DisplayStr(ctrlWindow, "Disp reg error!", 30, 10,false);
            }
        }

        //显示Roi
        public static void DisplayReg(HWindowPlusControl ctrlWindow, HObject reg, bool isClear, string color = "default", int lineWidth = 1)
        {
            // Color defaults to "default" here and is handed to the control as it is, together
            // with the line width.
            ctrlWindow.dispReg(reg, isClear, color, lineWidth);
        }


        //显示文本
        public static void DisplayStr(HWindowControl ctrlWindow, string str, int x, int y, bool isClear, string color = "blue", int fontSize = 12)
        {
            HOperatorSet.SetColor(ctrlWindow.HalconWindow, color);  //允许用户定义图形属性，如颜色，绘图模式等   
            // The font is built as "-mono-<size>-"; with the default size 12 this is "-mono-12-".
            HOperatorSet.SetFont(ctrlWindow.HalconWindow, string.Format("-{0}-{1}-", "mono", fontSize)); //设置字符形式 
            if (isClear)
                HOperatorSet.ClearWindow(ctrlWindow.HalconWindow);
            // imgScale turns window pixels into image units: an ImagePart 2000 wide in a
            // 640-pixel-wide window gives 3.125. Only the width ratio is used for both axes, which
            // works because DisplayImage keeps the part's aspect ratio equal to the window's.
            double imgScale = ctrlWindow.ImagePart.Width / (1.0 * ctrlWindow.Width);
            // str must not be null, since Split is called on it. Each '\n' starts a new text line.
            string[] strs = str.Split('\n');
            for (int i = 0; i < strs.Length; i++)
            {
                HOperatorSet.SetTposition(ctrlWindow.HalconWindow, (x + i * fontSize) * imgScale, y * imgScale);//显示文字区域
                HOperatorSet.WriteString(ctrlWindow.HalconWindow, strs[i]);              //显示文字内容
            }
        }
        //显示文本
        public static void DisplayStr(HWindowPlusControl ctrlWindow, string str, int x, int y, bool isClear, string color = "default", int fontSize = 12)
        {
            // Clearing, scaling and all drawing are left to the control's dispStr.
            ctrlWindow.dispStr(str,x,y,isClear,color,fontSize);
        }
        
        //显示区域与字符
        public static void DisplayRegWithStr(HWindowControl ctrlWindow, HObject obj, string str, bool isClear, string color = "blue", string local = "upper_left")
        {
            // A null or empty object, or null text, returns before anything is drawn or cleared.
            if (obj==null || obj.CountObj()==0 || str == null)
            { return; }
            HOperatorSet.SetColor(ctrlWindow.HalconWindow, color);  //允许用户定义图形属性，如颜色，绘图模式等   
            HOperatorSet.SetFont(ctrlWindow.HalconWindow, string.Format("-{0}-{1}-", "mono", 12)); //设置字符形式 
            if (isClear)
                HOperatorSet.ClearWindow(ctrlWindow.HalconWindow);
            HTuple upperLeftRow, upperLeftCol, lowerRightRow, lowerRightCol;
            // The bounding box of obj, in image coordinates, anchors the label.
            HOperatorSet.SmallestRectangle1(obj, out upperLeftRow, out upperLeftCol, out lowerRightRow, out lowerRightCol);
            // This is the same width-based scale as in DisplayStr, so the label offset below stays
            // 15 window pixels at any zoom.
            double imgScale = ctrlWindow.ImagePart.Width / (1.0 * ctrlWindow.Width);
            // obj is drawn with the color just set and with whatever draw mode the window
            // currently has.
            obj.DispObj(ctrlWindow.HalconWindow);
            // Only "upper_left" and "upper_right" place the text; any other value of local draws
            // obj with no label.
            if (local == "upper_left")
            {
                // The label starts 15 window pixels above the box's top edge, at its left column.
                // For example, top row 200 with imgScale 3.125 puts it at row 153.125.
                HOperatorSet.SetTposition(ctrlWindow.HalconWindow, upperLeftRow - 15 * imgScale, upperLeftCol);//显示文字区域
                HOperatorSet.WriteString(ctrlWindow.HalconWindow, str);
            }
            else if (local == "upper_right")
            {
                // Same row as the upper_left case, but starting at the box's right column.
                HOperatorSet.SetTposition(ctrlWindow.HalconWindow, upperLeftRow - 15 * imgScale, lowerRightCol);//显示文字区域
                HOperatorSet.WriteString(ctrlWindow.HalconWindow, str);
            }
        }

        //显示区域与字符
        public static void DisplayRegWithStr(HWindowPlusControl ctrlWindow, HObject obj, string str, bool isClear, string color = "default", string local = "upper_left")
        {
            // The font is set on the control's underlying HalconWindow here, because only the
            // object, text, clear flag, color and position are passed on to dispRegWithStr.
            HOperatorSet.SetFont(ctrlWindow.HalconWindow, string.Format("-{0}-{1}-", "mono", 12)); //设置字符形式 
            ctrlWindow.dispRegWithStr(obj,str,isClear,color,local);

        }

        //debug程序追踪
        public static void TraceDebug(HWindowControl window, HObject obj, int time, bool isClear, string draw = "blue")
        {
            // A null window returns at once, so no display and no pause happen.
            if (window == null)
            {
                return;
            }
            else
            {
                if(isClear)
                {
                    window.HalconWindow.ClearWindow();
                }
                // The draw parameter becomes the window's draw mode for this one display, and the
                // line below resets it to "margin".
                HOperatorSet.SetDraw(window.HalconWindow, draw);
                obj.DispObj(window.HalconWindow);
                // 显示后，将窗口的绘图设置恢复成默认的
                HOperatorSet.SetDraw(window.HalconWindow, "margin");
                // Blocks the calling thread for time milliseconds so the displayed step stays
                // visible before the program goes on.
                Thread.Sleep(time);
            }
        }

        //debug程序追踪
        public static void TraceDebug(HWindowControl window, string obj, int x, int y, int time, bool isClear)
        {
            if (window == null)
            {
                return;
            }
            else
            {
                if (isClear)
                {
                    window.HalconWindow.ClearWindow();
                }
                // DisplayStr clears again when isClear is true. It leaves the window's color red
                // and its font at size 14 afterwards, because the restore below resets only the
                // draw mode.
                HalconUtils.DisplayStr(window, obj, x, y, isClear, "red", 14);
                // 显示后，将窗口的绘图设置恢复成默认的
                HOperatorSet.SetDraw(window.HalconWindow, "margin");
                Thread.Sleep(time);
            }
        }

        //debug程序追踪
        public static void TraceDebug(HWindowPlusControl window, HObject obj, int time, bool isClear = false, string draw = "default")
        {
            if (window == null)
            {
                return;
            }
            else
            {
                if (isClear)
                {
                    window.HalconWindow.ClearWindow();
                }
                // Color is fixed to "default" and line width to 1, while draw is passed on as
                // given.
                window.dispObj(obj, isClear, "default", 1, draw);
                Thread.Sleep(time);
            }
        }

        //debug程序追踪
        public static void TraceDebug(HWindowPlusControl window, string obj, int x, int y, int time, bool isClear)
        {
            if (window == null)
            {
                return;
            }
            else
            {
                if (isClear)
                {
                    window.HalconWindow.ClearWindow();
                }
                // The text goes through the control's dispMessage in red, with x and y handed over
                // unchanged.
                window.dispMessage(obj, x, y,"red");
                // 显示后，将窗口的绘图设置恢复成默认的
                HOperatorSet.SetDraw(window.HalconWindow, "margin");
                // This is the same blocking pause as in the other TraceDebug overloads.
                Thread.Sleep(time);
            }
        }

        //图像另存为
        public static bool SaveImg(string path, HObject img)
        {
            try
            {
                // The file format is the path's extension without its dot, so "out/part.tiff"
                // gives "tiff". The fill value 0 is used for pixels outside the image domain.
                HOperatorSet.WriteImage(img, System.IO.Path.GetExtension(path).Replace(".", ""), 0, path);
                return true;
            }
            catch (Exception ex)
            {
                // Any write error is reported only as false, and the exception itself is dropped.
                return false;
            }

        }

        /// <summary>
        /// RegOut receives either the largest connected part of RegIn or, when CalMax is false, the
        /// union of all of RegIn. AreaValue receives its area in pixels.
        /// </summary>
        public static void GetArea(HObject RegIn, bool CalMax, bool CalCluster, out int AreaValue, out HObject RegOut)
        {
            HObject RegUnion, RegionClosing, RegionMax;
            if (CalMax)//是否计算最大区域
            {
                // With clustering, all input regions are merged and closed with a circle of radius
                // 3.5, so fragments only a few pixels apart join into one component before the
                // largest is chosen.
                if (CalCluster)//是否进行集群
                {
                    HOperatorSet.Union1(RegIn, out RegUnion);
                    HOperatorSet.ClosingCircle(RegUnion, out RegionClosing, 3.5);
                }
                else
                    RegionClosing = RegIn;

                // Connection splits the result into components, and "max_area" with 100 keeps the
                // component with the largest area.
                HOperatorSet.Connection(RegionClosing, out RegUnion);
                HOperatorSet.SelectShapeStd(RegUnion, out RegionMax, "max_area", 100);
                // Intersecting with RegIn removes the pixels that the closing added. RegOut
                // therefore holds only original pixels, limited to the chosen cluster.
                HOperatorSet.Intersection(RegionMax, RegIn, out RegionMax);
            }
            else
                HOperatorSet.Union1(RegIn, out RegionMax);
            HTuple Area, Row, Col;
            HOperatorSet.AreaCenter(RegionMax, out Area, out Row, out Col);
            RegOut = RegionMax;
            // When RegionMax holds no object, AreaCenter returns an empty tuple, so AreaValue
            // falls back to 0 instead of reading a missing element.
            AreaValue = Area.Length > 0 ? Area.I : 0;
        }
        /// <summary>
        /// RGB图像转HSV
        /// </summary>
        /// <param name="R"></param>
        /// <param name="G"></param>
        /// <param name="B"></param>
        /// <param name="H"></param>
        /// <param name="S"></param>
        /// <param name="V"></param>
        public static void RgbToHsv(HTuple R, HTuple G, HTuple B, out HTuple H, out HTuple S, out HTuple V)
        {
            // Inputs are single values on a 0..255 scale, and all three outputs use that scale
            // too. Each of hue's six 60-degree sectors spans 42.5 = 255 / 6 units.
            HTuple max = new HTuple(R, G, B).TupleMax();
            HTuple min = new HTuple(R, G, B).TupleMin();
            HTuple sub = max - min;
            V = max;
            // Gray input, where max equals min, keeps H and S at 0 and also avoids dividing by
            // zero below.
            H = S = 0;
            if (max.I != min.I)
            {
                // Saturation is the spread relative to the maximum, scaled to 255. For R=255, G=0,
                // B=128 this is 255 * 255 / 255 = 255.
                S = 255 * sub / (1.0 * max);
                // When several channels share the maximum, red is checked first, then green. Green
                // as the largest puts hue around 85 (pure green), and blue around 170.
                if (max.I == R.I)
                {
                    // With red largest and blue above green, hue is shifted by 6 sectors so it
                    // stays positive. R=255, G=0, B=128 gives 42.5 * (6 - 128/255) = 233.67,
                    // rounded to 234.
                    if (G.I >= B.I)
                        H = 42.5 * (G - B) / (1.0 * sub);
                    else if (B.I > G.I)
                        H = 42.5 * (6 + (G - B) / (1.0 * sub));
                }
                else if (max.I == G.I)
                    H = 42.5 * (2 + (B - R) / (1.0 * sub));
                else if (max.I == B.I)
                    H = 42.5 * (4 + (R - G) / (1.0 * sub));
            }

            H = H.TupleRound();
            S = S.TupleRound();
            V = V.TupleRound();
        }

        /// <summary>
        /// HSV转RGB
        /// </summary>
        /// <param name="H"></param>
        /// <param name="S"></param>
        /// <param name="V"></param>
        /// <param name="R"></param>
        /// <param name="G"></param>
        /// <param name="B"></param>
        public static void HsvToRgb(HTuple H, HTuple S, HTuple V, out HTuple R, out HTuple G, out HTuple B)
        {
            // All channels start at V, so zero saturation returns gray with R = G = B = V, without
            // rounding.
            R = B = G = V;
            // Hue goes from the 0..255 scale to whole degrees, so 85 becomes 120. Rounding here
            // limits hue to one-degree steps.
            H = (H * 360 / 255.0).TupleRound();
            S /= 255.0;
            if (S.D != 0)
            {
                // div is the 60-degree sector 0..5 and rem the fraction within it. The % 6 folds
                // 360 degrees (H = 255) back into sector 0, which is red.
                HTuple div = (H / 60.0).TupleInt() % 6;
                HTuple rem = H / 60.0 - (H / 60.0).TupleInt();
                // Example: H=85, S=255, V=200 gives 120 degrees, which is sector 2 with rem 0. The
                // div == 2 branch then yields R = 0, G = 200, B = 0.
                if (div.I == 0)//mod为0
                {
                    R = V;
                    G = V * (1 - S * (1 - rem));
                    B = V * (1 - S);
                }
                else if (div.I == 1)//mod为1
                {
                    R = V * (1 - S * rem);
                    G = V;
                    B = V * (1 - S);
                }
                else if (div.I == 2)//mod为2
                {
                    R = V * (1 - S);
                    G = V;
                    B = V * (1 - S * (1 - rem));
                }
                else if (div.I == 3)//mod为3
                {
                    R = V * (1 - S);
                    G = V * (1 - S * rem);
                    B = V;

                }
                else if (div.I == 4)//mod为4
                {
                    R = V * (1 - S * (1 - rem));
                    G = V * (1 - S);
                    B = V;

                }
                else if (div.I == 5)//mod为5
                {
                    R = V;
                    G = V * (1 - S);
                    B = V * (1 - S * rem);
                }
                // Rounding happens only on this path; the gray result keeps V exactly as it was
                // given.
                R = R.TupleRound();
                G = G.TupleRound();
                B = B.TupleRound();
            }

        }

        public static void ImageToGray(HObject image,out HObject gray)
        {
            HTuple Channels;
            HOperatorSet.CountChannels(image, out Channels);
            // A single-channel image is handed back as the same object, so gray and image refer to
            // one HObject and clearing either affects both.
            if((int)Channels==1)
            {
                gray = image;
                return;
            }
            else
            {
                // Any other channel count goes to Rgb1ToGray.
                HOperatorSet.Rgb1ToGray(image, out gray);
            }
        }

        public static void ImageRotate(HObject image, out HObject rotateImage, HTuple center_X, HTuple center_Y, HTuple deg)
        {
            HTuple homMat2d;
            HOperatorSet.HomMat2dIdentity(out homMat2d);
            // HALCON's Px and Py are row and column, so center_X acts as the row and center_Y as
            // the column of the pivot. deg is given in degrees and converted to radians.
            HOperatorSet.HomMat2dRotate(homMat2d, deg.TupleRad(), center_X, center_Y, out homMat2d);
            // "false" keeps the output the same size as the input, so content rotated out of the
            // frame is cut off.
            HOperatorSet.AffineTransImage(image, out rotateImage, homMat2d, "constant", "false");
        }
        public static void ImageRotate(HObject image,HObject region, out HObject rotateImage, HTuple deg)
        {
            HTuple center_X,center_Y,area,homMat2d;
            // The pivot is the region's center of gravity. AreaCenter returns the row into
            // center_Y and the column into center_X, and they are then passed in that row, column
            // order.
            HOperatorSet.AreaCenter(region, out area, out center_Y, out center_X);
            HOperatorSet.HomMat2dIdentity(out homMat2d);
            HOperatorSet.HomMat2dRotate(homMat2d, deg.TupleRad(), center_Y,center_X , out homMat2d);
            HObject imgR;
            HOperatorSet.AffineTransImage(image, out imgR, homMat2d, "constant", "false");
            HObject regR;
            // The region is moved with the same matrix, so it still covers the same content after
            // rotation.
            HOperatorSet.AffineTransRegion(region, out regR, homMat2d, "constant");
            // The result's domain is limited to the rotated region.
            HOperatorSet.ReduceDomain(imgR, regR, out rotateImage); 
        }


        /// <summary>
        /// Load ROI from parameter
        /// </summary>
        /// <param name="type">ROI type</param>
        /// <param name="Y"></param>
        /// <param name="X"></param>
        /// <param name="H">Height</param>
        /// <param name="W">Width</param>
        /// <param name="R">Radius</param>
        public static HObject LoadROI(BaseRegion.RegionType type, int Y, int X, int H, int W, int R) {
            try
            {
                HObject pRegion = null;
                // Every generator below receives X as the row and Y as the column.
                switch (type)
                {
                    case BaseRegion.RegionType.CIRCLE:
                        // H is the radius here; W and R are not used.
                        HOperatorSet.GenCircle(out pRegion, X, Y, H);
                        break;
                    case BaseRegion.RegionType.RING:
                        HObject tmp;
                        HOperatorSet.GenCircle(out tmp, X, Y, W);
                        HObject tmp2;
                        HOperatorSet.GenCircle(out tmp2, X, Y, H);
                        // The ring is the circle of radius H minus the circle of radius W, so W is
                        // the inner and H the outer radius. W at or above H leaves an empty
                        // region.
                        HOperatorSet.Difference(tmp2, tmp, out pRegion);
                        break;
                    case BaseRegion.RegionType.RECTANGLE:
                        // W extends the rows and H the columns: X=10, Y=20, W=100, H=50 spans rows
                        // 10..110 and columns 20..70.
                        HOperatorSet.GenRectangle1(out pRegion,X,Y,W+X,H+Y);
                        break;
                    case BaseRegion.RegionType.SQUARE:
                        // The square is centered on (X, Y) with half side H: X=50, Y=50, H=10
                        // spans rows and columns 40..60.
                        HOperatorSet.GenRectangle1(out pRegion, X - H, Y - H, H + X, H + Y);
                        break;
                    case BaseRegion.RegionType.ARC:
                        HObject arc;
                        // The arc has radius R around (X, Y) and runs from angle W to angle H,
                        // both in degrees and converted to radians. It is drawn in the "positive"
                        // direction with resolution 1, and the contour is then filled into a
                        // region.
                        HOperatorSet.GenCircleContourXld(out arc, X, Y, R, new HTuple(W).TupleRad(), new HTuple(H).TupleRad(), "positive", 1);
                        HOperatorSet.GenRegionContourXld(arc, out pRegion, "filled");
                        break;
                }

                // Types without a case leave pRegion null, which is also what the catch returns on
                // failure.
                return pRegion;
            }
            catch (Exception ex) { 
            return null;
        }
    }

        /// <summary>
        /// Draw ROI from HWindow
        /// </summary>
        /// <param name="type">ROI type</param>
        public static HObject DrawROI(BaseRegion.RegionType type, HWindow window)
        {
            try
            {
                HObject pRegion;
                switch (type)
                {
                    // Each Draw operator waits until the user finishes drawing in the window, and
                    // then the matching region is generated from the returned values.
                    case BaseRegion.RegionType.CIRCLE:
                        HTuple r0, c0, r;
                        HOperatorSet.DrawCircle(window, out r0, out c0, out r);
                        HOperatorSet.GenCircle(out pRegion, r0, c0, r);
                        break;
                    case BaseRegion.RegionType.RECTANGLE:
                        HTuple row1, column1, row2, column2;
                        HOperatorSet.DrawRectangle1(window, out row1, out column1, out row2, out column2);
                        HOperatorSet.GenRectangle1(out pRegion, row1, column1, row2, column2);
                        break;
                    case BaseRegion.RegionType.ELLIPSE:
                        HTuple a1;
                        HTuple a2;
                        // r0, c0 and r are declared in the CIRCLE case, but the whole switch
                        // shares one scope, so they are reused here. For the ellipse and the
                        // rotated rectangle, r holds the orientation angle, and a1, a2 or l1, l2
                        // are the two half lengths.
                        HOperatorSet.DrawEllipse(window, out r0, out c0, out r, out a1, out a2);
                        HOperatorSet.GenEllipse(out pRegion, r0, c0, r, a1, a2);
                        break;
                    case BaseRegion.RegionType.RECTANGLE2:
                        HTuple l1;
                        HTuple l2;
                        HOperatorSet.DrawRectangle2(window, out r0, out c0, out r, out l1, out l2);
                        HOperatorSet.GenRectangle2(out pRegion, r0, c0, r, l1, l2);
                        break;
                    case BaseRegion.RegionType.REGION:
                        // Free-form region drawn directly by the user.
                        HOperatorSet.DrawRegion(out pRegion, window);
                        break;
                    default:
                        // Other types return null without waiting for input.
                        pRegion = null;
                        break;
                }

                return pRegion;
            }
            catch (Exception ex)
            {
                // A failed or interrupted drawing also gives null, so callers have to check for
                // it.
                return null;
            }
        }


        /// <summary>
        /// Convert Bitmap to HImage
        /// </summary>
        /// <param name="bitmap">convert bitmap</param>
        /// <returns></returns>
        public static HObject ConvertToHalcon(Bitmap bitmap)
        {
            // A null bitmap returns null before anything is locked.
            if (bitmap == null)
            {
                return null;
            }
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            HObject image;
            // image starts as an empty object and is replaced in the branch that matches the pixel
            // format.
            HOperatorSet.GenEmptyObj(out image);
            try
            {
                // Each branch locks the bits read-only, builds the HALCON image from Scan0 and
                // unlocks again. The 24-bit, 8-bit and fallback branches name their lock format
                // explicitly, while the others lock with the bitmap's own format.
                if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb) //RGB
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                        System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    // Bitmap memory stores 24-bit pixels as blue, green, red, hence "bgr". Its rows
                    // are padded to a multiple of 4 bytes.
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgr", bitmap.Width,
                                                     bitmap.Height, 4, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }
                else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed) //灰度
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                        System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    // An 8-bit indexed bitmap is taken as gray values, and its palette is not
                    // applied. Its rows are Stride bytes long, so the padding is cut off.
                    HOperatorSet.GenImage1(out image, "byte", BitmapData.Stride, bitmap.Height, BitmapData.Scan0);
                    // Example: a bitmap 1001 pixels wide has Stride 1004, so the image is made
                    // 1004 wide and then cropped to columns 0..1000.
                    HOperatorSet.CropRectangle1(image, out image, 0, 0, bitmap.Height - 1, bitmap.Width - 1);
                    bitmap.UnlockBits(BitmapData);
                }
                else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    // Each pixel takes four bytes in blue, green, red, alpha order. "bgrx" skips
                    // the fourth byte, so alpha is dropped, and 32-bit rows never need padding.
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgrx", bitmap.Width,
                                                     bitmap.Height, 0, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }
                else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format16bppRgb555)
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgr555", bitmap.Width,
                                                     bitmap.Height, 0, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }
                else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format16bppArgb1555)
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgr5551", bitmap.Width,
                                                     bitmap.Height, 0, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }
                else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format16bppRgb565)
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgr565", bitmap.Width,
                                                     bitmap.Height, 0, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }
                else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb)
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgr48", bitmap.Width,
                                                     bitmap.Height, 0, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }
                else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb)
                {
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgr64", bitmap.Width,
                                                     bitmap.Height, 0, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }
                else
                {
                    // Formats not listed above are locked as 24-bit, so their pixels come as 3-byte
                    // bgr in rows padded to 4 bytes.
                    System.Drawing.Imaging.BitmapData BitmapData =
                        bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                        System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    HOperatorSet.GenImageInterleaved(out image, BitmapData.Scan0, "bgr", bitmap.Width,
                                                     bitmap.Height, 4, "byte", 0, 0, 0, 0, -1, 0);
                    bitmap.UnlockBits(BitmapData);
                }

                // image holds the converted result; if any branch throws, the catch returns null
                // instead.
                return image;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

    }
}
