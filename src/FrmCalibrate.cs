using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Calculators;

namespace Operators
{
    /// <summary>
    /// 九点标定：输入九个点的实际坐标
    /// Shows the calibration plate image with its dots numbered 1..9 in the order the calibration
    /// pairs them (row by row, left to right), and a nine-row grid for the real coordinates of
    /// each dot. "确定" closes with OK and CalibPoint holds the 18 values.
    /// </summary>
    public class FrmCalibrate : Form
    {
        /// <summary>
        /// Number of calibration points.
        /// </summary>
        private const int COUNT = 9;

        private HObject image;
        /// <summary>
        /// The dots found in the image, sorted as the calibration sorts them; null if not nine.
        /// </summary>
        private HObject dots;
        private HTuple dotRows, dotCols;
        /// <summary>
        /// Top row and right column of each dot, where its number is written.
        /// </summary>
        private HTuple dotTops, dotRights;

        private double[] calibPoint;

        protected HWindowPlusControl window;
        private Panel panel1;
        private Panel panel2;
        private Label label1;
        private Label lblMsg;
        private DataGridView grid;
        private DataGridViewTextBoxColumn colNo;
        private DataGridViewTextBoxColumn colPixel;
        private DataGridViewTextBoxColumn colX;
        private DataGridViewTextBoxColumn colY;
        private Button btnOk;
        private Button btnCancel;
        private IContainer components = null;

        /// <summary>
        /// The 18 values entered, set when the dialog closes with "确定" (null before). Value 2i is
        /// the X and 2i+1 the Y of dot i+1; the calibration maps the dot's image column to X and its
        /// image row to Y.
        /// </summary>
        public double[] CalibPoint
        {
            get { return calibPoint; }
        }

        #region 初始化

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="src">标定板图像</param>
        /// <param name="realPoint">已有的实际坐标，18个值（X1,Y1,X2,Y2...）</param>
        public FrmCalibrate(HObject src, double[] realPoint)
        {
            InitializeComponent();

            image = src;

            for (int i = 0; i < COUNT; i++)
            {
                // Missing values (a null or short array) start at 0.
                double x = (realPoint != null && 2 * i < realPoint.Length) ? realPoint[2 * i] : 0;
                double y = (realPoint != null && 2 * i + 1 < realPoint.Length) ? realPoint[2 * i + 1] : 0;
                grid.Rows.Add((i + 1).ToString(), "", x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture));
            }

            window.InitWindow("blue", "margin", 1);
            findDots();
            window.dispImage(image, true, true);
        }

        /// <summary>
        /// Finds the dots as the calibration does for a round-dot plate: grey 0..150, connected
        /// parts of at least 250 pixels, sorted row by row. Only used to number the dots on screen
        /// and show their pixel positions.
        /// </summary>
        private void findDots()
        {
            dots = null;
            if (image == null || image.CountObj() == 0)
            {
                showMessage("没有图像");
                return;
            }
            HObject dark, parts, selected, sorted;
            HTuple area;
            try
            {
                HOperatorSet.Threshold(image, out dark, 0, 150);
                HOperatorSet.Connection(dark, out parts);
                HOperatorSet.SelectShape(parts, out selected, "area", "and", 250, 999999);
                if (selected.CountObj() != COUNT)
                {
                    showMessage(string.Format("图像中找到 {0} 个点，不是9个，无法标出序号", selected.CountObj()));
                    return;
                }
                HOperatorSet.SortRegion(selected, out sorted, "character", "true", "row");
                HOperatorSet.AreaCenter(sorted, out area, out dotRows, out dotCols);
                HTuple lefts, bottoms;
                HOperatorSet.SmallestRectangle1(sorted, out dotTops, out lefts, out bottoms, out dotRights);
            }
            catch (CalculatorException ex)
            {
                // The numbers are only a guide; the points can still be entered without them.
                showMessage("无法标出点的序号：" + ex.Message);
                return;
            }
            dots = sorted;
            for (int i = 0; i < COUNT; i++)
            {
                grid.Rows[i].Cells[colPixel.Index].Value = string.Format(CultureInfo.InvariantCulture,
                    "({0:0.0}, {1:0.0})", dotCols[i].D, dotRows[i].D);
            }
            showMessage("按图中序号输入每个点的实际坐标X、Y");
        }

        private void FrmCalibrate_Shown(object sender, EventArgs e)
        {
            // The window has its final size only now, so the image is fitted again.
            window.dispImage(image, true, true);
        }

        #endregion 初始化

        /// <summary>
        /// Draws the dots and their numbers over the image; the selected row's dot in red. Called
        /// by the window after each redraw of the image (also on pan and zoom).
        /// </summary>
        private void window_OnWindowImageDisplay(object sender, EventArgs e)
        {
            if (dots == null)
                return;
            HTuple win = window.HalconWindow;
            int selected = grid.CurrentCell != null ? grid.CurrentCell.RowIndex : -1;
            HOperatorSet.SetDraw(win, "margin");
            HOperatorSet.SetFont(win, "-mono-16-");
            for (int i = 0; i < COUNT; i++)
            {
                HOperatorSet.SetColor(win, i == selected ? "red" : "green");
                HOperatorSet.SetLineWidth(win, i == selected ? 3 : 2);
                HOperatorSet.DispRegion(dots.CopyObj(i + 1, 1), win);
                // Right of the dot, level with its top, so the number does not cover it.
                HOperatorSet.SetTposition(win, dotTops[i].D, dotRights[i].D + 3);
                HOperatorSet.WriteString(win, (i + 1).ToString());
            }
            // Back to the look set by InitWindow.
            HOperatorSet.SetColor(win, "blue");
            HOperatorSet.SetLineWidth(win, 1);
        }

