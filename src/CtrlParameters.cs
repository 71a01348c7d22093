/*
 * Builds a panel of editors for named parameters inside a group box. Each addParameter overload
 * creates an input control (a slider paired with a text or numeric box, a drop-down, a text box, a
 * button or a check box) and wraps it in a 30-pixel panel, mostly preceded by a blue name label.
 * The overloads only append to the private list controls. The list reaches the screen when the
 * control loads or when Refresh runs, so parameters added after loading need a Refresh, and clear
 * empties both. Each editor calls its caller's handler on change, and the two slider editors also
 * raise ParameterChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Operators
{

    /// <summary>
    /// Makes ParameterChanged the event the Windows Forms designer wires by default for this
    /// control.
    /// </summary>
    [DefaultEvent("ParameterChanged")]
    public class CtrlParameters : UserControl
    {
        //参数控件的集合
        List<Control> controls;

        /// <summary>
        /// The only visible child; editors reach it through ParaGroup_Load and Refresh, never
        /// directly from addParameter.
        /// </summary>
        private GroupBox groupBox1;

        private IContainer components = null;

        public CtrlParameters()
        {
            InitializeComponent();
            this.Dock = DockStyle.Fill;
            //建立参数列表
            controls = new List<Control>();
        }
        /// <summary>
        /// 清除参数列表
        /// </summary>
        public void clear()
        {
            // Both collections are emptied: clearing only the list would leave old editors on
            // screen until the next Refresh, and clearing only the group box would let Refresh
            // bring them back.
            controls.Clear();
            groupBox1.Controls.Clear();
        }
        /// <summary>
        /// 添加一个算子类型参数
        /// </summary>
        public void addParameter(ICalcParameter parameter)
        {
            //建立显示容器Panel
            Panel paraPanel = new Panel();
            paraPanel.Dock = DockStyle.Top;
            //建立参数标签Label,构造显示内容为该算子参数
            Label paraNameLabel = new Label();
            paraNameLabel.Text = parameter.Name;
            paraNameLabel.Font = new Font("Microsoft Sans Serif", 10);
            paraNameLabel.ForeColor = Color.Blue;
            paraNameLabel.Dock = DockStyle.Top;
            paraNameLabel.Padding = new Padding(5, 0, 5, 5);
        }
        /// <summary>
        /// 添加一个整型参数，传入参数名称、初始值、上下限、增幅和事件句柄
        /// </summary>
        public void addParameter(string name, int para, int min, int max, int increment, EventHandler handler)
        {
            //建立显示容器Panel
            Panel paraPanel = new Panel();
            paraPanel.Dock = DockStyle.Top;

            //添加TrackBar，限定整型数据的取值区间和取值增幅
            TrackBar trk = new TrackBar();
            // Minimum and Maximum are set before Value because TrackBar.Value throws
            // ArgumentOutOfRangeException outside the current range, so para must lie within
            // min..max.
            trk.Minimum = min;
            trk.Maximum = max;
            trk.SmallChange = increment;
            // With LargeChange equal to SmallChange, arrow keys and Page Up/Down both move the
            // slider by one increment.
            trk.LargeChange = trk.SmallChange;
            trk.Value = para;
            trk.Dock = DockStyle.Left;
            trk.TickStyle = TickStyle.None;

            //添加参数显示的TextBox，并为其赋初始值
            TextBox Number = new TextBox();
            Number.Text = trk.Value.ToString();
            Number.Dock = DockStyle.Fill;
            Number.Font = new Font("Microsoft Sans Serif", 11);
            Number.ForeColor = Color.Black;

            //设置TrackBar的事件响应函数，使其滚动同时改变TextBox值
            trk.ValueChanged += (sender, e) =>
            {
                // The handler is attached only after the initial Value is set, so building the
                // editor raises nothing. Each later slider change, including one caused by the
                // text box's Validated step, updates the text and then calls handler with the
                // TrackBar as sender. handler is called without a null check.
                Number.Text = trk.Value.ToString();
                handler(sender, e);
                // ParameterChanged fires after the per-parameter handler, with the same TrackBar
                // as sender, and only when it has subscribers.
                if (ParameterChanged != null)
                    ParameterChanged(sender, e);
            };

            //设置Textbox的事件响应函数，使其改变该值同时改变Trackbar值
            Number.Validating += Number_Validating;
            // Validated runs only when Number_Validating did not cancel, so Number.Text is known
            // to parse as an Int32 here.
            Number.Validated += (sender, e) =>
            {
                // Text such as "007" differs from the slider's "7", so it is parsed to 7 and
                // rewritten even though the slider does not move.
                if (trk.Value.ToString() != Number.Text)
                {
                    int val = Convert.ToInt32(Number.Text);
                    // Values are clamped before assigning because TrackBar.Value throws outside
                    // its range. The text is rewritten to the clamped value, also when the slider
                    // already stood there and raises no ValueChanged.
                    if (val < trk.Minimum) trk.Value = trk.Minimum;
                    else if (val > trk.Maximum) trk.Value = trk.Maximum;
                    else trk.Value = val;
                    Number.Text = trk.Value.ToString();
                }
            };

            //将TextBox和TrackBar添加至Panel中
            paraPanel.Controls.Add(Number);
            // The control added last is docked first, so the TrackBar takes its default width at
            // the left and the text box fills the rest of the panel.
            paraPanel.Controls.Add(trk);

            paraPanel.Height = 30;

            //建立参数标签Label,构造显示内容为该算子参数
            Label paraNameLabel = new Label();
            paraNameLabel.Text = name;
            paraNameLabel.Font = new Font("Microsoft Sans Serif", 10);
            paraNameLabel.ForeColor = Color.Blue;
            paraNameLabel.Dock = DockStyle.Top;
            paraNameLabel.Padding = new Padding(5, 0, 5, 5);

            //将建立好的两个控件添加入控件列表
            controls.Add(paraNameLabel);
            // Label and panel are appended in that order; ParaGroup_Load adds the list backwards
            // so the label ends up above its panel.
            controls.Add(paraPanel);
        }
        /// <summary>
        /// 添加一个浮点型参数，传入参数名称、初始值、上下限、增幅和事件句柄
        /// </summary>
        public void addParameter(string name, double para, double min, double max, double increment, EventHandler handler)
        {
            //建立显示容器Panel
            Panel paraPanel = new Panel();
            paraPanel.Dock = DockStyle.Top;

            //比例因子
            int dgt = increment > 1 ? 0 : Convert.ToInt32(Math.Ceiling(Math.Log10((1.0) / (increment * 0.1)))) - 1;
            // dgt is the number of decimal places implied by the increment. For 0.1, 1/(0.1*0.1)
            // comes out just under 100, its log10 rounds up to 2, and minus one gives 1, so scale
            // is 10. Any increment above 1 gives dgt 0 and scale 1.
            int scale = Convert.ToInt32(Math.Pow(10, dgt));

            // The slider works in whole scaled units. With scale 10, min 0 and max 2 become 0 and
            // 20. Convert.ToInt32 rounds to the nearest integer, so limits off that grid are
            // rounded.
            int fMin = Convert.ToInt32(min * scale);
            int fMax = Convert.ToInt32(max * scale);
            // Below 1 the slider steps one scaled unit. From 1 up, scale is 1 and the increment
            // itself, rounded to an integer, is the slider step.
            int fIncrement = Convert.ToInt32(increment < 1 ? 1 : increment);
            int fPara = Convert.ToInt32(para * scale);

            TrackBar trk = new TrackBar();
            trk.Minimum = fMin;
            trk.Maximum = fMax;
            trk.SmallChange = fIncrement;
            trk.LargeChange = trk.SmallChange;
            trk.Value = fPara;
            trk.Dock = DockStyle.Left;
            trk.TickStyle = TickStyle.None;

            //添加参数显示的Numeric，并为其赋初始值
            NumericUpDown Nud = new NumericUpDown();
            Nud.Dock = DockStyle.Fill;
            Nud.Font = new Font("Microsoft Sans Serif", 10);
            // NumericUpDown throws ArgumentOutOfRangeException when Value lies outside
            // Minimum..Maximum, so the range is set first and para must lie within min..max.
            Nud.Increment = Convert.ToDecimal(increment);
            Nud.Maximum = Convert.ToDecimal(max);
            Nud.Minimum = Convert.ToDecimal(min);
            // DecimalPlaces reuses dgt, so with increment 0.1 the box shows one decimal, matching
            // the slider's resolution.
            Nud.DecimalPlaces = dgt;
            Nud.Value = Convert.ToDecimal(para);

            //设置TrackBar的事件响应函数，使其滚动同时改变Numeric值
            trk.ValueChanged += (sender, e) =>
            {
                // Multiplying by 1.0 forces floating division. Integer division would drop the
                // fraction, so 314 / 100 would become 3. A rounded slider end may lie just past
                // the box's limits (0.05..9.99 by 0.1 gives 0..100), so the value is kept inside.
                Nud.Value = Math.Max(Nud.Minimum, Math.Min(Nud.Maximum, Convert.ToDecimal(trk.Value / (1.0 * scale))));
                // handler and ParameterChanged receive the NumericUpDown here, not the TrackBar as
                // in the integer editor, so they can read the decimal Value from the sender.
                handler(Nud, e);
                if (ParameterChanged != null)
                    ParameterChanged(Nud, e);
            };

            //设置Numeric的事件响应函数，使其改变该值同时改变Trackbar值
            Nud.Validating += Number_Validating;
            Nud.Validated += (sender, e) =>
            {
                // The box value is converted to slider units before comparing: 1.23 with scale 10
                // gives 12.3, rounded to 12. If the slider moves, its ValueChanged writes 1.2 back
                // into the box and calls handler, so typed values reach handler only through this
                // path.
                if (Convert.ToInt32(Nud.Value * scale) != trk.Value)
                {
                    int val = Convert.ToInt32(Nud.Value * scale);
                    if (val < trk.Minimum) trk.Value = trk.Minimum;
                    else if (val > trk.Maximum) trk.Value = trk.Maximum;
                    else trk.Value = val;
                }
            };

            //将Numeric和TrackBar添加至Panel中
            paraPanel.Controls.Add(Nud);
            paraPanel.Controls.Add(trk);

            paraPanel.Height = 30;

            //建立参数标签Label,构造显示内容为该算子参数
            Label paraNameLabel = new Label();
            paraNameLabel.Text = name;
            paraNameLabel.Font = new Font("Microsoft Sans Serif", 10);
            paraNameLabel.ForeColor = Color.Blue;
            paraNameLabel.Dock = DockStyle.Top;
            paraNameLabel.Padding = new Padding(5, 0, 5, 5);

            //将建立好的两个控件添加入控件列表
            controls.Add(paraNameLabel);
            controls.Add(paraPanel);
        }
        /// <summary>
        /// 添加一个字符串类型参数，传入参数名称、参数的所有可能的字符串、初始值和事件句柄
        /// </summary>
        public void addParameter(string name, string para, string[] allEnums, EventHandler handler)
        {
            //建立显示容器Panel
            Panel paraPanel = new Panel();
            paraPanel.Dock = DockStyle.Top;

            //添加选择算子参数的下拉列表
            ComboBox enumSel = new ComboBox();
            enumSel.Items.AddRange(allEnums);
            enumSel.Font = new Font("Microsoft Sans Serif", 11);
            // SelectedItem is set before the handler is attached, so the initial choice calls
            // nothing. A para not found among allEnums leaves nothing selected.
            enumSel.SelectedItem = para;
            enumSel.Dock = DockStyle.Fill;
            // DropDownList limits the choice to the strings in allEnums; typing free text is not
            // possible.
            enumSel.DropDownStyle = ComboBoxStyle.DropDownList;

            //设置下拉列表选择改变的事件响应函数
            enumSel.SelectedIndexChanged += (sender, e) =>
            {
                // Only handler is called; ParameterChanged is not raised for this editor.
                handler(sender, e);
            };

            //将下拉列表添加至Panel中
            paraPanel.Controls.Add(enumSel);

            paraPanel.Height = 30;

            //建立参数标签Label,构造显示内容为该算子参数
            Label paraNameLabel = new Label();
            paraNameLabel.Text = name;
            paraNameLabel.Font = new Font("Microsoft Sans Serif", 10);
            paraNameLabel.ForeColor = Color.Blue;
            paraNameLabel.Dock = DockStyle.Top;
            paraNameLabel.Padding = new Padding(5, 0, 5, 5);

            //将建立好的两个控件添加入控件列表
            controls.Add(paraNameLabel);
            controls.Add(paraPanel);
        }
        /// <summary>
        /// 添加一个只提供输入框的字符串类型参数，传入参数名称、初始值和事件句柄
        /// </summary>
        public void addParameter(string name, string para, CancelEventHandler handler)
        {
            //建立显示容器Panel
            Panel paraPanel = new Panel();
            paraPanel.Dock = DockStyle.Top;

            //添加参数输入的TextBox，并为其赋初始值
            TextBox txtbox = new TextBox();
            txtbox.Text = para;
            txtbox.Font = new Font("Microsoft Sans Serif", 12);
            txtbox.ForeColor = Color.Black;
            // The caller's CancelEventHandler runs on Validating when the box loses focus. Setting
            // e.Cancel there keeps focus in the box.
            txtbox.Dock = DockStyle.Fill;

            //设置失去焦点的事件响应函数
            txtbox.Validating += handler;

            //将TextBox添加至Panel中
            paraPanel.Controls.Add(txtbox);

            paraPanel.Height = 30;

            //建立参数标签Label,构造显示内容为该算子参数
            Label paraNameLabel = new Label();
            paraNameLabel.Text = name;
            paraNameLabel.Font = new Font("Microsoft Sans Serif", 10);
            paraNameLabel.ForeColor = Color.Blue;
            paraNameLabel.Dock = DockStyle.Top;
            paraNameLabel.Padding = new Padding(5, 0, 5, 5);

            //将建立好的两个控件添加入控件列表
            controls.Add(paraNameLabel);
            controls.Add(paraPanel);
        }

        /// <summary>
        /// 添加一个按钮型参数，传入参数名称和事件句柄
        /// </summary>
        public void addParameter(string name, EventHandler handler)
        {
            //建立显示容器Panel
            Panel paraPanel = new Panel();
            paraPanel.Dock = DockStyle.Top;

            //添加按钮
            Button btn = new Button();
            btn.Text = name;
            btn.Font = new Font("Microsoft Sans Serif", 11);
            btn.ForeColor = Color.Blue;
            btn.Dock = DockStyle.Fill;

            //设置按钮点击的事件响应函数
            btn.Click += handler;

            //将Button添加至Panel中
            paraPanel.Controls.Add(btn);

            paraPanel.Height = 30;

            //建立参数标签Label,构造显示内容为该算子参数
            Label paraNameLabel = new Label();
            // The name appears twice, on the label above and on the button itself.
            paraNameLabel.Text = name;
            paraNameLabel.Font = new Font("Microsoft Sans Serif", 10);
            paraNameLabel.ForeColor = Color.Blue;
            paraNameLabel.Dock = DockStyle.Top;
            paraNameLabel.Padding = new Padding(5, 0, 5, 5);

            //将建立好的两个控件添加入控件列表
            controls.Add(paraNameLabel);
            controls.Add(paraPanel);
        }
        /// <summary>
        /// 添加一个布尔型参数，传入参数名称、初始值和事件句柄
        /// </summary>
        public void addParameter(string name, bool para, EventHandler handler)
        {
            //建立显示容器Panel
            Panel paraPanel = new Panel();
            paraPanel.Dock = DockStyle.Top;

            //添加CheckBox
            CheckBox checkBox = new CheckBox();
            // The check box shows the name itself, so this overload adds no label and puts only
            // one control into the list.
            checkBox.Text = name;
            checkBox.Font = new Font("Microsoft Sans Serif", 11);
            checkBox.ForeColor = Color.Blue;
            // Checked is set before CheckedChanged is attached, so the initial value calls no
            // handler.
            checkBox.Checked = para;
            checkBox.Dock = DockStyle.Fill;

            //设置选中状态改变的事件响应函数
            checkBox.CheckedChanged += handler;

            //将CheckBox添加至Panel中
            paraPanel.Controls.Add(checkBox);

            paraPanel.Height = 30;

            //将建立好的控件添加入控件列表
            controls.Add(paraPanel);
        }
        /// <summary>
        /// 参数列表装载时，将所有容器加入groupBox1中
        /// </summary>
        private void ParaGroup_Load(object sender, EventArgs e)
        {
            // Walking backwards makes controls[0] the last child added, and Top docking places the
            // last-added child highest. Parameters therefore appear top to bottom in the order of
            // the addParameter calls, each label above its panel.
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                groupBox1.Controls.Add(controls[i]);
            }
        }
        /// <summary>
        /// 刷新时，将所有容器重新加入groupBox1中
        /// </summary>
        public override void Refresh()
        {
            // Clearing first rebuilds the child order from the list, so entries added since
            // loading take their place in sequence.
            groupBox1.Controls.Clear();
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                groupBox1.Controls.Add(controls[i]);
            }
            // Repaints after the children have been rebuilt.
            base.Refresh();
        }

        /// <summary>
        /// Runs on Validating and parses only to check the input. On a FormatException or an
        /// OverflowException it cancels, so focus stays and Validated never runs. Only exact
        /// TextBox or NumericUpDown types are checked.
        /// </summary>
        private void Number_Validating(object sender, CancelEventArgs e)
        {
            try
            {
                if (sender.GetType() == typeof(NumericUpDown))
                {
                    double val = Convert.ToDouble(((NumericUpDown)sender).Value);
                }
                else if (sender.GetType() == typeof(TextBox))
                {
                    // Parses with the same Convert.ToInt32 the integer editor's Validated handler
                    // uses, so text accepted here also parses there.
                    int val = Convert.ToInt32(((TextBox)sender).Text);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                MessageBox.Show("输入格式不正确");
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Raised only by the integer and floating slider editors, after their per-parameter
        /// handler; the other editors call their handler alone.
        /// </summary>
        public event EventHandler ParameterChanged;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: creates the green-titled group box that fills the control, sets
        /// the control's font and margins, and hooks ParaGroup_Load to Load, which must run for
        /// added parameters to appear.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.AutoSize = true;
            this.groupBox1.Dock = DockStyle.Fill;
            this.groupBox1.ForeColor = Color.Green;
            this.groupBox1.Location = new Point(0, 0);
            this.groupBox1.Margin = new Padding(5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new Padding(5);
            this.groupBox1.Size = new Size(212, 369);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "算子参数";
            // 
            // CtrlParameters
            // 
            this.AutoScaleDimensions = new SizeF(10F, 21F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Font = new Font("微软雅黑", 12F);
            this.Margin = new Padding(5);
            this.Name = "ParaGroup";
            this.Size = new Size(212, 369);
            this.Load += new EventHandler(this.ParaGroup_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
