/*
 * Lets a user pick a colour range on a HALCON image and shows the matching pixels live over it. A
 * centre per channel comes from the three centre boxes or from a mouse click on the window, and a
 * half-width per channel comes from a box kept in step with a trackbar. selectColorRegion
 * thresholds each channel at centre ± half-width, smooths the region and hands it to
 * showColorRegion to draw. The fields r, g and b hold the centres, with -1 meaning none chosen
 * yet, and flush lets a handler change several boxes before a single redraw. Saving copies the
 * bounds into the public RL..BH fields and isHsv.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calculators;

namespace Operators
{
    /// <summary>
    /// 颜色选择工具
    /// </summary>
    public class FrmGetColor : Form
    {
        /// <summary>
        /// Channel centres, or hue, saturation and value in HSV mode; -1 means unset, and
        /// selectColorRegion does nothing while any is -1.
        /// </summary>
        private HTuple r, g, b;
        /// <summary>
        /// True while a click on the window is awaited to pick the centre colour.
        /// </summary>
        private bool select;//选择
        /// <summary>
        /// Gate for selectColorRegion: while false, value changes update fields and boxes but draw
        /// nothing, so a batch of changes ends in one redraw.
        /// </summary>
        private bool flush;//刷新界面
        private HTuple channels;
        /// <summary>
        /// Last extracted region, owned by the form and disposed before each replacement.
        /// </summary>
        private HObject color;

        /// <summary>
        /// Saved bounds as centre minus and plus half-width, filled only by the save button.
        /// </summary>
        public int RL, RH, GL, GH, BL, BH;
        public bool isHsv;

        protected HWindowPlusControl window;
        private ToolTip toolTip1;
        private Panel panel1;
        private Panel panel2;
        private NumericUpDown nudB;
        private NumericUpDown nudG;
        private NumericUpDown nudR;
        private Button button2;
        private Button button1;
        private NumericUpDown nudBC;
        private NumericUpDown nudGC;
        private NumericUpDown nudRC;
        private TrackBar tbB;
        private TrackBar tbG;
        private TrackBar tbR;
        private Label label2;
        private Button button3;
        private CheckBox ckMove;
        private CheckBox Ckb_hsv;
        private Button button4;
        private IContainer components = null;

        #region 初始化

        /// <summary>
        /// 构造函数一，加载背景
        /// </summary>
        /// <param name="img"></param>
        public FrmGetColor(HObject img)
        {
            InitializeComponent();

            // The constructor leaves flush true with all centres at -1, so the first
            // selectColorRegion from Load returns at once until a colour is picked.
            window.InitWindow("blue", "fill", 1);
            window.dispImage(img, true, true);

            HOperatorSet.CountChannels(img, out channels);

            r = b = g = -1;

            flush = true;
        }

        /// <summary>
        /// 构造函数二，加载历史数据
        /// </summary>
        /// <param name="img">显示图像</param>
        /// <param name="r1">R上界</param>
        /// <param name="r2">R下界</param>
        /// <param name="g1">G上界</param>
        /// <param name="g2">G下界</param>
        /// <param name="b1">B上界</param>
        /// <param name="b2">B下界</param>
        /// <param name="model">颜色模式，默认RGB</param>
        public FrmGetColor(HObject img, int r1, int r2, int g1, int g2, int b1, int b2, string model)
        {
            InitializeComponent();
            window.InitWindow("blue", "fill", 1);
            // Keeps the box assignments below from redrawing while the form is half set up.
            flush = false;
            window.dispImage(img, true, true);
            HOperatorSet.CountChannels(img, out channels);
            // Centres stay -1 while the HSV box is ticked, so its handler converts nothing.
            b = r = g = -1;
            //色域模型
            if (model == "hsv") Ckb_hsv.Checked = true;
            //色阈
            nudRC.Value = (r1 + r2) / 2;
            // Integer centre and half-width from the two bounds, e.g. 40 and 100 give centre 70
            // and half-width 100 - 70 = 30.
            nudR.Value = Math.Max(r1, r2) - nudRC.Value;

            nudGC.Value = (g1 + g2) / 2;
            nudG.Value = Math.Max(g1, g2) - nudGC.Value;

            nudBC.Value = (b1 + b2) / 2;
            nudB.Value = Math.Max(b1, b2) - nudBC.Value;
            // Set here too: a centre of 0 leaves its box unchanged, which raises no ValueChanged.
            r = (int)nudRC.Value; g = (int)nudGC.Value; b = (int)nudBC.Value;

            flush = true;
        }

        #endregion 初始化

        /// <summary>
        /// 动态展示颜色设置
        /// </summary>
        private void showColorRegion()
        {
            //向前刷新缓冲区
            HOperatorSet.SetSystem("flush_graphic", "false");

            // Redraws the image and then the region while graphics flushing is off, so both appear
            // in one refresh.
            window.dispImage();

            window.dispReg(color, false, "blue", 1, "fill");

            //刷新缓冲区
            HOperatorSet.SetSystem("flush_graphic", "true");
        }

        /// <summary>
        /// 根据对应通道阈值提取颜色
        /// </summary>
        private void selectColorRegion()
        {
            // Nothing is drawn until all three centres exist and no batch update is in progress.
            if (!flush || r == -1 || g == -1 || b == -1)
                return;
            // Bounds are clamped to 0..255, e.g. centre 250 with half-width 10 gives 240..255, and
            // centre 5 with 20 gives 0..25.
            int rl = Convert.ToInt32(r - nudR.Value < 0 ? 0 : r - nudR.Value);
            int rh = Convert.ToInt32(r + nudR.Value > 255 ? 255 : r + nudR.Value);
            int gl = Convert.ToInt32(g - nudG.Value < 0 ? 0 : g - nudG.Value);
            int gh = Convert.ToInt32(g + nudG.Value > 255 ? 255 : g + nudG.Value);
            int bl = Convert.ToInt32(b - nudB.Value < 0 ? 0 : b - nudB.Value);
            int bh = Convert.ToInt32(b + nudB.Value > 255 ? 255 : b + nudB.Value);

            // Thresholds run on a clone of the window dump, which is disposed below.
            HObject img = window.dumpWindowImage().Clone();

            HObject RegCol1, RegCol2, RegCol3;

            // With one channel the three ranges apply to the same grey image and are unioned, so a
            // pixel counts if it falls in any of them.
            if (channels == 1)
            {
                HOperatorSet.Threshold(img, out RegCol1, rl, rh);
                HOperatorSet.Threshold(img, out RegCol2, gl, gh);
                HOperatorSet.Threshold(img, out RegCol3, bl, bh);

                HOperatorSet.Union2(RegCol1, RegCol2, out RegCol1);
                HOperatorSet.Union2(RegCol1, RegCol3, out RegCol1);
            }
            else
            {
                HObject img1, img2, img3;
                HOperatorSet.Decompose3(img, out img1, out img2, out img3);
                if (Ckb_hsv.Checked)//hsv颜色空间
                {
                    // In HSV mode the same bounds are applied to hue, saturation and value instead
                    // of red, green and blue.
                    HOperatorSet.TransFromRgb(img1, img2, img3, out img1, out img2, out img3, "hsv");
                }

                HOperatorSet.Threshold(img1, out RegCol1, rl, rh);
                HOperatorSet.Threshold(img2, out RegCol2, gl, gh);
                HOperatorSet.Threshold(img3, out RegCol3, bl, bh);
                img1.Dispose(); img2.Dispose(); img3.Dispose();

                // With colour, a pixel must lie inside all three channel ranges.
                HOperatorSet.Intersection(RegCol1, RegCol2, out RegCol1);
                HOperatorSet.Intersection(RegCol1, RegCol3, out RegCol1);
            }
            img.Dispose(); RegCol2.Dispose(); RegCol3.Dispose();

            // Opening with radius 2 drops specks and closing with radius 3 fills small gaps before
            // the result is kept.
            HOperatorSet.OpeningCircle(RegCol1, out RegCol2, 2);
            HOperatorSet.ClosingCircle(RegCol2, out RegCol3, 3);
            RegCol1.Dispose(); RegCol2.Dispose();
            // The previous region is released before the clone replaces it.
            if (color != null) color.Dispose();
            color = RegCol3.Clone();
            RegCol3.Dispose();
            showColorRegion();
        }

        private void FrmGetColor_Load(object sender, EventArgs e)
        {
            select = false;
            window.dispImage();
            selectColorRegion();
        }

        /// <summary>
        /// 数值调节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void nud_Change(object sender, EventArgs e)
        {
            // Pushes a half-width box into its trackbar; the trackbar handler then writes the same
            // value back, which raises no event, and redraws. With linking on, that handler also
            // moves the other two channels.
            var tmp = (NumericUpDown)sender;
            int value = Convert.ToInt32(tmp.Value);
            if (tmp == nudB)
            {
                if (tbB.Value != value)
                    tbB.Value = value;
            }
            else if (tmp == nudR)
            {
                if (tbR.Value != value)
                    tbR.Value = value;
            }
            else if (tmp == nudG)
            {
                if (tbG.Value != value)
                    tbG.Value = value;
            }
        }

        /// <summary>
        /// 滚动条调节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void trk_Change(object sender, EventArgs e)
        {
            var tmp = (TrackBar)sender;
            // When unlinked, only the moved trackbar's own box is updated.
            if (!ckMove.Checked)
            {
                if (tmp == tbB)
                {
                    nudB.Value = Convert.ToDecimal(tmp.Value);
                }
                else if (tmp == tbR)
                {
                    nudR.Value = Convert.ToDecimal(tmp.Value);
                }
                else if (tmp == tbG)
                {
                    nudG.Value = Convert.ToDecimal(tmp.Value);
                }
            }
            else
            {
                // Linked mode copies one half-width to all channels. Assigning a trackbar
                // re-enters this handler, but it stops once all three hold the same value, since
                // an unchanged Value raises no event.
                tbB.Value = tbR.Value = tbG.Value = tmp.Value;
                nudB.Value = nudR.Value = nudG.Value = Convert.ToDecimal(tmp.Value);
            }
            selectColorRegion();
        }

        /// <summary>
        /// 颜色一调节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void nudRC_ValueChanged(object sender, EventArgs e)
        {
            // Each centre box writes its centre and redraws; nothing appears until the other two
            // centres are set as well.
            r = new HTuple(Convert.ToInt32(nudRC.Value));
            selectColorRegion();
        }

        /// <summary>
        /// 颜色二调节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void nudGC_ValueChanged(object sender, EventArgs e)
        {
            g = new HTuple(Convert.ToInt32(nudGC.Value));
            selectColorRegion();
        }

        /// <summary>
        /// 颜色三调节
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void nudBC_ValueChanged(object sender, EventArgs e)
        {
            b = new HTuple(Convert.ToInt32(nudBC.Value));
            selectColorRegion();
        }

        /// <summary>
        /// 点选选择颜色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button1_Click(object sender, EventArgs e)
        {
            window.dispImage();
            window.setCursor(Cursors.Cross);
            // Disabling panel2 blocks every control, including save and cancel, until the next
            // click on the window.
            select = true;
            panel2.Enabled = !select;
        }

        /// <summary>
        /// 窗口鼠标单击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void window_HMouseDown(object sender, HMouseEventArgs e)
        {
            if (select)
            {
                // The three centre boxes below would each redraw, so drawing is held until all
                // three are set.
                flush = false;
                HTuple[] rgb = window.getCurrentMouseRGB();
                HTuple r, g, b;
                if (Ckb_hsv.Checked)
                {
                    // The clicked pixel is turned into hue, saturation and value when HSV mode is
                    // on, so the centres match the thresholded space.
                    HalconUtils.RgbToHsv(rgb[0], rgb[1], rgb[2], out r, out g, out b);
                }
                else
                {
                    r = rgb[0];
                    g = rgb[1];
                    b = rgb[2];
                }

                nudRC.Value = Convert.ToDecimal(r.I);
                nudGC.Value = Convert.ToDecimal(g.I);
                nudBC.Value = Convert.ToDecimal(b.I);
                // Set here too: a box whose value does not change raises no ValueChanged.
                this.r = r.I; this.g = g.I; this.b = b.I;
                flush = true;
                selectColorRegion();
                select = false;
                panel2.Enabled = !select;
                window.setCursor(Cursors.Default);
            }
        }

        /// <summary>
        /// 色域空间切换
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // HSV needs three channels; unticking here re-enters this handler, which then finds
            // nothing to convert.
            if (Ckb_hsv.Checked && channels != 3)
            {
                MessageBox.Show("图像不是彩色图，无法使用HSV色域");
                Ckb_hsv.Checked = false;
                return;
            }
            // Converts the current centres into the new space so the same colour stays chosen. A
            // grey image has no colour space to leave: unticking the box above re-enters here.
            if (channels == 3 && r != -1 && g != -1 && b != -1)
            {
                if (Ckb_hsv.Checked)
                {
                    HTuple h, s, v;
                    HalconUtils.RgbToHsv(r, g, b, out h, out s, out v);
                    // Each assignment also updates its centre field through the box's ValueChanged
                    // handler.
                    nudRC.Value = h.I;
                    nudGC.Value = s.I;
                    nudBC.Value = v.I;
                }
                else
                {
                    HTuple cr, cg, cb;
                    HalconUtils.HsvToRgb(r, g, b, out cr, out cg, out cb);
                    nudRC.Value = cr.I;
                    nudGC.Value = cg.I;
                    nudBC.Value = cb.I;
                }
                selectColorRegion();
            }
        }

        /// <summary>
        /// 窗口被调整大小后，重新显示颜色
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void window_OnWindowControlled(object sender, EventArgs e)
        {
            // Redraws image and region after the window view changes.
            showColorRegion();
        }

        /// <summary>
        /// 自动颜色，根据当前选择的颜色，设置阈值
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button4_Click(object sender, EventArgs e)
        {
            // Aborts only when all three centres are unset.
            if (r == -1 && g == -1 && b == -1)
            {
                MessageBox.Show("请先选择颜色");
                return;
            }
            flush = false;
            HObject img = window.dumpWindowImage().Clone();

            // Fixed half-widths: 20 per channel for grey or RGB, and 10, 80, 70 for hue,
            // saturation and value.
            if (channels == 1)
            {
                nudR.Value = 20;
                nudG.Value = 20;
                nudB.Value = 20;
            }
            else
            {
                if (Ckb_hsv.Checked)
                {
                    nudR.Value = 10;
                    nudG.Value = 80;
                    nudB.Value = 70;
                }
                else
                {
                    nudR.Value = 20;
                    nudG.Value = 20;
                    nudB.Value = 20;
                }
            }
            flush = true;
            selectColorRegion();
        }

        /// <summary>
        /// 保存颜色组，包括各个通道
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button2_Click(object sender, EventArgs e)
        {
            // Stores centre ± half-width, e.g. centre 100 with half-width 20 gives 80 and 120. The
            // button carries DialogResult.OK, so the form closes with OK after this runs.
            isHsv = Ckb_hsv.Checked;
            RL = Convert.ToInt32(r - nudR.Value);
            RH = Convert.ToInt32(r + nudR.Value);
            GL = Convert.ToInt32(g - nudG.Value);
            GH = Convert.ToInt32(g + nudG.Value);
            BL = Convert.ToInt32(b - nudB.Value);
            BH = Convert.ToInt32(b + nudB.Value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the window and the control panel and wires events: half-width boxes to
        /// nud_Change, trackbars to trk_Change, centre boxes to their own handlers and the HSV box
        /// to checkBox1_CheckedChanged. All boxes and trackbars range over 0..255, and the save and
        /// cancel buttons carry the OK and Cancel dialog results.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.toolTip1 = new ToolTip(this.components);
            this.panel1 = new Panel();
            this.window = new HWindowPlusControl();
            this.panel2 = new Panel();
            this.button4 = new Button();
            this.Ckb_hsv = new CheckBox();
            this.ckMove = new CheckBox();
            this.button3 = new Button();
            this.label2 = new Label();
            this.nudBC = new NumericUpDown();
            this.nudGC = new NumericUpDown();
            this.nudRC = new NumericUpDown();
            this.tbB = new TrackBar();
            this.tbG = new TrackBar();
            this.tbR = new TrackBar();
            this.nudB = new NumericUpDown();
            this.nudG = new NumericUpDown();
            this.nudR = new NumericUpDown();
            this.button2 = new Button();
            this.button1 = new Button();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((ISupportInitialize)(this.nudBC)).BeginInit();
            ((ISupportInitialize)(this.nudGC)).BeginInit();
            ((ISupportInitialize)(this.nudRC)).BeginInit();
            ((ISupportInitialize)(this.tbB)).BeginInit();
            ((ISupportInitialize)(this.tbG)).BeginInit();
            ((ISupportInitialize)(this.tbR)).BeginInit();
            ((ISupportInitialize)(this.nudB)).BeginInit();
            ((ISupportInitialize)(this.nudG)).BeginInit();
            ((ISupportInitialize)(this.nudR)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.window);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(610, 425);
            this.panel1.TabIndex = 24;
            // 
            // window
            // 
            this.window.AutoEvent = true;
            this.window.AutoMouseRGB = true;
            this.window.BackColor = Color.Black;
            this.window.BorderColor = Color.Black;
            this.window.Cursor = Cursors.Default;
            this.window.Dock = DockStyle.Fill;
            this.window.ImagePart = new Rectangle(0, 0, 570, 480);
            this.window.Location = new Point(0, 0);
            this.window.Name = "window";
            this.window.Size = new Size(610, 425);
            this.window.TabIndex = 22;
            this.window.WindowSize = new Size(610, 425);
            this.window.OnWindowControlled += new EventHandler(this.window_OnWindowControlled);
            this.window.HMouseDown += new HMouseEventHandler(this.window_HMouseDown);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.button4);
            this.panel2.Controls.Add(this.Ckb_hsv);
            this.panel2.Controls.Add(this.ckMove);
            this.panel2.Controls.Add(this.button3);
            this.panel2.Controls.Add(this.label2);
            this.panel2.Controls.Add(this.nudBC);
            this.panel2.Controls.Add(this.nudGC);
            this.panel2.Controls.Add(this.nudRC);
            this.panel2.Controls.Add(this.tbB);
            this.panel2.Controls.Add(this.tbG);
            this.panel2.Controls.Add(this.tbR);
            this.panel2.Controls.Add(this.nudB);
            this.panel2.Controls.Add(this.nudG);
            this.panel2.Controls.Add(this.nudR);
            this.panel2.Controls.Add(this.button2);
            this.panel2.Controls.Add(this.button1);
            this.panel2.Dock = DockStyle.Right;
            this.panel2.Location = new Point(610, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(232, 425);
            this.panel2.TabIndex = 25;
            // 
            // button4
            // 
            this.button4.Font = new Font("宋体", 12F);
            this.button4.ForeColor = Color.Blue;
            this.button4.Location = new Point(16, 182);
            this.button4.Name = "button4";
            this.button4.Size = new Size(135, 28);
            this.button4.TabIndex = 39;
            this.button4.Text = "自动颜色";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new EventHandler(this.button4_Click);
            // 
            // Ckb_hsv
            // 
            this.Ckb_hsv.AutoSize = true;
            this.Ckb_hsv.ForeColor = Color.Blue;
            this.Ckb_hsv.Location = new Point(90, 12);
            this.Ckb_hsv.Name = "Ckb_hsv";
            this.Ckb_hsv.Size = new Size(42, 16);
            this.Ckb_hsv.TabIndex = 38;
            this.Ckb_hsv.Text = "HSV";
            this.Ckb_hsv.UseVisualStyleBackColor = true;
            this.Ckb_hsv.CheckedChanged += new EventHandler(this.checkBox1_CheckedChanged);
            // 
            // ckMove
            // 
            this.ckMove.AutoSize = true;
            this.ckMove.ForeColor = Color.Blue;
            this.ckMove.Location = new Point(153, 12);
            this.ckMove.Name = "ckMove";
            this.ckMove.Size = new Size(48, 16);
            this.ckMove.TabIndex = 37;
            this.ckMove.Text = "连动";
            this.ckMove.UseVisualStyleBackColor = true;
            // 
            // button3
            // 
            this.button3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.button3.DialogResult = DialogResult.Cancel;
            this.button3.Font = new Font("宋体", 12F);
            this.button3.ForeColor = Color.Blue;
            this.button3.Location = new Point(16, 377);
            this.button3.Name = "button3";
            this.button3.Size = new Size(185, 28);
            this.button3.TabIndex = 36;
            this.button3.Text = "取消";
            this.button3.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("宋体", 12F);
            this.label2.ForeColor = Color.Blue;
            this.label2.Location = new Point(6, 9);
            this.label2.Name = "label2";
            this.label2.Size = new Size(40, 16);
            this.label2.TabIndex = 35;
            this.label2.Text = "范围";
            // 
            // nudBC
            // 
            this.nudBC.BackColor = Color.Blue;
            this.nudBC.Location = new Point(168, 189);
            this.nudBC.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.nudBC.Name = "nudBC";
            this.nudBC.Size = new Size(48, 21);
            this.nudBC.TabIndex = 34;
            this.nudBC.ValueChanged += new EventHandler(this.nudBC_ValueChanged);
            // 
            // nudGC
            // 
            this.nudGC.BackColor = Color.Lime;
            this.nudGC.Location = new Point(168, 168);
            this.nudGC.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.nudGC.Name = "nudGC";
            this.nudGC.Size = new Size(48, 21);
            this.nudGC.TabIndex = 33;
            this.nudGC.ValueChanged += new EventHandler(this.nudGC_ValueChanged);
            // 
            // nudRC
            // 
            this.nudRC.BackColor = Color.Red;
            this.nudRC.Location = new Point(168, 147);
            this.nudRC.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.nudRC.Name = "nudRC";
            this.nudRC.Size = new Size(48, 21);
            this.nudRC.TabIndex = 32;
            this.nudRC.ValueChanged += new EventHandler(this.nudRC_ValueChanged);
            // 
            // tbB
            // 
            this.tbB.LargeChange = 3;
            this.tbB.Location = new Point(60, 98);
            this.tbB.Maximum = 255;
            this.tbB.Name = "tbB";
            this.tbB.Size = new Size(156, 45);
            this.tbB.TabIndex = 30;
            this.tbB.TickStyle = TickStyle.None;
            this.tbB.ValueChanged += new EventHandler(this.trk_Change);
            // 
            // tbG
            // 
            this.tbG.LargeChange = 3;
            this.tbG.Location = new Point(60, 66);
            this.tbG.Maximum = 255;
            this.tbG.Name = "tbG";
            this.tbG.Size = new Size(156, 45);
            this.tbG.TabIndex = 29;
            this.tbG.TickStyle = TickStyle.None;
            this.tbG.ValueChanged += new EventHandler(this.trk_Change);
            // 
            // tbR
            // 
            this.tbR.LargeChange = 3;
            this.tbR.Location = new Point(60, 34);
            this.tbR.Maximum = 255;
            this.tbR.Name = "tbR";
            this.tbR.Size = new Size(156, 45);
            this.tbR.TabIndex = 31;
            this.tbR.TickStyle = TickStyle.None;
            this.tbR.ValueChanged += new EventHandler(this.trk_Change);
            // 
            // nudB
            // 
            this.nudB.BackColor = Color.Blue;
            this.nudB.Location = new Point(6, 98);
            this.nudB.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.nudB.Name = "nudB";
            this.nudB.Size = new Size(48, 21);
            this.nudB.TabIndex = 28;
            this.nudB.ValueChanged += new EventHandler(this.nud_Change);
            // 
            // nudG
            // 
            this.nudG.BackColor = Color.Lime;
            this.nudG.Location = new Point(6, 66);
            this.nudG.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.nudG.Name = "nudG";
            this.nudG.Size = new Size(48, 21);
            this.nudG.TabIndex = 27;
            this.nudG.ValueChanged += new EventHandler(this.nud_Change);
            // 
            // nudR
            // 
            this.nudR.BackColor = Color.Red;
            this.nudR.Location = new Point(6, 34);
            this.nudR.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.nudR.Name = "nudR";
            this.nudR.Size = new Size(48, 21);
            this.nudR.TabIndex = 26;
            this.nudR.ValueChanged += new EventHandler(this.nud_Change);
            // 
            // button2
            // 
            this.button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.button2.DialogResult = DialogResult.OK;
            this.button2.Font = new Font("宋体", 12F);
            this.button2.ForeColor = Color.Blue;
            this.button2.Location = new Point(16, 337);
            this.button2.Name = "button2";
            this.button2.Size = new Size(185, 28);
            this.button2.TabIndex = 25;
            this.button2.Text = "保存";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // button1
            // 
            this.button1.Font = new Font("宋体", 12F);
            this.button1.ForeColor = Color.Blue;
            this.button1.Location = new Point(16, 147);
            this.button1.Name = "button1";
            this.button1.Size = new Size(135, 28);
            this.button1.TabIndex = 24;
            this.button1.Text = "选择颜色";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // FrmGetColor
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(842, 425);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Name = "FrmGetColor";
            this.Text = "获取颜色";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.FrmGetColor_Load);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((ISupportInitialize)(this.nudBC)).EndInit();
            ((ISupportInitialize)(this.nudGC)).EndInit();
            ((ISupportInitialize)(this.nudRC)).EndInit();
            ((ISupportInitialize)(this.tbB)).EndInit();
            ((ISupportInitialize)(this.tbG)).EndInit();
            ((ISupportInitialize)(this.tbR)).EndInit();
            ((ISupportInitialize)(this.nudB)).EndInit();
            ((ISupportInitialize)(this.nudG)).EndInit();
            ((ISupportInitialize)(this.nudR)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