        private void grid_CurrentCellChanged(object sender, EventArgs e)
        {
            if (dots != null)
                window.dispImage();
        }

        private void showMessage(string text)
        {
            lblMsg.Text = text;
        }

        /// <summary>
        /// Reads a value typed in the grid; accepts '.' and the local decimal sign.
        /// </summary>
        private static bool readValue(object cell, out double value)
        {
            string text = cell == null ? "" : Convert.ToString(cell, CultureInfo.InvariantCulture).Trim();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// 确定
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Commits a value still being typed.
            grid.EndEdit();
            double[] values = new double[COUNT * 2];
            for (int i = 0; i < COUNT; i++)
            {
                if (!readValue(grid.Rows[i].Cells[colX.Index].Value, out values[2 * i]))
                {
                    showMessage(string.Format("第{0}点的X不是数字", i + 1));
                    grid.CurrentCell = grid.Rows[i].Cells[colX.Index];
                    return;
                }
                if (!readValue(grid.Rows[i].Cells[colY.Index].Value, out values[2 * i + 1]))
                {
                    showMessage(string.Format("第{0}点的Y不是数字", i + 1));
                    grid.CurrentCell = grid.Rows[i].Cells[colY.Index];
                    return;
                }
            }
            calibPoint = values;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// 取消
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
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
            this.label1 = new Label();
            this.lblMsg = new Label();
            this.grid = new DataGridView();
            this.colNo = new DataGridViewTextBoxColumn();
            this.colPixel = new DataGridViewTextBoxColumn();
            this.colX = new DataGridViewTextBoxColumn();
            this.colY = new DataGridViewTextBoxColumn();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((ISupportInitialize)(this.grid)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.window);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(560, 425);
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
            this.window.ImagePart = new Rectangle(0, 0, 560, 425);
            this.window.Location = new Point(0, 0);
            this.window.Name = "window";
            this.window.Size = new Size(560, 425);
            this.window.TabIndex = 0;
            this.window.WindowSize = new Size(560, 425);
            this.window.OnWindowImageDisplay += new EventHandler(this.window_OnWindowImageDisplay);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.grid);
            this.panel2.Controls.Add(this.lblMsg);
            this.panel2.Controls.Add(this.btnOk);
            this.panel2.Controls.Add(this.btnCancel);
            this.panel2.Dock = DockStyle.Right;
            this.panel2.Location = new Point(560, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(330, 425);
            this.panel2.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.Font = new Font("宋体", 12F);
            this.label1.ForeColor = Color.Blue;
            this.label1.Location = new Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new Size(314, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "标定点实际坐标";
            // 
            // colNo
            // 
            this.colNo.HeaderText = "序号";
            this.colNo.Name = "colNo";
            this.colNo.ReadOnly = true;
            this.colNo.FillWeight = 40F;
            // 
            // colPixel
            // 
            this.colPixel.HeaderText = "图像位置(列,行)";
            this.colPixel.Name = "colPixel";
            this.colPixel.ReadOnly = true;
            this.colPixel.FillWeight = 110F;
            // 
            // colX
            // 
            this.colX.HeaderText = "X";
            this.colX.Name = "colX";
            this.colX.FillWeight = 80F;
            // 
            // colY
            // 
            this.colY.HeaderText = "Y";
            this.colY.Name = "colY";
            this.colY.FillWeight = 80F;
            // 
            // grid
            // 
            this.grid.AllowUserToAddRows = false;
            this.grid.AllowUserToDeleteRows = false;
            this.grid.AllowUserToResizeRows = false;
            this.grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.grid.ColumnHeadersHeight = 24;
            this.grid.Columns.AddRange(new DataGridViewColumn[] { this.colNo, this.colPixel, this.colX, this.colY });
            this.grid.Location = new Point(8, 32);
            this.grid.MultiSelect = false;
            this.grid.Name = "grid";
            this.grid.RowHeadersVisible = false;
            this.grid.RowTemplate.Height = 24;
            this.grid.Size = new Size(314, 246);
            this.grid.TabIndex = 1;
            this.grid.CurrentCellChanged += new EventHandler(this.grid_CurrentCellChanged);
            // 
            // lblMsg
            // 
            this.lblMsg.ForeColor = Color.Blue;
            this.lblMsg.Location = new Point(8, 284);
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.Size = new Size(314, 44);
            this.lblMsg.TabIndex = 2;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnOk.Font = new Font("宋体", 12F);
            this.btnOk.ForeColor = Color.Blue;
            this.btnOk.Location = new Point(8, 345);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(314, 28);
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
            this.btnCancel.Location = new Point(8, 385);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(314, 28);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // FrmCalibrate
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(890, 425);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.MinimizeBox = false;
            this.Name = "FrmCalibrate";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "九点标定";
            this.Shown += new EventHandler(this.FrmCalibrate_Shown);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.grid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
