using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calculators;
using Operators;
using Xunit;

namespace Operators.Tests
{
    public class EditorTests
    {
        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void EditorSwitchesRunsAndKeepsTheStep()
        {
            TestKit.Registry();
            string image = TestKit.Picture(TestKit.TempDir(), "board.png", 200, 150,
                new[] { 20, 30, 20, 20 }, new[] { 60, 100, 10, 10 });
            BasedOperator op = new BasedOperator();
            using (FrmOperator form = new FrmOperator(op))
            {
                form.Show();
                Find<ComboBox>(form, "cbType").SelectedItem = "区域选取";
                Find<ComboBox>(form, "cbMode").SelectedItem = "筛选区域";
                Find<Button>(form, "btnSave").PerformClick();
                Assert.IsType<SelectConnRegionOperator>(op.calc);

                Find<TextBox>(form, "tbName").Text = "editor-parts";
                Find<ComboBox>(form, "cbImage").SelectedItem = "本地图片";
                Find<TextBox>(form, "tbImagePath").Text = image;
                Find<ComboBox>(form, "cbRegType").SelectedIndex = (int)BaseRegion.RegionType.RECTANGLE;
                Find<NumericUpDown>(form, "nudX1").Value = 10;
                Find<NumericUpDown>(form, "nudX2").Value = 10;
                Find<NumericUpDown>(form, "nudX3").Value = 120;
                Find<NumericUpDown>(form, "nudX4").Value = 100;
                Find<Button>(form, "btnRun").PerformClick();

                Assert.Equal("", Find<Label>(form, "lbError").Text);
                HOperatorSet.GetImageSize(Find<HWindowPlusControl>(form, "window").dumpWindowImage(), out HTuple w, out HTuple h);
                Assert.Equal(200, w.I);
                Assert.Equal(150, h.I);
                Find<Button>(form, "btnSave").PerformClick();
            }

            Assert.Equal("editor-parts", op.pack.Name);
            using (FrmOperator again = new FrmOperator(op))
            {
                again.Show();
                Assert.Equal("筛选区域", Find<ComboBox>(again, "cbMode").SelectedItem);
                Assert.Equal("本地图片", Find<ComboBox>(again, "cbImage").SelectedItem);
                Assert.Equal(image, Find<TextBox>(again, "tbImagePath").Text);
                Assert.Equal(120, Find<NumericUpDown>(again, "nudX3").Value);
            }
        }
    
        [Fact]
        public void OcrLibraryListsBareClassifierNames()
        {
            string dir = TestKit.TempDir(), cwd = Environment.CurrentDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "ocr"));
            File.WriteAllText(Path.Combine(dir, "ocr", "Font1.omc"), "");
            File.WriteAllText(Path.Combine(dir, "ocr", "DotPrint2.omc"), "");
            try
            {
                Environment.CurrentDirectory = dir;
                Assert.Equal(new[] { "DotPrint2", "Font1" }, BasedOcrLib.GetLib().OrderBy(n => n));
                Assert.Equal(new[] { "DotPrint2" }, BasedOcrLib.GetDotLib());
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
