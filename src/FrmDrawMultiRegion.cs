/*
 * Lets the user build a list of named regions over an image. The constructor pairs the stored
 * regions with names, 绘制 draws one pending region, 添加 moves it into the list under a checked name,
 * 删除 removes the selected entry, and 保存 hands new lists to the caller. The regions list, the names
 * list and the list box items share one index, and each step that changes one of them changes all
 * three. Drawing runs synchronously inside the draw button handler, and a flag blocks a second
 * draw and closing the form until it returns. Each redraw paints the list and the pending region
 * through the window's image display event; with no image that handler is called directly on a
 * cleared window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Calculators;

namespace Operators
{
    /// <summary>
    /// 绘制多个区域
    /// Shows an image with the regions already saved, lets the user draw more regions of a chosen
    /// type (left drag, right click confirms), name them and remove them. "保存" closes with OK;
    /// Regions and RegionNames then hold the list, one region and one name per entry, same order.
    /// </summary>
    public class FrmDrawMultiRegion : Form
    {
        /// <summary>
        /// The region types that HalconUtils.DrawROI can draw, in the order of the type box.
        /// </summary>
        private static readonly BaseRegion.RegionType[] TYPES = new BaseRegion.RegionType[] {
            BaseRegion.RegionType.RECTANGLE,
            BaseRegion.RegionType.RECTANGLE2,
            BaseRegion.RegionType.CIRCLE,
            BaseRegion.RegionType.ELLIPSE,
            BaseRegion.RegionType.REGION
        };
        /// <summary>
        /// Indexed the same as TYPES; the type box index picks from both, so the two arrays must
        /// keep the same length and order.
        /// </summary>
        private static readonly string[] TYPE_NAMES = new string[] { "矩形区域", "旋转矩形区域", "圆形区域", "椭圆区域", "任意区域" };
        /// <summary>
        /// Colours of the listed regions, by list index.
        /// </summary>
        private static readonly string[] COLORS = new string[] { "green", "yellow", "#00ffff", "#ff00ff", "#ffa500", "#7fff00", "#1e90ff", "#ff7f50" };

        /// <summary>
        /// May be null or empty; then only the regions are painted, on a cleared window.
        /// </summary>
        private HObject image;
        /// <summary>
        /// Working copies; the caller's lists are left untouched until "保存".
        /// </summary>
        private List<HObject> regions = new List<HObject>();
        /// <summary>
        /// Same length and order as regions and lbNames.Items; checkName tests new names against
        /// it.
        /// </summary>
        private List<string> names = new List<string>();
        /// <summary>
        /// 已绘制但未添加的区域
        /// </summary>
        private HObject drawn;
        /// <summary>
        /// True while DrawROI runs in btnDraw_Click; it makes a second click on 绘制 do nothing and
        /// cancels any close.
        /// </summary>
        private bool drawing;

        /// <summary>
        /// Set only by btnSave_Click, as new lists filled from the working lists.
        /// </summary>
        private List<HObject> resultRegions;
        private List<string> resultNames;

        protected HWindowPlusControl window;
        private Panel panel1;
        private Panel panel2;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label lblMsg;
        private ComboBox cbType;
        private Button btnDraw;
        private TextBox tbName;
        private Button btnAdd;
        private ListBox lbNames;
        private Button btnRemove;
        private Button btnSave;
        private Button btnCancel;
        private IContainer components = null;

        /// <summary>
        /// The regions, one object each, set when the dialog closes with "保存" (null before).
        /// </summary>
        public List<HObject> Regions
        {
            get { return resultRegions; }
        }

        /// <summary>
        /// The region names, in the same order as Regions. None is empty, none holds '|' (the
        /// caller joins them with it) and none repeats.
        /// </summary>
        public List<string> RegionNames
        {
            get { return resultNames; }
        }

        #region 初始化

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="image">显示图像，可为null</param>
        /// <param name="names">已有区域名称，可为null</param>
        /// <param name="regions">已有区域，可为null</param>
        public FrmDrawMultiRegion(HObject image, List<string> names, List<HObject> regions)
        {
            InitializeComponent();

            this.image = image;

            // Each stored region is paired with the name at the same index. A missing, empty or
            // repeated name gets a generated one; names without a region are dropped.
            if (regions != null)
            {
                for (int i = 0; i < regions.Count; i++)
                {
                    HObject reg = regions[i];
                    // Null or empty objects are skipped, but the name is still taken from the
                    // caller's index i, so pairing follows the caller's order.
                    if (reg == null || reg.CountObj() == 0)
                        continue;
                    string name = (names != null && i < names.Count) ? names[i] : null;
                    // A name failing checkName, including one already taken by an earlier entry,
                    // is replaced; e.g. names {"A","A"} give "A", then 区域2, since names then holds
                    // one entry and nextName starts at 2.
                    if (checkName(name) != null)
                        name = nextName();
                    this.regions.Add(reg);
                    this.names.Add(name);
                    lbNames.Items.Add(name);
                }
            }

            // Filled in TYPE_NAMES order so SelectedIndex indexes TYPES directly.
            cbType.Items.AddRange(TYPE_NAMES);
            cbType.SelectedIndex = 0;
            tbName.Text = nextName();

            window.InitWindow("blue", "margin", 1);
            window.dispImage(image, true, true);
            showMessage("选择区域类型后点击“绘制”，左键拖动，右键确定；输入名称后点击“添加”");
        }

        /// <summary>
        /// Without an image, showRegions clears the window and calls the display handler itself.
        /// </summary>
        private void FrmDrawMultiRegion_Shown(object sender, EventArgs e)
        {
            // The window has its final size only now, so the image is fitted again.
            if (image != null && image.CountObj() > 0)
                window.dispImage(image, true, true);
            else
                showRegions();
        }

        #endregion 初始化

        #region 显示

        /// <summary>
        /// Draws the listed regions with their names, the selected one thicker, and the pending
        /// region in red. Called by the window after it redraws the image (also on pan and zoom).
        /// </summary>
        private void window_OnWindowImageDisplay(object sender, EventArgs e)
        {
            HTuple win = window.HalconWindow;
            HOperatorSet.SetDraw(win, "margin");
            HOperatorSet.SetFont(win, "-mono-12-");
            // Text sits 15 window pixels above a region, converted to image rows.
            double imgScale = window.Width > 0 ? window.ImagePart.Width / (1.0 * window.Width) : 1;
            for (int i = 0; i < regions.Count; i++)
            {
                // Colours repeat every eight entries and follow the list index, so removing a
                // region shifts the colours of those after it.
                HOperatorSet.SetColor(win, COLORS[i % COLORS.Length]);
                // The list box index matches the regions index, so the selected entry is the one
                // drawn thicker.
                HOperatorSet.SetLineWidth(win, i == lbNames.SelectedIndex ? 3 : 1);
                HOperatorSet.DispRegion(regions[i], win);
                HTuple r1, c1, r2, c2;
                HOperatorSet.SmallestRectangle1(regions[i], out r1, out c1, out r2, out c2);
                // No name is written when the bounding box tuple is empty.
                if (r1.Length > 0)
                {
                    // Below the region when there is no room above it inside the image; never left of it.
                    double textRow = r1.D - 15 * imgScale;
                    // Example: with a scale of 2 and a region whose top row is 10, the text row is
                    // 10 - 30 = -20, so it moves to 4 rows below the region's bottom row.
                    if (textRow < 0)
                        textRow = r2.D + 2 * imgScale;
                    // Math.Max keeps the text at column 0 or right of it when the region reaches
                    // past the left edge.
                    HOperatorSet.SetTposition(win, textRow, Math.Max(0, c1.D));
                    HOperatorSet.WriteString(win, names[i]);
                }
            }
            // Drawn after the listed regions, so the pending one lies on top.
            if (drawn != null && drawn.CountObj() > 0)
            {
                HOperatorSet.SetColor(win, "red");
                HOperatorSet.SetLineWidth(win, 2);
                HOperatorSet.DispRegion(drawn, win);
            }
            // Back to the look set by InitWindow.
            HOperatorSet.SetColor(win, "blue");
            HOperatorSet.SetLineWidth(win, 1);
        }

        /// <summary>
        /// With an image, dispImage repaints it and the display event paints the regions; without
        /// one, the window is cleared, the handler is called here and the control is refreshed.
        /// </summary>
        private void showRegions()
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

        #endregion 显示

        #region 名称

        /// <summary>
        /// Why a name cannot be used, or null if it can.
        /// </summary>
        private string checkName(string name)
        {
            // Rules are checked in order: blank, then '|', then a repeat, and the first failing
            // one is reported.
            if (name == null || name.Trim().Length == 0)
                return "名称不能为空";
            if (name.IndexOf('|') >= 0)
                return "名称不能包含“|”";
            // Exact, case-sensitive string comparison, as List.Contains uses string equality.
            if (names.Contains(name))
                return "名称“" + name + "”已存在";
            return null;
        }

        /// <summary>
        /// The first free name of the form 区域N.
        /// </summary>
        private string nextName()
        {
            // Starts at the count plus one and counts up; e.g. with names 区域1 and 区域3, n starts at
            // 3, 区域3 is taken, and 区域4 is returned.
            int n = names.Count + 1;
            while (names.Contains("区域" + n))
                n++;
            return "区域" + n;
        }

        #endregion 名称

        #region 按钮

        /// <summary>
        /// 绘制区域
        /// </summary>
        private void btnDraw_Click(object sender, EventArgs e)
        {
            if (drawing || cbType.SelectedIndex < 0)
                return;
            BaseRegion.RegionType type = TYPES[cbType.SelectedIndex];
            drawing = true;
            // Panning and the context menu use the same left drag and right click as the drawing,
            // so they are switched off while it runs.
            bool autoEvent = window.AutoEvent;
            window.AutoEvent = false;
            // Disabling the side panel keeps its buttons and list from changing the lists while
            // the drawing runs.
            panel2.Enabled = false;
            showMessage("绘制中：按住左键拖动，右键确定");
            HObject region = null;
            try
            {
                // The previous pending region is dropped first, and the redraw removes it from the
                // screen.
                drawn = null;
                showRegions();
                // The window draws the new region in red; the finally block restores blue whether
                // DrawROI returns or throws.
                HOperatorSet.SetColor(window.HalconWindow, "red");
                // Blocks until the right click that confirms the drawing.
                region = HalconUtils.DrawROI(type, window.HalconWindow);
            }
            finally
            {
                HOperatorSet.SetColor(window.HalconWindow, "blue");
                // Restores the AutoEvent value saved before the drawing, not a fixed true.
                window.AutoEvent = autoEvent;
                panel2.Enabled = true;
                drawing = false;
            }

            // An empty result leaves drawn null, so 添加 refuses until a region is drawn again.
            if (region == null || region.CountObj() == 0)
            {
                showMessage("未绘制出区域，请重新绘制");
            }
            else
            {
                drawn = region;
                showMessage("已绘制" + TYPE_NAMES[cbType.SelectedIndex] + "，输入名称后点击“添加”");
            }
            showRegions();
        }

        /// <summary>
        /// 添加区域
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Adding needs a pending region from 绘制.
            if (drawn == null || drawn.CountObj() == 0)
            {
                showMessage("请先绘制区域");
                return;
            }
            // The trimmed text is both checked and stored, so leading and trailing spaces never
            // reach a name.
            string name = tbName.Text.Trim();
            string why = checkName(name);
            if (why != null)
            {
                showMessage(why);
                return;
            }
            // All three lists grow together to keep their indexes aligned; clearing drawn stops
            // the same region from being added twice.
            regions.Add(drawn);
            names.Add(name);
            drawn = null;
            lbNames.Items.Add(name);
            // Setting SelectedIndex raises SelectedIndexChanged, which also redraws the window.
            lbNames.SelectedIndex = lbNames.Items.Count - 1;
            tbName.Text = nextName();
            showMessage("已添加区域“" + name + "”");
            showRegions();
        }

        /// <summary>
        /// 删除选中区域
        /// </summary>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            int index = lbNames.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected.
            if (index < 0 || index >= regions.Count)
            {
                showMessage("请先在列表中选择要删除的区域");
                return;
            }
            string name = names[index];
            regions.RemoveAt(index);
            names.RemoveAt(index);
            lbNames.Items.RemoveAt(index);
            // Selects the entry now at the removed index, or the new last one; e.g. removing index
            // 2 of 3 selects index 1.
            if (lbNames.Items.Count > 0)
                lbNames.SelectedIndex = Math.Min(index, lbNames.Items.Count - 1);
            showMessage("已删除区域“" + name + "”");
            showRegions();
        }

        private void lbNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            showRegions();
        }

        /// <summary>
        /// 保存
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // The caller joins the names and writes the regions to its file; with none it has
            // nothing to write.
            if (regions.Count == 0)
            {
                showMessage("请至少添加一个区域");
                return;
            }
            // New lists, so removing or adding entries in the working lists does not change what
            // the caller gets.
            resultRegions = new List<HObject>(regions);
            resultNames = new List<string>(names);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// 取消
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel leaves Regions and RegionNames null.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void FrmDrawMultiRegion_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The drawing loop runs inside the button handler; the form stays open until it ends.
            if (drawing)
                e.Cancel = true;
        }

        #endregion 按钮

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
            this.label2 = new Label();
            this.label3 = new Label();
            this.lblMsg = new Label();
            this.cbType = new ComboBox();
            this.btnDraw = new Button();
            this.tbName = new TextBox();
            this.btnAdd = new Button();
            this.lbNames = new ListBox();
            this.btnRemove = new Button();
            this.btnSave = new Button();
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
            this.panel1.Size = new Size(610, 465);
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
            this.window.ImagePart = new Rectangle(0, 0, 610, 465);
            this.window.Location = new Point(0, 0);
            this.window.Name = "window";
            this.window.Size = new Size(610, 465);
            this.window.TabIndex = 0;
            this.window.WindowSize = new Size(610, 465);
            this.window.OnWindowImageDisplay += new EventHandler(this.window_OnWindowImageDisplay);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.cbType);
            this.panel2.Controls.Add(this.btnDraw);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.tbName);
            this.panel2.Controls.Add(this.btnAdd);
            this.panel2.Controls.Add(this.label3);
            this.panel2.Controls.Add(this.lbNames);
            this.panel2.Controls.Add(this.btnRemove);
            this.panel2.Controls.Add(this.lblMsg);
            this.panel2.Controls.Add(this.btnSave);
            this.panel2.Controls.Add(this.btnCancel);
            this.panel2.Dock = DockStyle.Right;
            this.panel2.Location = new Point(610, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(210, 465);
            this.panel2.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ForeColor = Color.Blue;
            this.label1.Location = new Point(8, 12);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "区域类型";
            // 
            // cbType
            // 
            this.cbType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbType.Location = new Point(70, 8);
            this.cbType.Name = "cbType";
            this.cbType.Size = new Size(130, 20);
            this.cbType.TabIndex = 1;
            // 
            // btnDraw
            // 
            this.btnDraw.Font = new Font("宋体", 12F);
            this.btnDraw.ForeColor = Color.Blue;
            this.btnDraw.Location = new Point(8, 36);
            this.btnDraw.Name = "btnDraw";
            this.btnDraw.Size = new Size(192, 28);
            this.btnDraw.TabIndex = 2;
            this.btnDraw.Text = "绘制";
            this.btnDraw.UseVisualStyleBackColor = true;
            this.btnDraw.Click += new EventHandler(this.btnDraw_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.ForeColor = Color.Blue;
            this.label2.Location = new Point(8, 78);
            this.label2.Name = "label2";
            this.label2.TabIndex = 3;
            this.label2.Text = "区域名称";
            // 
            // tbName
            // 
            this.tbName.Location = new Point(70, 74);
            this.tbName.Name = "tbName";
            this.tbName.Size = new Size(130, 21);
            this.tbName.TabIndex = 4;
            // 
            // btnAdd
            // 
            this.btnAdd.Font = new Font("宋体", 12F);
            this.btnAdd.ForeColor = Color.Blue;
            this.btnAdd.Location = new Point(8, 102);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new Size(192, 28);
            this.btnAdd.TabIndex = 5;
            this.btnAdd.Text = "添加";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.ForeColor = Color.Blue;
            this.label3.Location = new Point(8, 140);
            this.label3.Name = "label3";
            this.label3.TabIndex = 6;
            this.label3.Text = "区域列表";
            // 
            // lbNames
            // 
            this.lbNames.IntegralHeight = false;
            this.lbNames.Location = new Point(8, 158);
            this.lbNames.Name = "lbNames";
            this.lbNames.Size = new Size(192, 120);
            this.lbNames.TabIndex = 7;
            this.lbNames.SelectedIndexChanged += new EventHandler(this.lbNames_SelectedIndexChanged);
            // 
            // btnRemove
            // 
            this.btnRemove.Font = new Font("宋体", 12F);
            this.btnRemove.ForeColor = Color.Blue;
            this.btnRemove.Location = new Point(8, 284);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new Size(192, 28);
            this.btnRemove.TabIndex = 8;
            this.btnRemove.Text = "删除选中区域";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new EventHandler(this.btnRemove_Click);
            // 
            // lblMsg
            // 
            this.lblMsg.ForeColor = Color.Blue;
            this.lblMsg.Location = new Point(8, 318);
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.Size = new Size(192, 60);
            this.lblMsg.TabIndex = 9;
            // 
            // btnSave
            // 
            this.btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnSave.Font = new Font("宋体", 12F);
            this.btnSave.ForeColor = Color.Blue;
            this.btnSave.Location = new Point(8, 385);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(192, 28);
            this.btnSave.TabIndex = 10;
            this.btnSave.Text = "保存";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCancel.Font = new Font("宋体", 12F);
            this.btnCancel.ForeColor = Color.Blue;
            this.btnCancel.Location = new Point(8, 425);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(192, 28);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // FrmDrawMultiRegion
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(820, 465);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.MinimizeBox = false;
            this.Name = "FrmDrawMultiRegion";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "绘制多区域";
            this.Shown += new EventHandler(this.FrmDrawMultiRegion_Shown);
            this.FormClosing += new FormClosingEventHandler(this.FrmDrawMultiRegion_FormClosing);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
