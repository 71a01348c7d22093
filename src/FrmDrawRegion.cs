using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Calculators;

namespace Operators
{
    /// <summary>
    /// 绘制单个区域
    /// Shows an image, lets the user draw one region of a fixed type ("绘制", left drag, right click
    /// confirms) and returns it through ROI when the dialog is closed with "确定".
    /// </summary>
    public class FrmDrawRegion : Form
    {
        /// <summary>
        /// 显示的图像
        /// </summary>
        private HObject image;
        /// <summary>
        /// 绘制的区域类型
        /// </summary>
        private BaseRegion.RegionType type;
        /// <summary>
        /// 最近一次绘制的区域，尚未确认
        /// </summary>
        private HObject drawn;
        /// <summary>
        /// 确认后的区域
        /// </summary>
        private HObject roi;
        /// <summary>
        /// 正在绘制
        /// </summary>
        private bool drawing;

        protected HWindowPlusControl window;
        private Panel panel1;
        private Panel panel2;
        private Label lblType;
        private Label lblMsg;
        private Button btnDraw;
        private Button btnOk;
        private Button btnCancel;
        private IContainer components = null;

        /// <summary>
        /// The region drawn and confirmed with "确定". It stays null when the dialog is cancelled or
        /// closed without a region, so a caller that reads it then gets null.
        /// </summary>
        public HObject ROI
        {
            get { return roi; }
        }

        #region 初始化

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="image">显示图像</param>
        /// <param name="type">区域类型</param>
        public FrmDrawRegion(HObject image, BaseRegion.RegionType type)
        {
            InitializeComponent();

            this.image = image;
            this.type = type;

            window.InitWindow("blue", "margin", 1);
            window.dispImage(image, true, true);

            lblType.Text = "区域类型：" + typeName(type);
            btnOk.Enabled = false;
            showMessage("点击“绘制”，在图像上按住左键拖动，右键确定区域");
        }

        /// <summary>
        /// Label of a region type: the BaseRegion table where it has one, otherwise an own label.
        /// </summary>
        private static string typeName(BaseRegion.RegionType type)
        {
            int index = (int)type;
            if (index > 0 && index < BaseRegion.TYPE.Length)
                return BaseRegion.TYPE[index];
            switch (type)
            {
                case BaseRegion.RegionType.ELLIPSE: return "椭圆区域";
                case BaseRegion.RegionType.RECTANGLE2: return "旋转矩形区域";
                case BaseRegion.RegionType.REGION: return "任意区域";
                default: return type.ToString();
            }
        }

        private void FrmDrawRegion_Shown(object sender, EventArgs e)
        {
            // The window has its final size only now, so the image is fitted again.
            window.dispImage(image, true, true);
        }

        #endregion 初始化

        /// <summary>
        /// Draws the pending region over the image. dispImage raises OnWindowImageDisplay, so it is
        /// also drawn again after every pan, zoom or resize.
        /// </summary>
        private void window_OnWindowImageDisplay(object sender, EventArgs e)
        {
            if (drawn == null || drawn.CountObj() == 0)
                return;
            HOperatorSet.SetColor(window.HalconWindow, "green");
            HOperatorSet.SetDraw(window.HalconWindow, "margin");
            HOperatorSet.SetLineWidth(window.HalconWindow, 2);
            HOperatorSet.DispRegion(drawn, window.HalconWindow);
            // Back to the look set by InitWindow.
            HOperatorSet.SetColor(window.HalconWindow, "blue");
            HOperatorSet.SetLineWidth(window.HalconWindow, 1);
        }

        private void showRegion()
        {
            if (image != null && image.CountObj() > 0)
            {
                window.dispImage();
            }
            else
            {
                HOperatorSet.ClearWindow(window.HalconWindow);
                window_OnWindowImageDisplay(window, EventArgs.Empty);
                window.Refresh();
            }
        }

        private void showMessage(string text)
        {
            lblMsg.Text = text;
        }

