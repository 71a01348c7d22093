/*
 * Edits one operator's calculator settings in place and lets the user try them on a chosen image.
 * LoadFromCalc fills the controls from op.calc while the loading flag keeps change handlers quiet,
 * then hosts the calculator's own parameter panel. CopyToCalc writes the controls back before a
 * run or a save, and whenever focus enters that panel. LoadImage shows a clone of the chosen
 * source, and PreviewRegion or a run result stores a region in overlay, which
 * window_OnWindowImageDisplay draws again after each zoom or pan. Saving with a new type or mode
 * rebuilds the pack from the new class's default parameters and reloads the whole form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Calculators;

namespace Operators
{
    /// <summary>
    /// 算子设置窗口：编辑一个算子包的计算类别、输入选择、判定范围和算子参数，并可试运行
    /// </summary>
    public class FrmOperator : Form
    {
        /// <summary>
        /// The step being edited. The form changes it in place (calc, pack, Enable, HasResult),
        /// because callers neither read a result back nor dispose the form.
        /// </summary>
        private BasedOperator op;
        /// <summary>
        /// Set while controls are filled from the operator, so their change handlers do nothing.
        /// </summary>
        private bool loading;
        /// <summary>
        /// The operator's own parameter panel currently hosted in pnlParas. It belongs to the
        /// operator and is taken out again before the form is disposed.
        /// </summary>
        private CtrlParameters hostedParas;
        /// <summary>
        /// Region drawn over the image (result or region preview); redrawn after zoom and pan.
        /// </summary>
        private HObject overlay;
        /// <summary>
        /// Colour of overlay. ShowOverlay sets it and uses red when it is given an empty colour.
        /// </summary>
        private string overlayColor = "blue";
        /// <summary>
        /// Shared instance whose image, ROI, model and calibration lists supply the names in the
        /// combo boxes.
        /// </summary>
        private CalculatorGlobal GlobalVars = CalculatorGlobal.GetInstance();

        // Labels of x1..x5 for each region type (index = BaseRegion type); null = unused.
        private static readonly string[][] xLabels = new string[][]
        {
            new string[] { null, null, null, null, null },
            new string[] { "圆心列", "圆心行", "半径", null, null },
            new string[] { "圆心列", "圆心行", "外半径", "内半径", null },
            new string[] { "左上列", "左上行", "宽度", "高度", null },
            new string[] { "中心列", "中心行", "半边长", null, null },
            new string[] { "圆心列", "圆心行", "终止角", "起始角", "半径" },
        };

        private HWindowPlusControl window;
        private Panel pnlEdit;
        private Panel pnlRight;
        private Panel pnlParas;
        private Panel pnlHelp;
        private Panel pnlResult;
        private ComboBox cbType;
        private ComboBox cbMode;
        private TextBox tbName;
        private ComboBox cbImage;
        private TextBox tbImagePath;
        private Button btnBrowse;
        private ComboBox cbReg;
        private ComboBox cbRegType;
        private Button btnDraw;
        /// <summary>
        /// Values x1..x5 of the self-drawn region. UpdateEnables renames lbX and enables each box
        /// only where xLabels gives the current type a label.
        /// </summary>
        private NumericUpDown[] nudX;
        private Label[] lbX;
        private ComboBox cbModel;
        private ComboBox cbCalib;
        private NumericUpDown nudMax;
        private NumericUpDown nudMin;
        private NumericUpDown nudField;
        private NumericUpDown nudTransform;
        private TextBox tbOcrStd;
        private CheckBox ckEnable;
        private CheckBox ckHasResult;
        /// <summary>
        /// Passed to calc.Calculate as its second argument on a trial run. It is not part of
        /// CopyToCalc.
        /// </summary>
        private NumericUpDown nudTime;
        private Button btnRun;
        private Button btnSave;
        private Label lbResult;
        private Label lbError;
        private Label lbTime;
        private TextBox tbHelp;
        private PictureBox picHelp;

        #region 初始化

        /// <summary>
        /// op is stored before the controls exist, and LoadFromCalc needs both the controls and an
        /// initialised window. The image is first shown in the Load handler.
        /// </summary>
        public FrmOperator(BasedOperator op)
        {
            this.op = op;
            InitializeComponent();
            window.InitWindow();
            LoadFromCalc();
        }

        private void FrmOperator_Load(object sender, EventArgs e)
        {
            ShowImage();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The parameter panel belongs to the operator; disposing the form must not
                // dispose it.
                DetachParas();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 从算子读取全部设置到界面
        /// </summary>
        private void LoadFromCalc()
        {
            // While loading is true, cbType, region and image-path changes neither refill modes
            // nor redraw. UpdateEnables runs once at the end instead.
            ICalculator calc = op.calc;
            loading = true;

            FillTypeCombo(calc.Type, calc.Mode);
            tbName.Text = calc.Name ?? "";

            // Sources are "无", "本地图片", eight camera entries, then the names from the global image
            // list. FillCombo drops duplicate names.
            List<string> images = new List<string>();
            images.Add("无");
            images.Add("本地图片");
            for (int i = 1; i <= 8; i++)
                images.Add("相机" + i + "图片");
            images.AddRange(GlobalVars.ImageList.GetNameList());
            FillCombo(cbImage, images, calc.selectImage, "无");
            tbImagePath.Text = calc.ImagePath ?? "";

            List<string> regs = new List<string>();
            regs.Add("自绘区域");
            regs.AddRange(GlobalVars.RoiList.GetNameList());
            FillCombo(cbReg, regs, calc.selectReg, "自绘区域");

            // An operator without a drawn region starts from a default BaseRegion.
            BaseRegion draw = calc.drawReg ?? new BaseRegion();
            cbRegType.Items.Clear();
            for (int i = 0; i < BaseRegion.TYPE.Length; i++)
                cbRegType.Items.Add(BaseRegion.TYPE[i] == "" ? "无" : BaseRegion.TYPE[i]);
            // Types without a label (ELLIPSE and above) still keep their index.
            for (int i = cbRegType.Items.Count; i <= draw.type; i++)
                cbRegType.Items.Add(((BaseRegion.RegionType)i).ToString());
            // A negative stored type selects index 0. The loop above added enough entries for any
            // larger type. For example, if TYPE has n entries and draw.type is n+1, two entries
            // named by the enum are added, so index n+1 exists.
            cbRegType.SelectedIndex = Math.Max(0, draw.type);
            // Each value is clamped by SetNud to the box range of -100000..100000.
            int[] xs = { draw.x1, draw.x2, draw.x3, draw.x4, draw.x5 };
            for (int i = 0; i < 5; i++)
                SetNud(nudX[i], xs[i]);

            List<string> models = new List<string>();
            models.Add("无");
            models.AddRange(GlobalVars.ModelList.GetNameList());
            FillCombo(cbModel, models, calc.selectModel, "无");

            List<string> calibs = new List<string>();
            calibs.Add("数值标定");
            calibs.AddRange(GlobalVars.calibList.GetNameList());
            FillCombo(cbCalib, calibs, calc.selectCalib, "数值标定");

            SetNud(nudMax, calc.MeasureMax);
            SetNud(nudMin, calc.MeasureMin);
            SetNud(nudField, calc.Field);
            SetNud(nudTransform, calc.Transform);
            tbOcrStd.Text = calc.OcrStd ?? "";
            ckEnable.Checked = op.Enable;
            ckHasResult.Checked = op.HasResult;

            tbHelp.Text = calc.Help;
            Text = "算子设置 - " + calc.Type + " / " + calc.Mode;
            lbResult.Text = "";
            lbError.Text = "";
            lbTime.Text = "";

            // loading is cleared before UpdateEnables so the enables reflect the filled values.
            // The parameter panel is hosted last.
            loading = false;
            UpdateEnables();
            AttachParas();
        }

        /// <summary>
        /// 计算类别列表，来自算子工厂；工厂为空时只列出当前类别
        /// </summary>
        private void FillTypeCombo(string type, string mode)
        {
            // Each factory list holds the type name first and its modes after it.
            cbType.Items.Clear();
            foreach (List<string> list in OperatorFactory.GetMethodStrList())
                cbType.Items.Add(list[0]);
            // A type that the factory does not list is added, so the operator's own type stays
            // selected.
            if (!cbType.Items.Contains(type))
                cbType.Items.Add(type);
            cbType.SelectedItem = type;
            FillModeCombo(type, mode);
        }

        private void FillModeCombo(string type, string mode)
        {
            cbMode.Items.Clear();
            foreach (List<string> list in OperatorFactory.GetMethodStrList())
            {
                if (list[0] != type)
                    continue;
                for (int i = 1; i < list.Count; i++)
                    cbMode.Items.Add(list[i]);
                break;
            }
            // Only for the operator's current type is its mode added when missing. Choosing
            // another type offers only the factory's modes.
            if (type == op.calc.Type && !cbMode.Items.Contains(op.calc.Mode))
                cbMode.Items.Add(op.calc.Mode);
            // With no modes at all, nothing is selected and cbMode.Text is "". btnSave then skips
            // the rebuild.
            if (mode != null && cbMode.Items.Contains(mode))
                cbMode.SelectedItem = mode;
            else if (cbMode.Items.Count > 0)
                cbMode.SelectedIndex = 0;
        }

        /// <summary>
        /// 填充下拉框；当前值不在列表中时（如尚未运行的生成算子）也加入，保留原选择
        /// </summary>
        private static void FillCombo(ComboBox cb, List<string> items, string value, string def)
        {
            cb.Items.Clear();
            foreach (string s in items)
            {
                if (!cb.Items.Contains(s))
                    cb.Items.Add(s);
            }
            // An empty stored value falls back to def. For example, a null selectImage selects
            // "无".
            if (string.IsNullOrEmpty(value))
                value = def;
            if (!cb.Items.Contains(value))
                cb.Items.Add(value);
            cb.SelectedItem = value;
        }

        private static void SetNud(NumericUpDown nud, double value)
        {
            // NaN becomes 0. The value is clamped to the box range before the decimal cast, so an
            // infinity becomes Minimum or Maximum instead of throwing.
            if (double.IsNaN(value))
                value = 0;
            decimal v = (decimal)Math.Max((double)nud.Minimum, Math.Min((double)nud.Maximum, value));
            // Rounds to the box's decimal places with decimal rounding to even. For example, a
            // nudX box with 0 places turns 123.6 into 124 and 2.5 into 2.
            nud.Value = Math.Round(v, nud.DecimalPlaces);
        }

        private void AttachParas()
        {
            // Any earlier panel is taken out first, so at most one is hosted. A null Paras leaves
            // pnlParas empty.
            DetachParas();
            hostedParas = op.calc.Paras;
            if (hostedParas == null)
                return;
            pnlParas.Controls.Add(hostedParas);
            // Rows created after the panel's Load event only appear after Refresh.
            hostedParas.Refresh();
        }

        private void DetachParas()
        {
            if (hostedParas != null)
            {
                // Removing the panel does not dispose it. The operator keeps using it.
                pnlParas.Controls.Remove(hostedParas);
                hostedParas = null;
            }
        }

        #endregion 初始化

        #region 界面到算子

        /// <summary>
        /// 将界面设置写入算子
        /// </summary>
        private void CopyToCalc()
        {
            // Combo Text is written back, so a value that FillCombo added outside the lists
            // round-trips unchanged.
            ICalculator calc = op.calc;
            calc.Name = tbName.Text;
            calc.selectImage = cbImage.Text;
            calc.ImagePath = tbImagePath.Text;
            calc.selectReg = cbReg.Text;
            // A new region object, so a trial run does not change the saved pack, which may share
            // the old one.
            BaseRegion draw = new BaseRegion();
            // No selection (-1) is stored as type 0.
            draw.type = Math.Max(0, cbRegType.SelectedIndex);
            // The decimal-to-int casts are exact, because the x boxes have no decimal places.
            draw.x1 = (int)nudX[0].Value;
            draw.x2 = (int)nudX[1].Value;
            draw.x3 = (int)nudX[2].Value;
            draw.x4 = (int)nudX[3].Value;
            draw.x5 = (int)nudX[4].Value;
            calc.drawReg = draw;
            calc.selectModel = cbModel.Text;
            calc.selectCalib = cbCalib.Text;
            calc.MeasureMax = (double)nudMax.Value;
            calc.MeasureMin = (double)nudMin.Value;
            calc.Field = (double)nudField.Value;
            calc.Transform = (double)nudTransform.Value;
            calc.OcrStd = tbOcrStd.Text;
            op.Enable = ckEnable.Checked;
            op.HasResult = ckHasResult.Checked;
        }

        #endregion 界面到算子

        #region 图像显示

        /// <summary>
        /// 显示当前选择的图像，并预览自绘区域
        /// </summary>
        private void ShowImage()
        {
            // LoadImage clears the overlay, and PreviewRegion then draws the self-drawn region
            // over the new image.
            LoadImage();
            PreviewRegion();
        }

        private void LoadImage()
        {
            // Cleared first, so a region from the previous image is not drawn again on the new
            // one.
            overlay = null;
            // The same sources as the operator reads (EmptyOperator.LoadPic).
            HObject img = op.calc is EmptyOperator calc ? calc.LoadPic(cbImage.Text, tbImagePath.Text) : null;
            if (img == null || img.CountObj() == 0)
            {
                // clear() disposes the displayed image, which is always the form's own copy.
                window.clear();
            }
            else
            {
                // A copy is displayed, so clearing the window never disposes a camera or list
                // image.
                window.dispImage(img.Clone(), true, true);
            }
        }

        /// <summary>
        /// 重画图像，去掉之前画的区域
        /// </summary>
        private void RedrawImage()
        {
            // Without an image the window is cleared and refreshed. Otherwise dispImage redraws
            // the image, and because overlay is now null the display handler adds nothing.
            overlay = null;
            if (window.dumpWindowImage() == null)
            {
                window.HalconWindow.ClearWindow();
                window.Refresh();
            }
            else
            {
                window.dispImage();
            }
        }

        /// <summary>
        /// 预览自绘区域
        /// </summary>
        private void PreviewRegion()
        {
            // Skipped while loading. ShowImage runs after loading ends and draws the preview then.
            if (loading)
                return;
            RedrawImage();
            // Only the self-drawn region is previewed. A region chosen from the global list is not
            // shown.
            if (cbReg.Text != "自绘区域")
                return;
            // All five values are passed whatever the type uses. The combo index is taken as the
            // enum value, because LoadFromCalc built the list in enum order.
            HObject reg = HalconUtils.LoadROI((BaseRegion.RegionType)Math.Max(0, cbRegType.SelectedIndex),
                (int)nudX[0].Value, (int)nudX[1].Value, (int)nudX[2].Value, (int)nudX[3].Value, (int)nudX[4].Value);
            ShowOverlay(reg, "blue");
        }

        private void ShowOverlay(HObject reg, string color)
        {
            // Stored before drawing so later redraws repeat it. A null region clears the stored
            // overlay.
            overlay = reg;
            overlayColor = string.IsNullOrEmpty(color) ? "red" : color;
            if (reg != null)
                window.dispObj(reg, false, overlayColor, 2);
        }

        private void window_OnWindowImageDisplay(object sender, EventArgs e)
        {
            // Zoom and pan redraw the image only; the region is drawn again on top.
            if (overlay != null)
                window.dispObj(overlay, false, overlayColor, 2);
        }

        #endregion 图像显示

        #region 事件

        private void cbType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loading)
                return;
            // Going back to the operator's own type preselects its mode. Any other type selects
            // its first mode.
            FillModeCombo(cbType.Text, cbType.Text == op.calc.Type ? op.calc.Mode : null);
        }

        private void cbImage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Runs even while loading, because the path box and browse button depend on the
            // source.
            UpdateEnables();
            if (!loading)
                ShowImage();
        }

        private void tbImagePath_TextChanged(object sender, EventArgs e)
        {
            // Each keystroke in the path reloads the image, but only while the local-picture
            // source is chosen.
            if (!loading && cbImage.Text == "本地图片")
                ShowImage();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "图像文件|*.bmp;*.png;*.jpg;*.jpeg;*.tif;*.tiff|所有文件|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                // loading suppresses the redraws that the two assignments would trigger, so the
                // image is loaded once below.
                loading = true;
                tbImagePath.Text = dlg.FileName;
                cbImage.SelectedItem = "本地图片";
                loading = false;
                UpdateEnables();
                ShowImage();
            }
        }

        private void region_Changed(object sender, EventArgs e)
        {
            // Shared by the region combo, the type combo and all five x boxes.
            UpdateEnables();
            PreviewRegion();
        }

        private void UpdateEnables()
        {
            tbImagePath.Enabled = btnBrowse.Enabled = cbImage.Text == "本地图片";
            bool draw = cbReg.Text == "自绘区域";
            cbRegType.Enabled = btnDraw.Enabled = draw;
            int type = cbRegType.SelectedIndex;
            for (int i = 0; i < 5; i++)
            {
                // A type outside xLabels shows generic labels with every box disabled. For
                // example, type 1 labels x1..x3 and leaves x4 and x5 as "x4" and "x5", disabled.
                string label = type >= 0 && type < xLabels.Length ? xLabels[type][i] : null;
                lbX[i].Text = label ?? ("x" + (i + 1));
                nudX[i].Enabled = draw && label != null;
            }
        }

        /// <summary>
        /// 在窗口中绘制区域（圆形或矩形），右键确认
        /// </summary>
        private void btnDraw_Click(object sender, EventArgs e)
        {
            BaseRegion.RegionType type = (BaseRegion.RegionType)Math.Max(0, cbRegType.SelectedIndex);
            // Only circles and rectangles are read back into the boxes below. Other types must be
            // typed in.
            if (type != BaseRegion.RegionType.CIRCLE && type != BaseRegion.RegionType.RECTANGLE)
            {
                MessageBox.Show("只能绘制圆形区域和矩形区域，其它类型请直接输入数值");
                return;
            }
            // Removes the preview, so the drawing starts on the bare image.
            RedrawImage();
            // Disabled while DrawROI runs, so the button cannot start a second drawing.
            btnDraw.Enabled = false;
            HObject reg = HalconUtils.DrawROI(type, window.HalconWindow);
            btnDraw.Enabled = true;
            if (reg == null || reg.CountObj() == 0)
                return;
            // loading keeps each SetNud from triggering a preview. A single PreviewRegion runs
            // after the finally block.
            loading = true;
            try
            {
                if (type == BaseRegion.RegionType.CIRCLE)
                {
                    HTuple row, col, radius;
                    HOperatorSet.SmallestCircle(reg, out row, out col, out radius);
                    // The circle is stored as column, row and radius, each rounded. For example,
                    // centre row 100.4, column 200.6 and radius 50.5 give x1=201, x2=100 and
                    // x3=50.
                    SetNud(nudX[0], Math.Round(col.D));
                    SetNud(nudX[1], Math.Round(row.D));
                    SetNud(nudX[2], Math.Round(radius.D));
                }
                else
                {
                    HTuple r1, c1, r2, c2;
                    HOperatorSet.SmallestRectangle1(reg, out r1, out c1, out r2, out c2);
                    // The rectangle is stored as left column, top row, c2-c1 and r2-r1. For
                    // example, rows 10..60 and columns 20..120 give 20, 10, 100 and 50.
                    SetNud(nudX[0], c1.D);
                    SetNud(nudX[1], r1.D);
                    SetNud(nudX[2], c2.D - c1.D);
                    SetNud(nudX[3], r2.D - r1.D);
                }
            }
            catch (Exception ex)
            {
                // The message goes to the error label. loading is still reset in the finally
                // block.
                lbError.Text = ex.Message;
            }
            finally
            {
                loading = false;
            }
            PreviewRegion();
        }

        /// <summary>
        /// 运行：写入设置后计算，并显示结果
        /// </summary>
        private void btnRun_Click(object sender, EventArgs e)
        {
            // The run uses the settings on screen, not the last saved ones.
            CopyToCalc();
            ICalculator calc = op.calc;
            calc.ClearError();
            // The image is read again, since list and camera images change between runs.
            LoadImage();
            string exError = "";
            Cursor = Cursors.WaitCursor;
            try
            {
                // An exception is kept and shown together with calc.Error instead of ending the
                // handler.
                calc.Calculate(window, (int)nudTime.Value);
            }
            catch (Exception ex)
            {
                exError = ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            BaseResult res = calc.Result;
            if (res != null)
            {
                // A measure of -1 is shown as "-". quality picks OK or NG and the green or red
                // colour.
                lbResult.Text = (res.quality ? "OK" : "NG") + "   类型: " + res.type
                    + "\n测量值: " + (res.measure == -1 ? "-" : res.measure.ToString("0.000"))
                    + "\n输出: " + res.outText;
                lbResult.ForeColor = res.quality ? Color.Green : Color.Red;
                // The result region becomes the overlay. Without a result the overlay stays
                // cleared by LoadImage.
                ShowOverlay(res.reg, res.regColor);
            }
            // Trim removes the joining space when either part is empty.
            lbError.Text = (calc.Error + " " + exError).Trim();
            lbTime.Text = calc.CalTime + " ms";
        }

        /// <summary>
        /// 保存：写入设置到算子包；计算类别或方式改变时按新的类别重建算子
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Settings are always saved. The rebuild below runs only when both combos have a value
            // and the type or mode changed.
            CopyToCalc();
            op.SavePara();
            string type = cbType.Text;
            string mode = cbMode.Text;
            if (type == "" || mode == "" || (type == op.calc.Type && mode == op.calc.Mode))
                return;
            // SavePara has just written the old class into the pack, so the choice is set after
            // it. Positional parameters of the old class mean nothing to the new one, which starts
            // from its own defaults.
            op.pack.Type = type;
            op.pack.Mode = mode;
            // An instance of the factory's class for the new type and mode supplies the default
            // parameter list.
            op.pack.Paras = ((ICalculator)Activator.CreateInstance(OperatorFactory.GetMethod(type, mode))).GetParameters();
            // The old panel leaves pnlParas before the pack is reloaded. LoadFromCalc then reads
            // op.calc again and hosts its panel.
            DetachParas();
            op.LoadPara();
            op.SavePara();
            LoadFromCalc();
            ShowImage();
        }

        #endregion 事件

        #region 界面布局

        private Label AddLabel(Control parent, string text, int x, int y, int w)
        {
            Label lb = new Label();
            lb.Text = text;
            // Shifted down 3 pixels to line up with the 24-pixel-high control placed at the same
            // y.
            lb.Location = new Point(x, y + 3);
            lb.Size = new Size(w, 20);
            lb.ForeColor = Color.Blue;
            parent.Controls.Add(lb);
            return lb;
        }

        private ComboBox AddCombo(string name, int x, int y, int w, EventHandler handler)
        {
            ComboBox cb = new ComboBox();
            cb.Name = name;
            // A drop-down list allows no free text, so Text is always one of the items.
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Location = new Point(x, y);
            cb.Size = new Size(w, 24);
            if (handler != null)
                cb.SelectedIndexChanged += handler;
            pnlEdit.Controls.Add(cb);
            return cb;
        }

        private NumericUpDown AddNud(string name, int x, int y, int w, decimal min, decimal max, int decimals, EventHandler handler)
        {
            NumericUpDown nud = new NumericUpDown();
            ((ISupportInitialize)nud).BeginInit();
            nud.Name = name;
            nud.Location = new Point(x, y);
            nud.Size = new Size(w, 24);
            nud.Minimum = min;
            nud.Maximum = max;
            nud.DecimalPlaces = decimals;
            // The step is one unit of the last decimal place, but never finer than 0.001. For
            // example, nudField with 6 places steps by 0.001.
            nud.Increment = decimals == 0 ? 1 : (decimal)Math.Pow(10, -Math.Min(decimals, 3));
            ((ISupportInitialize)nud).EndInit();
            if (handler != null)
                nud.ValueChanged += handler;
            pnlEdit.Controls.Add(nud);
            return nud;
        }

        private Button AddButton(Control parent, string name, string text, int x, int y, int w, int h, EventHandler handler)
        {
            Button btn = new Button();
            btn.Name = name;
            btn.Text = text;
            btn.Location = new Point(x, y);
            btn.Size = new Size(w, h);
            btn.ForeColor = Color.Blue;
            btn.UseVisualStyleBackColor = true;
            btn.Click += handler;
            parent.Controls.Add(btn);
            return btn;
        }

        /// <summary>
        /// Later-added docked controls are laid out first. pnlRight (320) takes the right edge,
        /// pnlEdit (330) sits to its left, pnlResult (100 high) takes the bottom of the rest, and
        /// window fills the remaining 640 by 560 of the 1290 by 660 client area.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Font = new Font("微软雅黑", 9F);

            // 图像窗口
            this.window = new HWindowPlusControl();
            this.window.Name = "window";
            this.window.AutoEvent = true;
            this.window.BackColor = Color.Black;
            this.window.BorderColor = Color.Black;
            this.window.Dock = DockStyle.Fill;
            this.window.ImagePart = new Rectangle(0, 0, 640, 560);
            this.window.Size = new Size(640, 560);
            this.window.WindowSize = new Size(640, 560);
            this.window.OnWindowImageDisplay += new EventHandler(this.window_OnWindowImageDisplay);

            // 结果
            this.pnlResult = new Panel();
            this.pnlResult.Dock = DockStyle.Bottom;
            this.pnlResult.Height = 100;
            AddLabel(pnlResult, "结果", 8, 6, 40);
            this.lbResult = new Label();
            this.lbResult.Name = "lbResult";
            this.lbResult.Location = new Point(50, 9);
            this.lbResult.Size = new Size(340, 86);
            this.lbResult.Font = new Font("微软雅黑", 10F);
            this.pnlResult.Controls.Add(this.lbResult);
            AddLabel(pnlResult, "错误", 400, 6, 40);
            this.lbError = new Label();
            this.lbError.Name = "lbError";
            this.lbError.Location = new Point(442, 9);
            this.lbError.Size = new Size(192, 56);
            this.lbError.ForeColor = Color.Red;
            this.pnlResult.Controls.Add(this.lbError);
            AddLabel(pnlResult, "耗时", 400, 68, 40);
            this.lbTime = new Label();
            this.lbTime.Name = "lbTime";
            this.lbTime.Location = new Point(442, 71);
            this.lbTime.Size = new Size(192, 20);
            this.pnlResult.Controls.Add(this.lbTime);

            // 基本设置
            this.pnlEdit = new Panel();
            this.pnlEdit.Dock = DockStyle.Right;
            this.pnlEdit.Width = 330;
            this.pnlEdit.AutoScroll = true;
            int y = 10;
            const int lx = 10, cx = 95, cw = 220, dy = 30;
            AddLabel(pnlEdit, "计算类别", lx, y, 80);
            this.cbType = AddCombo("cbType", cx, y, cw, this.cbType_SelectedIndexChanged);
            y += dy;
            AddLabel(pnlEdit, "计算方式", lx, y, 80);
            this.cbMode = AddCombo("cbMode", cx, y, cw, null);
            y += dy;
            AddLabel(pnlEdit, "名称", lx, y, 80);
            this.tbName = new TextBox();
            this.tbName.Name = "tbName";
            this.tbName.Location = new Point(cx, y);
            this.tbName.Size = new Size(cw, 24);
            this.pnlEdit.Controls.Add(this.tbName);
            y += dy;
            AddLabel(pnlEdit, "图像来源", lx, y, 80);
            this.cbImage = AddCombo("cbImage", cx, y, cw, this.cbImage_SelectedIndexChanged);
            y += dy;
            AddLabel(pnlEdit, "图片路径", lx, y, 80);
            this.tbImagePath = new TextBox();
            this.tbImagePath.Name = "tbImagePath";
            this.tbImagePath.Location = new Point(cx, y);
            this.tbImagePath.Size = new Size(cw - 36, 24);
            this.tbImagePath.TextChanged += new EventHandler(this.tbImagePath_TextChanged);
            this.pnlEdit.Controls.Add(this.tbImagePath);
            this.btnBrowse = AddButton(pnlEdit, "btnBrowse", "...", cx + cw - 32, y - 1, 32, 26, this.btnBrowse_Click);
            y += dy;
            AddLabel(pnlEdit, "区域", lx, y, 80);
            this.cbReg = AddCombo("cbReg", cx, y, cw, this.region_Changed);
            y += dy;
            AddLabel(pnlEdit, "区域类型", lx, y, 80);
            this.cbRegType = AddCombo("cbRegType", cx, y, cw - 80, this.region_Changed);
            this.btnDraw = AddButton(pnlEdit, "btnDraw", "绘制", cx + cw - 75, y - 1, 75, 26, this.btnDraw_Click);
            y += dy;
            this.nudX = new NumericUpDown[5];
            this.lbX = new Label[5];
            for (int i = 0; i < 5; i++)
            {
                this.lbX[i] = AddLabel(pnlEdit, "x" + (i + 1), lx + 20, y, 65);
                this.nudX[i] = AddNud("nudX" + (i + 1), cx, y, 120, -100000, 100000, 0, this.region_Changed);
                y += 27;
            }
            y += 3;
            AddLabel(pnlEdit, "模型", lx, y, 80);
            this.cbModel = AddCombo("cbModel", cx, y, cw, null);
            y += dy;
            AddLabel(pnlEdit, "标定", lx, y, 80);
            this.cbCalib = AddCombo("cbCalib", cx, y, cw, null);
            y += dy;
            AddLabel(pnlEdit, "上限", lx, y, 40);
            this.nudMax = AddNud("nudMax", 52, y, 105, -1000000000, 1000000000, 3, null);
            AddLabel(pnlEdit, "下限", 168, y, 40);
            this.nudMin = AddNud("nudMin", 210, y, 105, -1000000000, 1000000000, 3, null);
            y += dy;
            AddLabel(pnlEdit, "比例", lx, y, 40);
            this.nudField = AddNud("nudField", 52, y, 105, -1000000, 1000000, 6, null);
            AddLabel(pnlEdit, "偏移", 168, y, 40);
            this.nudTransform = AddNud("nudTransform", 210, y, 105, -1000000000, 1000000000, 3, null);
            y += dy;
            AddLabel(pnlEdit, "标准字符", lx, y, 80);
            this.tbOcrStd = new TextBox();
            this.tbOcrStd.Name = "tbOcrStd";
            this.tbOcrStd.Location = new Point(cx, y);
            this.tbOcrStd.Size = new Size(cw, 24);
            this.pnlEdit.Controls.Add(this.tbOcrStd);
            y += dy;
            this.ckEnable = new CheckBox();
            this.ckEnable.Name = "ckEnable";
            this.ckEnable.Text = "启用";
            this.ckEnable.ForeColor = Color.Blue;
            this.ckEnable.Location = new Point(lx, y);
            this.ckEnable.Size = new Size(80, 24);
            this.pnlEdit.Controls.Add(this.ckEnable);
            this.ckHasResult = new CheckBox();
            this.ckHasResult.Name = "ckHasResult";
            this.ckHasResult.Text = "计入结果";
            this.ckHasResult.ForeColor = Color.Blue;
            this.ckHasResult.Location = new Point(cx, y);
            this.ckHasResult.Size = new Size(100, 24);
            this.pnlEdit.Controls.Add(this.ckHasResult);
            y += dy;
            AddLabel(pnlEdit, "延时(ms)", lx, y, 80);
            this.nudTime = AddNud("nudTime", cx, y, 120, 0, 10000, 0, null);
            y += dy + 6;
            this.btnRun = AddButton(pnlEdit, "btnRun", "运行", lx, y, 145, 32, this.btnRun_Click);
            this.btnSave = AddButton(pnlEdit, "btnSave", "保存", 170, y, 145, 32, this.btnSave_Click);

            // 算子参数与帮助
            this.pnlRight = new Panel();
            this.pnlRight.Dock = DockStyle.Right;
            this.pnlRight.Width = 320;
            this.pnlParas = new Panel();
            this.pnlParas.Name = "pnlParas";
            this.pnlParas.Dock = DockStyle.Fill;
            // The operator's own buttons (e.g. a dialog on the chosen image) read the settings on screen.
            this.pnlParas.Enter += (s, e) => CopyToCalc();
            this.pnlHelp = new Panel();
            this.pnlHelp.Dock = DockStyle.Bottom;
            this.pnlHelp.Size = new Size(320, 120);
            this.picHelp = new PictureBox();
            this.picHelp.Location = new Point(6, 6);
            this.picHelp.Size = new Size(16, 16);
            try
            {
                this.picHelp.Image = Properties.Resources.help;
            }
            catch (Exception)
            {
                // The icon is decoration only; a host without the resource reader still opens.
            }
            this.pnlHelp.Controls.Add(this.picHelp);
            AddLabel(pnlHelp, "帮助", 26, 3, 60);
            this.tbHelp = new TextBox();
            this.tbHelp.Name = "tbHelp";
            this.tbHelp.Multiline = true;
            this.tbHelp.ReadOnly = true;
            this.tbHelp.ScrollBars = ScrollBars.Vertical;
            this.tbHelp.Location = new Point(6, 28);
            this.tbHelp.Size = new Size(308, 86);
            this.tbHelp.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlHelp.Controls.Add(this.tbHelp);
            this.pnlRight.Controls.Add(this.pnlParas);
            this.pnlRight.Controls.Add(this.pnlHelp);

            // 窗体
            this.ClientSize = new Size(1290, 660);
            this.Controls.Add(this.window);
            this.Controls.Add(this.pnlResult);
            this.Controls.Add(this.pnlEdit);
            this.Controls.Add(this.pnlRight);
            this.Name = "FrmOperator";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "算子设置";
            this.Load += new EventHandler(this.FrmOperator_Load);
            this.ResumeLayout(false);
        }

        #endregion 界面布局
    }
}
