/*
 * Extends the window control with mouse-driven panning and zooming, a right-click menu that refits
 * the image, a live pixel-colour readout, and helpers that draw images, regions, objects and text.
 * All drawing goes through the inherited HalconWindow and ImagePart. The image helpers remember
 * the last image in _image, so panning, zooming, resizing and the reset menu can redraw it after
 * ImagePart changes. Helpers that take a colour, line width or fill mode apply them for one call
 * and then restore the defaults stored by InitWindow. The mouse handlers act only when AutoEvent
 * is on, except the colour sample, which is taken on every move.
 */
using Calculators;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Operators
{
    /// <summary>
    /// Halcon的窗口拓展控件
    /// 基本可作为系统默认Halcon窗体控件
    /// </summary>
    public class HWindowPlusControl : HWindowControl
    {
        #region 字段
        /// <summary>
        /// 自动触发事件
        /// 鼠标触发显示图像
        /// </summary>
        public bool AutoEvent { get; set; }

        /// <summary>
        /// 是否自动显示鼠标所在位置的RGB值
        /// </summary>
        public bool AutoMouseRGB { get; set; }

        /// <summary>
        /// 图像显示位置同Picturebox
        /// </summary>
        public ContentAlignment PictureAlignment { get; set; }

        /// <summary>
        /// Window point where the left button went down. imageMove measures each drag step from
        /// this point, and the point is not updated while the drag goes on.
        /// </summary>
        private double mouseX;
        private double mouseY;

        /// <summary>
        /// Only the dispImage overloads set this, and clear disposes it, so callers should not use
        /// the object they passed in after calling clear.
        /// </summary>
        private HObject _image; // 界面显示的图像

        // InitWindow()'s defaults, so dispReg and dispObj restore valid settings before any InitWindow.
        private string defaultColor = "blue";
        private int defaultLineWidth = 1;
        private string defaultDraw = "margin";
        /// <summary>
        /// Last colour sample taken on a mouse move. Until the first move it holds three null
        /// entries.
        /// </summary>
        private HTuple[] mouseRgb = new HTuple[3];

        /// <summary>
        /// Shown on right-click. Its single item refits the stored image to the control.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip menus;
        private System.Windows.Forms.ToolStripMenuItem itemImageReset;
        private System.ComponentModel.IContainer components;
        #endregion
        #region 自定义事件

        /// <summary>
        /// Raised after a wheel zoom or a left-drag pan has changed ImagePart and redrawn the
        /// image.
        /// </summary>
        public event EventHandler OnWindowControlled;
        /// <summary>
        /// Raised by each dispImage overload after the image is drawn but before flushing is turned
        /// back on, so anything handlers draw appears together with the image.
        /// </summary>
        public event EventHandler OnWindowImageDisplay;
        #endregion
        #region 构造
        /// <summary>
        /// Builds the context menu and hooks up the Resize handler. The colour, fill and line-width
        /// defaults keep their field values until InitWindow is called.
        /// </summary>
        public HWindowPlusControl()
        {
            //Initialize Halcon Windows Control
            InitializeComponent();
        }
        #endregion
        #region 初始化窗口

        /// <summary>
        /// 窗口初始化，指定默认Color、Dispkind和LineWidth
        /// </summary>
        /// <param name="color">颜色</param>
        /// <param name="drawType">填充方式</param>
        /// <param name="lineWidth">线条宽度</param>
        public void InitWindow(string color, string drawType, int lineWidth)
        {
            //设置窗口默认显示颜色
            defaultColor = color;
            defaultDraw = drawType;
            defaultLineWidth = lineWidth;

            // The values are stored before they are applied, so dispReg, dispObj and dispStr can
            // restore them after a one-off setting. Clearing comes last, so any shown image
            // disappears until it is redrawn.
            HOperatorSet.SetColor(HalconWindow, color);
            HOperatorSet.SetDraw(HalconWindow, drawType);
            HOperatorSet.SetLineWidth(HalconWindow, lineWidth);
            HOperatorSet.ClearWindow(HalconWindow);
        }

        /// <summary>
        /// 窗口初始化，将默认显示设置为蓝色边框,线宽为1
        /// </summary>
        public void InitWindow()
        {
            //设置窗口默认显示颜色
            defaultColor = "blue";
            defaultDraw = "margin";
            defaultLineWidth = 1;

            // These match the field initializers, so calling this after the other overload returns
            // the window to blue margin drawing with width 1.
            HOperatorSet.SetColor(HalconWindow, defaultColor);
            HOperatorSet.SetDraw(HalconWindow, defaultDraw);
            HOperatorSet.SetLineWidth(HalconWindow, defaultLineWidth);
            HOperatorSet.ClearWindow(HalconWindow);
        }
        #endregion
        #region 自定义事件及方法
        protected override void OnHMouseDown(HMouseEventArgs e)
        {
            // A left press starts a pan only when AutoEvent is on and an image is stored. The
            // SizeAll cursor set here is the drag marker that OnHMouseUp looks for.
            if (AutoEvent && e.Button == MouseButtons.Left && _image!=null)
            {                
                mouseX = e.X;
                mouseY = e.Y;

                if (getCursor() != Cursors.SizeAll)
                {
                    setCursor(Cursors.SizeAll);
                }              
            }

            if (AutoEvent && e.Button == MouseButtons.Right)
            {
                // MousePosition is in screen coordinates, which this Show overload expects. The
                // menu needs only AutoEvent and appears even when no image is stored.
                menus.Show(MousePosition.X, MousePosition.Y);
            }

            base.OnHMouseDown(e);
        }

        protected override void OnHMouseWheel(HMouseEventArgs e)
        {
            if (AutoEvent && e.Button == MouseButtons.None && _image !=null)
            {
                // One wheel notch of 120 gives 1.1, so the part grows by 10% and the image looks
                // smaller; -120 gives 0.9 and zooms in. Holding any button while turning the wheel
                // blocks the zoom.
                double _scvalue = e.Delta / 1200.0 + 1;                
                imageScale(e.X, e.Y, _scvalue);

                if (OnWindowControlled != null)
                    OnWindowControlled(this, e);
            }
            base.OnHMouseWheel(e);
        }

        /// <summary>
        /// 鼠标按下后显示图像并移动图像
        /// </summary>
        /// <param name="e"></param>
        protected override void OnHMouseMove(HMouseEventArgs e)
        {
            // Each move shifts the part by the whole distance from the press point, not from the
            // previous move event.
            if (AutoEvent&& e.Button == MouseButtons.Left && _image != null)
            {
                imageMove(mouseX, mouseY, e.X, e.Y);
                
                if (OnWindowControlled != null)
                    OnWindowControlled(this, e);
            }
            // This runs on every move regardless of AutoEvent, so the sample and the AutoMouseRGB
            // overlay work even with panning disabled.
            mouseRgb = getMousePositionRGB(e.X,e.Y);
            base.OnHMouseMove(e);
        }

        protected override void OnHMouseUp(HMouseEventArgs e)
        {
            // Releasing any button restores the default cursor if a pan left SizeAll showing. With
            // AutoEvent off the cursor is left as it is.
            if(AutoEvent && getCursor() == Cursors.SizeAll )
            {
                setCursor(Cursors.Default);                
            }          
            base.OnHMouseUp(e);
        }

        /// <summary>
        /// 窗口中点击位置为图像中对应的点
        /// </summary>
        /// <param name="oriX"></param>
        /// <param name="oriY"></param>
        /// <param name="desX"></param>
        /// <param name="desY"></param>
        void imageMove(double oriX, double oriY, double desX, double desY)
        {
            Rectangle _part = ImagePart;
            // The part moves opposite to the mouse, so the image follows the cursor. For example,
            // a drag 30 pixels to the right lowers the part's X by 30. Convert.ToInt32 rounds each
            // distance to the nearest integer.
            int _dis_X = Convert.ToInt32(desX - oriX);
            int _dis_Y = Convert.ToInt32(desY - oriY);

            _part.X += -_dis_X;
            _part.Y += -_dis_Y;

            // Assigning ImagePart sets the visible area. dispImage then clears the window and
            // redraws only the stored image, so earlier overlays are lost.
            ImagePart = _part;
            dispImage();
        }
        /// <summary>
        /// 改变当前窗口矩形，由此控制显示部分内容
        /// </summary>
        /// <param name="mouseX"></param>
        /// <param name="mouseY"></param>
        /// <param name="delta"></param>
        void imageScale(double mouseX, double mouseY, double delta)
        {
            Rectangle _part = ImagePart;
            int _part_w=  (int)Math.Round(_part.Width * delta);
            int _part_h=  (int)Math.Round(_part.Height * delta);
            // X and Y are chosen so the point under the mouse stays in place. For example, part
            // (0,0) of size 640x480 with the mouse at (100,50) and delta 1.1 becomes 704x528 at
            // (-10,-5). Column 100 sits 15.625% across the part both before and after.
            int _part_x=(int)Math.Round(( _part.X) * delta- mouseX * delta+ mouseX);
            int _part_y= (int)Math.Round((_part.Y) * delta - mouseY * delta + mouseY);

            _part.X = _part_x;
            _part.Y = _part_y;
            _part.Width = _part_w;
            _part.Height = _part_h;

            ImagePart = _part;
            dispImage();
        }

        /// <summary>
        /// 实时获取鼠标当前位置的R.G.B
        /// 以图像显示为坐标系
        /// </summary>
        /// <param name="mouseX"></param>
        /// <param name="mouseY"></param>
        /// <returns></returns>
        HTuple[] getMousePositionRGB(double mouseX, double mouseY)
        {
            HTuple _col, _row;
            HTuple _red = 0, _green = 0, _blue = 0;
            // The mapping scales by window size over part size, using the window pixels from
            // DumpWindowImage rather than the source image.
            _col = (int)(mouseX - ImagePart.X) * Width / ImagePart.Width;
            // Both mappings truncate the offset and then divide as integers. For example, a part
            // at X 0 that is 1280 wide, shown on a 640-wide control, maps mouseX 300 to column
            // 150.
            _row = (int)(mouseY - ImagePart.Y) * Height / ImagePart.Height;

            // Outside this range, including row or column 0, no dump is taken and the zeros set
            // above are returned.
            if (_col <= Width && _row <= Height && _col > 0 && _row > 0)
            {
                HObject _dump = null;
                // The dump captures what the window shows, overlays included, so the values
                // describe the display rather than the stored image.
                HOperatorSet.DumpWindowImage(out _dump, HalconWindow);
                if (_dump != null && _dump.CountObj() > 0)
                {
                    HOperatorSet.GetGrayval(_dump, _row, _col, out _red);
                    // Three values mean a colour dump. Any other count is treated as one grey
                    // value and copied to all three channels.
                    if (_red.Length == 3)
                    {
                        _green = _red[1];
                        _blue = _red[2];
                        _red = _red[0];
                    }
                    else
                    {
                        _green = _blue = _red;
                    }
                }
                // The dump is disposed on every call, since this method runs on each mouse move.
                if (_dump != null)
                    _dump.Dispose();

                //自动显示图像RGB值时
                if (AutoMouseRGB)
                {
                    // The readout is placed 155 pixels from the right edge and 35 from the bottom,
                    // in window coordinates, inside a box.
                    int _mess_X = Width - 155;
                    int _mess_Y = Height - 35;

                    dispMessage(string.Format("({0},{1})\nR:{2} G:{3} B:{4}", 
                        Convert.ToInt32(mouseX).ToString(), 
                        Convert.ToInt32(mouseY).ToString(),
                        _red.I.ToString("000"), 
                        _green.I.ToString("000"), 
                        _blue.I.ToString("000")),
                        _mess_X, _mess_Y, "black", true, true);
                }    
                    
            }
            // A new array is returned on each call, and OnHMouseMove stores it in mouseRgb.
            return new HTuple[3] { _red, _green, _blue };
        }
        /// <summary>
        /// 返回当前鼠标位置的RGB值
        /// </summary>
        /// <returns></returns>
        public HTuple[] getCurrentMouseRGB()
        {
            // Returns the array from the last mouse move, not a fresh sample.
            return mouseRgb;
        }
        #endregion
        #region 显示方法

        #region 显示图像 / 显示区域
        /// <summary>
        /// 显示当前指定图像
        /// </summary>
        public void dispImage()
        {
            // Redraws using the current ImagePart, so pan, zoom and resize keep their view. With
            // no stored image nothing is drawn.
            if (_image == null || _image.CountObj() == 0)
            {
                return;
            }

            // Flushing stays off while the window is cleared, the image is drawn and
            // OnWindowImageDisplay handlers draw, so the whole frame appears at once when flushing
            // is turned back on.
            HOperatorSet.SetSystem("flush_graphic", "false");
            HOperatorSet.ClearWindow(HalconWindow);
            HOperatorSet.DispObj(_image, HalconWindow);
            if (OnWindowImageDisplay != null)
                OnWindowImageDisplay(this, new EventArgs());
            HOperatorSet.SetSystem("flush_graphic", "true");
            Refresh();
        }
        /// <summary>
        /// 图像显示到控件窗口中
        /// </summary>
        /// <param name="image">显示的图像</param>
        /// <param name="isClear">是否清空窗口</param>
        /// <param name="isReset">是否调整显示图像大小到控件窗体大小</param>
        public void dispImage(HObject image, bool isClear, bool isReset=true)
        {         
            // A null or empty image leaves both the stored image and the view unchanged.
            if (image == null || image.CountObj() == 0)
            {
                return;
            }
            // The reference is stored before drawing so later pans, zooms and redraws reuse it.
            // The previously stored image is not disposed here.
            _image = image;

            HOperatorSet.SetSystem("flush_graphic", "false");
            // With isReset false the current ImagePart is kept, so a new image of the same size
            // appears in the same panned and zoomed view.
            if (isReset)
            {
                Rectangle _part;
                _part = new Rectangle();
                HTuple _height, _width;

                HOperatorSet.GetImageSize(image, out _width, out _height);
                // Zwidth is the horizontal factor (control width over image width) and Zheight the
                // vertical one. The smaller factor is the one that fits the whole image.
                double Zwidth = (double)Width / (double)_width.I;
                double Zheight = (double)Height / (double)_height.I;
                // Example: an 800x400 control and a 1000x1000 image give Zwidth 0.8 and Zheight
                // 0.4. Height is the limiting side, so the part becomes 2000x1000, keeping the
                // control's aspect ratio.
                if (Zwidth > Zheight)
                {

                    _part.Width = Convert.ToInt32(Width / Zheight);
                    _part.Height = Convert.ToInt32(_height.I);

                }
                else
                {
                    _part.Width = Convert.ToInt32(_width.I);
                    _part.Height = Convert.ToInt32(Height / Zwidth);
                }
                // These are the extra part columns and rows beyond the image. One of them is
                // always 0, because one side of the part equals the image size exactly.
                double partH = _part.Width - _width.I;
                double partV = _part.Height - _height.I;

                // With no horizontal slack only Y is set. Top alignments keep Y at 0, middle ones
                // use half the slack, and bottom ones use all of it as a negative Y that pushes
                // the image down. The property's default value 0 matches no alignment here, so it
                // behaves like top-left.
                if (partH == 0)
                {
                    if (PictureAlignment == ContentAlignment.MiddleCenter
                        || PictureAlignment == ContentAlignment.MiddleLeft
                        || PictureAlignment == ContentAlignment.MiddleRight)
                    {
                        _part.Y = -Convert.ToInt32(partV / 2);
                    }
                    else if (PictureAlignment == ContentAlignment.BottomCenter
                      || PictureAlignment == ContentAlignment.BottomLeft
                      || PictureAlignment == ContentAlignment.BottomRight)
                    {
                        _part.Y = -Convert.ToInt32(partV);
                    }
                }
                else if (partV == 0)
                {
                    // With no vertical slack only X is adjusted. Left alignments keep X at 0.
                    if (PictureAlignment == ContentAlignment.MiddleCenter
                        || PictureAlignment == ContentAlignment.TopCenter
                        || PictureAlignment == ContentAlignment.BottomCenter)
                    {
                        // In the 800x400 example partH is 1000, so MiddleCenter gives X = -500 and
                        // centres the image.
                        _part.X = -Convert.ToInt32(partH / 2);
                    }
                    else if (PictureAlignment == ContentAlignment.MiddleRight
                      || PictureAlignment == ContentAlignment.BottomRight
                      || PictureAlignment == ContentAlignment.TopRight)
                    {
                        _part.X = -Convert.ToInt32(partH);
                    }
                }

                ImagePart = _part;

            }
            // The window is cleared only when isClear is true. With false, the new image is drawn
            // over whatever was there.
            if (isClear)
                HOperatorSet.ClearWindow(HalconWindow);
            HOperatorSet.DispObj(image, HalconWindow);
            if (OnWindowImageDisplay != null)
                OnWindowImageDisplay(this, new EventArgs());
            HOperatorSet.SetSystem("flush_graphic", "true");
            
            Refresh();
        }
        /// <summary>
        /// 显示图像到窗口指定部分
        /// </summary>
        /// <param name="image">显示的图像</param>
        /// <param name="part">显示部分(左上角,图像比例不随控件窗体放大缩小)</param>
        public void dispImage(HObject image, Rectangle part)
        {         
            if (image == null || image.CountObj() == 0)
            {
                return;
            }

            _image = image;
            // The given part replaces the current view as it is, with no fitting or alignment.
            // Later pans and zooms start from it.
            ImagePart = part;

            HOperatorSet.SetSystem("flush_graphic", "false");
            HOperatorSet.ClearWindow(HalconWindow);
            HOperatorSet.DispObj(image, HalconWindow);
            if (OnWindowImageDisplay != null)
                OnWindowImageDisplay(this, new EventArgs());
            HOperatorSet.SetSystem("flush_graphic", "true");
            Refresh();

        }
        /// <summary>
        /// 显示对象
        /// </summary>
        /// <param name="region"></param>
        public void dispReg(HObject region)
        {
            // Draws with the window's current colour, fill mode and line width, on top of existing
            // graphics, and without turning flushing off.
            if (region == null || !(region.CountObj() > 0))
            {
                return;
            }
            HOperatorSet.DispRegion(region, HalconWindow);
            Refresh();

        }

        /// <summary>
        /// 显示区域(自定义填充形式颜色等)
        /// </summary>
        /// <param name="region">需要显示的区域</param>
        /// <param name="isClear">是否清空窗口</param>
        /// <param name="color">填充颜色明细</param>
        /// <param name="lineWidth">线条宽度</param>
        /// <param name="draw">填充方式</param>
        public void dispReg(HObject region, bool isClear, string color = "default",int lineWidth=1, string draw = "default")
        {
            if (region == null || !(region.CountObj() > 0))
            {
                return;
            }

            // The line width is set unconditionally and restored afterwards to defaultLineWidth.
            HOperatorSet.SetLineWidth(HalconWindow, lineWidth);

            // Passing "default" keeps the window's current colour or fill mode for this call.
            if (color != "default")
                HOperatorSet.SetColor(HalconWindow, color);
            if (draw != "default")
                HOperatorSet.SetDraw(HalconWindow, draw);

            HOperatorSet.SetSystem("flush_graphic", "false");
            if (isClear)
                HOperatorSet.ClearWindow(HalconWindow);
            HOperatorSet.DispRegion(region, HalconWindow);
            HOperatorSet.SetSystem("flush_graphic", "true");

            HOperatorSet.SetLineWidth(HalconWindow, defaultLineWidth);
            // Restoring uses defaultColor and defaultDraw from InitWindow, not whatever the window
            // used before this call.
            if (color != "default")
                HOperatorSet.SetColor(HalconWindow, defaultColor);
            if (draw != "default")
                HOperatorSet.SetDraw(HalconWindow, defaultDraw);
            Refresh();
        }  
        
        /// <summary>
        /// 图像上显示字符
        /// </summary>
        /// <param name="str"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="isClear"></param>
        /// <param name="color"></param>
        /// <param name="fontSize"></param>
        public void dispStr(string str, int x, int y, bool isClear, string color = "default", int fontSize = 12)
        {

            // The colour is restored afterwards only when one was given. The font set below stays
            // in effect after the call.
            if (color != "default")
                HOperatorSet.SetColor(HalconWindow, color);
            HOperatorSet.SetFont(HalconWindow, string.Format("-{0}-{1}-", "mono", fontSize));

            double imgScale = ImagePart.Width / (1.0 * Width);//将输入的坐标与输出的图像大小配合起来

            string[] strArry = str.Split('\n');
            HOperatorSet.SetSystem("flush_graphic", "false");
            if (isClear)
                HOperatorSet.ClearWindow(HalconWindow);
            for (int i = 0; i < strArry.Length; i++)
            {
                // SetTposition takes the row first, so x is the row and y the column. Each line
                // moves down by fontSize, and both values are scaled by part width over control
                // width. For example, with imgScale 2.5, x 10 and fontSize 12, the second line
                // starts at row 55.
                HOperatorSet.SetTposition(HalconWindow, (x + i * fontSize) * imgScale, y * imgScale);
                HOperatorSet.WriteString(HalconWindow, strArry[i]);
            }
            HOperatorSet.SetSystem("flush_graphic", "true");
            if (color != "default")
                HOperatorSet.SetColor(HalconWindow, defaultColor);
            Refresh();
        }
        /// <summary>
        /// 显示对象(默认形式)
        /// </summary>
        /// <param name="obj">需要显示的对象</param>
        /// <param name="isClear">是否清空窗口</param>
        /// <param name="color">设置显示颜色</param>
        /// <param name="lineWidth">线条宽度</param>
        /// <param name="draw">填充方式</param>
        public void dispObj(HObject obj, bool isClear, string color="default",int lineWidth=1,string draw="default")
        {
            // A null or empty object returns before any window setting changes, so nothing is left
            // to restore.
            if (obj == null || !(obj.CountObj() > 0))
            {
                return;
            }
            //初始化及修改显示设置 
            HOperatorSet.SetLineWidth(HalconWindow, lineWidth);
            if (color != "default")
                HOperatorSet.SetColor(HalconWindow, color);
            if (draw != "default")
                HOperatorSet.SetDraw(HalconWindow, draw);
            //结果显示并还原初始化设置
            HOperatorSet.SetSystem("flush_graphic", "false");
            if (isClear)
                HOperatorSet.ClearWindow(HalconWindow);
            // Uses the same set, draw and restore order as the dispReg overload with options, but
            // draws through DispObj rather than DispRegion.
            HOperatorSet.DispObj(obj, HalconWindow);
            HOperatorSet.SetSystem("flush_graphic", "true");
            HOperatorSet.SetLineWidth(HalconWindow, defaultLineWidth);
            if (color != "default")
                HOperatorSet.SetColor(HalconWindow, defaultColor);
            if (draw != "default")
                HOperatorSet.SetDraw(HalconWindow, defaultDraw);
            Refresh();
        }
        /// <summary>
        /// 显示对象并支持显示文本内容
        /// </summary>
        /// <param name="obj">显示的对象</param>
        /// <param name="str">显示的字符串</param>
        /// <param name="isClear">是否清空窗口</param>
        /// <param name="color">显示区域颜色</param>
        /// <param name="local">输出位置</param>
        public void dispRegWithStr(HObject obj, string str, bool isClear, string color="default", string local= "upper_left")
        {
            // A null string also skips drawing, even when the object is valid.
            if (obj == null || obj.CountObj() == 0 || str == null)
            {
                return;
            }
            // This colour is not restored afterwards and stays in effect for later drawing.
            if (color != "default")
                HOperatorSet.SetColor(HalconWindow, color);

            HTuple upperLeftRow, upperLeftCol, lowerRightRow, lowerRightCol;
            HOperatorSet.SmallestRectangle1(obj, out upperLeftRow, out upperLeftCol, out lowerRightRow, out lowerRightCol);//获取最小外接矩形的坐标
            double imgScale = ImagePart.Width / (1.0 * Width);//将输入的坐标与输出的图像大小配合起来
            HOperatorSet.SetSystem("flush_graphic", "false");
            // The object is drawn with the current window settings, on a cleared window if isClear.
            if (isClear)
                HOperatorSet.ClearWindow(HalconWindow);
            obj.DispObj(HalconWindow);

            // The text starts 15 window pixels, scaled into part units, above the top edge of the
            // bounding box, at its left or right column. Any other value of local draws the object
            // without text.
            if (local == "upper_left")//输出在左上角
            {
                HOperatorSet.SetTposition(HalconWindow, upperLeftRow - 15 * imgScale, upperLeftCol);
                HOperatorSet.WriteString(HalconWindow, str);
            }
            else if (local == "upper_right")//输出在右上角
            {
                HOperatorSet.SetTposition(HalconWindow, upperLeftRow - 15 * imgScale, lowerRightCol);
                HOperatorSet.WriteString(HalconWindow, str);
            }
            HOperatorSet.SetSystem("flush_graphic", "true");
            Refresh();

        }


        #endregion
        #region 图像输出 
        /// <summary>
        /// 清空窗体及显示图像
        /// </summary>
        public void clear()
        {
            // The stored image is disposed, so redraws from resize, the reset menu or dispImage()
            // do nothing until a new image is shown.
            HOperatorSet.ClearWindow(HalconWindow);
            if (_image != null)
                _image.Dispose();
            _image = null;
        }

        /// <summary>
        /// 输出当前窗口显示的图像
        /// </summary>
        /// <returns></returns>
        public HObject dumpWindowImage()
        {
            // Returns the stored reference itself, not a capture of the window. Disposing the
            // result disposes the image this control redraws, and the result is null after clear.
            return _image;
        
        }
        #endregion
        #region 字符显示
        /// <summary>
        /// 在窗口中显示多行文本，可选带阴影的背景框
        /// </summary>
        /// <param name="str">显示的字符串</param>
        /// <param name="x">列坐标</param>
        /// <param name="y">行坐标</param>
        /// <param name="color">字符颜色</param>
        /// <param name="hv_Box">是否显示背景框</param>
        /// <param name="windowBased">坐标是否以窗口为基准</param>
        public void dispMessage(string str, int x, int y,string color,  bool hv_Box = false, bool windowBased = true)
        {

            // Local control variables 
            HTuple hv_Red = null, hv_Green = null, hv_Blue = null;
            HTuple hv_Row1Part = null, hv_Column1Part = null, hv_Row2Part = null;
            HTuple hv_Column2Part = null, hv_RowWin = null, hv_ColumnWin = null;
            HTuple hv_WidthWin = new HTuple(), hv_HeightWin = new HTuple();
            HTuple hv_MaxAscent = new HTuple(), hv_MaxDescent = new HTuple();
            HTuple hv_MaxWidth = new HTuple(), hv_MaxHeight = new HTuple();
            HTuple hv_R1 = new HTuple(), hv_C1 = new HTuple(), hv_FactorRow = new HTuple();
            HTuple hv_FactorColumn = new HTuple(), hv_UseShadow = new HTuple();
            HTuple hv_ShadowColor = new HTuple(), hv_Exception = new HTuple();
            HTuple hv_Width = new HTuple(), hv_Index = new HTuple();
            HTuple hv_Ascent = new HTuple(), hv_Descent = new HTuple();
            HTuple hv_W = new HTuple(), hv_H = new HTuple(), hv_FrameHeight = new HTuple();
            HTuple hv_FrameWidth = new HTuple(), hv_R2 = new HTuple();
            HTuple hv_C2 = new HTuple(), hv_DrawMode = new HTuple();
            HTuple hv_CurrentColor = new HTuple();

            // Read and adapt standard window parameters
            HTuple hv_WindowHandle = HalconWindow;
            HTuple hv_BoxTuple = new HTuple(hv_Box);
            HTuple hv_Row = new HTuple(y);
            HTuple hv_Column = new HTuple(x);
            HTuple hv_String = new HTuple(str);
            // The colour is used below as the per-line text colour list.
            HTuple hv_Color = new HTuple(color);
            // The current colour and part are saved here and put back at the end. The part is then
            // set to the window's pixel size, so the rows and columns below are window pixels.
            HOperatorSet.GetRgb(hv_WindowHandle, out hv_Red, out hv_Green, out hv_Blue);
            HOperatorSet.GetPart(hv_WindowHandle, out hv_Row1Part, out hv_Column1Part, out hv_Row2Part,
                out hv_Column2Part);
            HOperatorSet.GetWindowExtents(hv_WindowHandle, out hv_RowWin, out hv_ColumnWin,
                out hv_WidthWin, out hv_HeightWin);
            HOperatorSet.SetPart(hv_WindowHandle, 0, 0, hv_HeightWin - 1, hv_WidthWin - 1);
            // Check value of Row
            if ((int)new HTuple(hv_Row.TupleEqual(-1)) != 0)
            {
                // A row of -1 stands for 12 pixels from the top. The column check below does the
                // same for the left edge.
                hv_Row = 12;
            }
            // Check value of Column

            if ((int)new HTuple(hv_Column.TupleEqual(-1)) != 0)
            {
                hv_Column = 12;

            }
            // Check value of the color
            if ((int)new HTuple(hv_Color.TupleEqual(new HTuple())) != 0)
            {
                hv_Color = "";
            }

            //数据设置
            hv_String = ("" + hv_String + "").TupleSplit("\n");

            // MaxHeight from the current font sets the line pitch, both for the box height and for
            // placing each line.
            HOperatorSet.GetFontExtents(hv_WindowHandle, out hv_MaxAscent, out hv_MaxDescent,
                out hv_MaxWidth, out hv_MaxHeight);

            if (windowBased)
            {
                // Window-based coordinates are used as window pixels directly.
                hv_R1 = hv_Row.Clone();
                hv_C1 = hv_Column.Clone();
            }
            else
            {
                // Transform image to window coordinates

                hv_FactorRow = (1.0 * hv_HeightWin) / (hv_Row2Part - hv_Row1Part + 1);
                // Otherwise image coordinates are mapped through the part saved before SetPart.
                // For example, a 2000-column part on an 800-pixel window gives a factor of 0.4, so
                // column 1000 becomes 400.2.
                hv_FactorColumn = (1.0 * hv_WidthWin) / (hv_Column2Part - hv_Column1Part + 1);
                hv_R1 = ((hv_Row - hv_Row1Part) + 0.5) * hv_FactorRow;
                hv_C1 = ((hv_Column - hv_Column1Part) + 0.5) * hv_FactorColumn;
            }


            // 调整背景盒子的绘制
            hv_UseShadow = 1;
            hv_ShadowColor = "gray";

            // A requested box uses fixed fill and shadow colours. Index 0 of hv_BoxTuple is
            // overwritten with the fill colour.
            if (hv_Box)
            {
                if (hv_BoxTuple == null)
                    hv_BoxTuple = new HTuple();
                hv_BoxTuple[0] = "#fce9d4";
                hv_ShadowColor = "#f28d26";
            }

            if ((int)((new HTuple(hv_BoxTuple.TupleLength())).TupleGreater(1)) != 0)
            {
                if ((int)(new HTuple(((HTuple)hv_BoxTuple.TupleSelect(1)).TupleEqual("true"))) != 0)
                {
                    //Use default ShadowColor set above
                }
                else if ((int)(new HTuple(((HTuple)hv_BoxTuple.TupleSelect(1)).TupleEqual("false"))) != 0)
                {
                    //Display no shadow
                    hv_UseShadow = 0;
                }
                else
                {
                    //Shadow color set in Box[1]
                    hv_ShadowColor = hv_BoxTuple[1];
                    try
                    {
                        //set_color调用Halcon原生set_color函数设置字符串颜色,提供一个颜色名称或者一个颜色类型RGB对象
                        HOperatorSet.SetColor(hv_WindowHandle, hv_BoxTuple.TupleSelect(1));
                    }
                    catch (CalculatorException hvexception)
                    {
                        hvexception.ToHTuple(out hv_Exception);
                        hv_Exception = "Wrong value of control parameter Box[1] (must be a \'true\', \'false\', or a valid color string)";
                        throw new CalculatorException(hv_Exception);
                    }
                }
            }
            // Text box requested
            if (hv_Box)
            {
                //Calculate box extents
                try
                {
                    // If the window rejects the colour, a new CalculatorException with a fixed
                    // message is thrown.
                    HOperatorSet.SetColor(hv_WindowHandle, hv_BoxTuple.TupleSelect(0));
                }
                catch (CalculatorException hvexception)
                {
                    hvexception.ToHTuple(out hv_Exception);
                    hv_Exception = "Wrong value of control parameter Box[0] (must be a \'true\', \'false\', or a valid color string)";
                    throw new CalculatorException(hv_Exception);
                }

                // Each line gets a space on either side, so the box is slightly wider than the
                // text. The padded strings are also the ones written below.
                hv_String = " " + hv_String + " ";
                hv_Width = new HTuple();
                hv_Index = 0;
                for (; (int)(hv_Index) <= (int)((new HTuple(hv_String.TupleLength())) - 1); hv_Index = (int)hv_Index + 1)
                {
                    HOperatorSet.GetStringExtents(hv_WindowHandle, ((HTuple)hv_String.TupleSelect(
                        hv_Index)), out hv_Ascent, out hv_Descent, out hv_W, out hv_H);
                    hv_Width = hv_Width.TupleConcat(hv_W);
                }
                // The box is MaxHeight tall per line and as wide as the widest padded line; the 0
                // joined into the widths keeps that width from dropping below 0.
                hv_FrameHeight = hv_MaxHeight * (new HTuple(hv_String.TupleLength()));
                hv_FrameWidth = (((new HTuple(0)).TupleConcat(hv_Width))).TupleMax();
                hv_R2 = hv_R1 + hv_FrameHeight;
                hv_C2 = hv_C1 + hv_FrameWidth;
                //Display rectangles
                HOperatorSet.GetDraw(hv_WindowHandle, out hv_DrawMode);
                HOperatorSet.SetDraw(hv_WindowHandle, "fill");

                //Set shadow color

                /*
                 * 绘制字符背景方框阴影部分
                 */
                HOperatorSet.SetColor(hv_WindowHandle, hv_ShadowColor);

                // The shadow is the same rectangle shifted one pixel down and right. It is drawn
                // first, so the box covers all of it except a thin lower and right edge.
                if ((int)(new HTuple(hv_UseShadow.TupleEqual(1))) != 0)
                {
                    HOperatorSet.DispRectangle1(hv_WindowHandle, hv_R1 + 1, hv_C1 + 1, hv_R2 + 1, hv_C2 + 1);
                }
                //Display label box in box color

                HOperatorSet.SetColor(hv_WindowHandle, hv_BoxTuple.TupleSelect(0));

                HOperatorSet.DispRectangle1(hv_WindowHandle, hv_R1, hv_C1, hv_R2, hv_C2);


                // Only the box path changes the draw mode, so only that path restores it.
                HOperatorSet.SetDraw(hv_WindowHandle, hv_DrawMode);
            }
            //Write text.

            hv_Index = 0;
            for (; (int)(hv_Index) <= (int)((new HTuple(hv_String.TupleLength())) - 1); hv_Index = (int)hv_Index + 1)
            {
                // Line colours cycle through hv_Color by index. Because hv_Color is built from one
                // string, every line gets the same colour. An empty string or "auto" falls back to
                // the colour saved on entry.
                hv_CurrentColor =hv_Color.TupleSelect(hv_Index % (new HTuple(hv_Color.TupleLength())));
                if ((int)(((new HTuple(hv_CurrentColor.TupleNotEqual(""))).TupleAnd(new HTuple(hv_CurrentColor.TupleNotEqual("auto"))))) != 0)
                {
                    HOperatorSet.SetColor(hv_WindowHandle, hv_CurrentColor);
                }
                else
                {
                    HOperatorSet.SetRgb(hv_WindowHandle, hv_Red, hv_Green, hv_Blue);
                }
                // Lines are stacked MaxHeight apart, starting at R1.
                hv_Row = hv_R1 + (hv_MaxHeight * hv_Index);
                HOperatorSet.SetTposition(hv_WindowHandle, hv_Row, hv_C1);
                HOperatorSet.WriteString(hv_WindowHandle, hv_String.TupleSelect(hv_Index));
            }
            // Reset changed window settings
            HOperatorSet.SetRgb(hv_WindowHandle, hv_Red, hv_Green, hv_Blue);
            // Putting back the saved colour and part means later image drawing uses the caller's
            // view again.
            HOperatorSet.SetPart(hv_WindowHandle, hv_Row1Part, hv_Column1Part, hv_Row2Part, hv_Column2Part);
            return;

        }
        #endregion
        #region 按钮控件
        private void dispButton(string name, int x, int y, bool windowBased, EventHandler ClickEvent)
        {
        }
        #endregion
        #region 光标替换
        public void setCursor(Cursor cursor)
        {
            // Cursors are matched by reference against the Cursors statics. Any other cursor,
            // Cursors.Default included, maps to the shape "default".
            string _cur =  "default";

            if (cursor == Cursors.Arrow)
            {
                _cur = "arrow";
            }
            else if (cursor == Cursors.Cross)
            {
                _cur = "crosshair";
            }
            else if (cursor == Cursors.IBeam)
            {
                _cur = "text I-beam";
            }
            else if (cursor == Cursors.SizeAll)
            {
                _cur = "Size All";
            }
            else if (cursor == Cursors.SizeNESW)
            {
                _cur = "Size NESW";
            }
            else if (cursor == Cursors.SizeNS)
            {
                _cur = "Size S";
            }
            else if (cursor == Cursors.SizeNWSE)
            {
                _cur = "Size NWSE";
            }
            else if (cursor == Cursors.SizeWE)
            {
                _cur = "Size WE";
            }
            else if (cursor == Cursors.UpArrow)
            {
                _cur = "Vertical Arrow";
            }
            else if (cursor == Cursors.No)
            {
                _cur = "Slashed circle";
            }
            else if (cursor == Cursors.WaitCursor)
            {
                _cur = "Hourglass";
            }
            else
            {
                _cur = "default";
            }


            //设置鼠标在窗口上的形状
            HOperatorSet.SetMshape(HalconWindow, _cur);
        }
        public Cursor getCursor()
        {
            HTuple shape;
            // A failed shape query returns Cursors.Default instead of throwing, so the mouse
            // handlers can call this at any time.
            try
            {
                //获取鼠标在窗口的形状
                HOperatorSet.GetMshape(HalconWindow, out shape);
            }
            catch (CalculatorException)
            {
                return Cursors.Default;
            }
            
            
            // Each name reverses the table in setCursor, so a cursor set there reads back as the
            // same Cursors static. Unknown shapes give Default.
            if ((string)shape == "arrow")
            {
                return Cursors.Arrow;
            }
            else if ((string)shape == "crosshair")
            {
                return Cursors.Cross;
            }
            else if ((string)shape == "text I-beam")
            {
                return Cursors.IBeam;
            }
            else if ((string)shape == "Size All")
            {
                return Cursors.SizeAll;
            }
            else if ((string)shape == "Size NESW")
            {
                return Cursors.SizeNESW;
            }
            else if ((string)shape == "Size S")
            {
                return Cursors.SizeNS;
            }
            else if ((string)shape == "Size NWSE")
            {
                return Cursors.SizeNWSE;
            }
            else if ((string)shape == "Size WE")
            {
                return Cursors.SizeWE;
            }
            else if ((string)shape == "Vertical Arrow")
            {
                return Cursors.UpArrow;
            }
            else if ((string)shape == "Slashed circle")
            {
                return Cursors.No;
            }
            else if ((string)shape == "Hourglass")
            {
                return Cursors.WaitCursor;
            }
            else
            {
                return Cursors.Default;
            }
        }
        #endregion
        #endregion
        #region Designer generated code
        /// <summary>
        /// Builds the one-item context menu, wires its click to menu_ItemClicked and subscribes the
        /// Resize handler. The constructor runs this once.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menus = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.itemImageReset = new System.Windows.Forms.ToolStripMenuItem();
            this.menus.SuspendLayout();
            this.SuspendLayout();
            // 
            // menus
            // 
            this.menus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.itemImageReset});
            this.menus.Name = "contextMenuStrip1";
            this.menus.Size = new System.Drawing.Size(153, 48);
            // 
            // itemImageReset
            // 
            this.itemImageReset.Name = "重置图像ToolStripMenuItem";
            this.itemImageReset.Size = new System.Drawing.Size(152, 22);
            this.itemImageReset.Text = "重置图像";
            this.itemImageReset.Click += new System.EventHandler(this.menu_ItemClicked);
            // 
            // HWindowPlusControl
            // 
            
            this.Name = "HWindowPlusControl";
            this.menus.ResumeLayout(false);
            this.ResumeLayout(false);
            this.Resize += new System.EventHandler(this.HWindowPlusControl_Resize);

        }
        #endregion

        private void HWindowPlusControl_Resize(object sender, EventArgs e)
        {
            // A resize redraws with the current ImagePart instead of refitting. Only the reset
            // menu item refits.
            if (_image != null && _image.CountObj() != 0)
            {
                dispImage();
            }
        }

        #region 菜单选项事件
        private void menu_ItemClicked(object sender, EventArgs e)
        {
            // The reset refits and clears the window, undoing pan and zoom and removing overlays.
            // With no stored image the call returns at once.
            if (sender.Equals(itemImageReset))
            {
                dispImage(_image, true, true);
            }
        }
        #endregion
    }
}