        /// <summary>
        /// 绘制区域
        /// </summary>
        private void btnDraw_Click(object sender, EventArgs e)
        {
            if (drawing)
                return;
            drawing = true;
            // Panning and the context menu use the same left drag and right click as the drawing,
            // so they are switched off while it runs.
            bool autoEvent = window.AutoEvent;
            window.AutoEvent = false;
            panel2.Enabled = false;
            showMessage("绘制中：按住左键拖动，右键确定");
            HObject region = null;
            try
            {
                showRegion();
                HOperatorSet.SetColor(window.HalconWindow, "red");
                // Blocks until the right click that confirms the drawing.
                region = HalconUtils.DrawROI(type, window.HalconWindow);
            }
            finally
            {
                HOperatorSet.SetColor(window.HalconWindow, "blue");
                window.AutoEvent = autoEvent;
                panel2.Enabled = true;
                drawing = false;
            }

            if (region == null || region.CountObj() == 0)
            {
                // DrawROI gives null for a type it cannot draw and for a failed drawing. The
                // previous region, if any, is kept.
                showMessage("未绘制出区域（" + typeName(type) + "），请重新绘制");
            }
            else
            {
                drawn = region;
                btnOk.Enabled = true;
                HTuple area, row, col;
                HOperatorSet.AreaCenter(drawn, out area, out row, out col);
                showMessage(string.Format("已绘制区域，面积 {0}，点击“确定”保存", area.Length > 0 ? area.L : 0));
            }
            showRegion();
        }

        /// <summary>
        /// 确定
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            if (drawn == null || drawn.CountObj() == 0)
            {
                showMessage("请先绘制区域");
                return;
            }
            roi = drawn;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// 取消
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            roi = null;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void FrmDrawRegion_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The drawing loop runs inside the button handler; the form stays open until it ends.
            if (drawing)
                e.Cancel = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.panel1 = new Panel();
            this.window = new HWindowPlusControl();
            this.panel2 = new Panel();
            this.lblType = new Label();
            this.lblMsg = new Label();
            this.btnDraw = new Button();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.window);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(610, 425);
            this.panel1.TabIndex = 0;
            // 
            // window
            // 
            this.window.AutoEvent = true;
            this.window.AutoMouseRGB = false;
            this.window.BackColor = Color.Black;
            this.window.BorderColor = Color.Black;
            this.window.Cursor = Cursors.Default;
            this.window.Dock = DockStyle.Fill;
            this.window.ImagePart = new Rectangle(0, 0, 610, 425);
            this.window.Location = new Point(0, 0);
            this.window.Name = "window";
            this.window.Size = new Size(610, 425);
            this.window.TabIndex = 0;
            this.window.WindowSize = new Size(610, 425);
            this.window.OnWindowImageDisplay += new EventHandler(this.window_OnWindowImageDisplay);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.lblType);
            this.panel2.Controls.Add(this.lblMsg);
            this.panel2.Controls.Add(this.btnDraw);
            this.panel2.Controls.Add(this.btnOk);
            this.panel2.Controls.Add(this.btnCancel);
            this.panel2.Dock = DockStyle.Right;
            this.panel2.Location = new Point(610, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(200, 425);
            this.panel2.TabIndex = 1;
            // 
            // lblType
            // 
            this.lblType.Font = new Font("宋体", 12F);
            this.lblType.ForeColor = Color.Blue;
            this.lblType.Location = new Point(8, 12);
            this.lblType.Name = "lblType";
            this.lblType.Size = new Size(185, 20);
            this.lblType.TabIndex = 0;
            this.lblType.Text = "区域类型：";
            // 
            // btnDraw
            // 
            this.btnDraw.Font = new Font("宋体", 12F);
            this.btnDraw.ForeColor = Color.Blue;
            this.btnDraw.Location = new Point(8, 44);
            this.btnDraw.Name = "btnDraw";
            this.btnDraw.Size = new Size(185, 28);
            this.btnDraw.TabIndex = 1;
            this.btnDraw.Text = "绘制";
            this.btnDraw.UseVisualStyleBackColor = true;
            this.btnDraw.Click += new EventHandler(this.btnDraw_Click);
            // 
            // lblMsg
            // 
            this.lblMsg.ForeColor = Color.Blue;
            this.lblMsg.Location = new Point(8, 84);
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.Size = new Size(185, 80);
            this.lblMsg.TabIndex = 2;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnOk.Font = new Font("宋体", 12F);
            this.btnOk.ForeColor = Color.Blue;
            this.btnOk.Location = new Point(8, 337);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(185, 28);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "确定";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCancel.Font = new Font("宋体", 12F);
            this.btnCancel.ForeColor = Color.Blue;
            this.btnCancel.Location = new Point(8, 377);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(185, 28);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // FrmDrawRegion
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(810, 425);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.MinimizeBox = false;
            this.Name = "FrmDrawRegion";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "绘制区域";
            this.Shown += new EventHandler(this.FrmDrawRegion_Shown);
            this.FormClosing += new FormClosingEventHandler(this.FrmDrawRegion_FormClosing);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
