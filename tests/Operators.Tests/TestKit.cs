using System;
using System.Drawing;
using System.IO;
using Operators;

namespace Operators.Tests
{
    /// <summary>Shared set-up: the operator registry (filled once per process) and images drawn for a test.</summary>
    static class TestKit
    {
        static readonly object gate = new object();

        public static void Registry()
        {
            lock (gate)
            {
                if (OperatorFactory.GetMethodStrList().Count == 0)
                    OperatorFactory.FactoryCreateMethod();
            }
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "optest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A black image with white rectangles given as (row, col, height, width), saved as PNG.</summary>
        public static string Picture(string dir, string name, int w, int h, params int[][] rects)
        {
            string path = Path.Combine(dir, name);
            using (Bitmap bmp = new Bitmap(w, h))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                foreach (int[] r in rects)
                    g.FillRectangle(Brushes.White, r[1], r[0], r[3], r[2]);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }
    }
}
