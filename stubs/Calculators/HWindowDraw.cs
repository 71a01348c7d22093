// Stand-in for the outside image library's interactive drawing (draw_circle, draw_rectangle1, draw_rectangle2,
// draw_ellipse, draw_region), written for this project. Simplified handling: a left drag on empty ground draws a
// new shape (rectangle1: corner to corner; circle: centre to rim; rectangle2 and ellipse: centre to corner, axis
// parallel); a left drag inside the shape moves it; the small squares (handles) change one size or, for
// rectangle2/ellipse, turn the shape (the handle at the end of the first axis). draw_region collects the points
// of left clicks and drags as a polygon. A right click confirms. All values are in image coordinates.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Calculators
{
    internal class HWindowDrawSession
    {
        readonly HWindow window;
        /// <summary>"Circle", "Rectangle1", "Rectangle2", "Ellipse" or "Region".</summary>
        internal readonly string Kind;
        /// <summary>The window's content when the drawing started.</summary>
        internal readonly Bitmap Backup;

        volatile bool done;
        internal bool Done { get { return done; } }
        internal bool HasShape;

        // Circle: Row, Col, A = radius. Rectangle2: Row, Col, Phi, A, B = half lengths. Ellipse: Row, Col, Phi,
        // A, B = radii. Rectangle1: R1, C1, R2, C2. Region: the points in Rows, Cols.
        internal double Row, Col, Phi, A, B;
        internal double R1, C1, R2, C2;
        internal readonly List<double> Rows = new List<double>();
        internal readonly List<double> Cols = new List<double>();

        const int None = 0, New = 1, Move = 2, Handle = 3;
        int mode = None;
        int handle;
        double pressRow, pressCol, lastRow, lastCol;
        const double HandleReach = 6; // window pixels

        internal HWindowDrawSession(HWindow window, string kind, Bitmap backup)
        {
            this.window = window;
            Kind = kind;
            Backup = backup;
        }

        internal void Feed(HWindowMouse kind, double row, double col, MouseButtons button)
        {
            if (done) return;
            if (kind == HWindowMouse.Down && button == MouseButtons.Right)
            {
                if (!HasShape) StartNew(row, col);
                mode = None;
                done = true;
                return;
            }
            if (kind == HWindowMouse.Down && button == MouseButtons.Left)
                Press(row, col);
            else if (kind == HWindowMouse.Move && mode != None)
            {
                if ((button & MouseButtons.Left) == 0) mode = None; // the release was missed
                else Drag(row, col);
            }
            else if (kind == HWindowMouse.Up && button == MouseButtons.Left)
            {
                if (mode != None) Drag(row, col);
                mode = None;
            }
            else return;
            window.ShowDrawing(this);
        }

        void Press(double row, double col)
        {
            lastRow = row; lastCol = col;
            if (Kind == "Region")
            {
                Rows.Add(row); Cols.Add(col);
                HasShape = true;
                mode = New;
                return;
            }
            if (HasShape)
            {
                int h = HitHandle(row, col);
                if (h >= 0)
                {
                    if (Kind == "Rectangle1")
                    {
                        // Dragging a corner redraws from the opposite corner.
                        pressRow = h < 2 ? R2 : R1;
                        pressCol = h % 2 == 0 ? C2 : C1;
                        mode = New;
                    }
                    else { mode = Handle; handle = h; }
                    return;
                }
                if (Inside(row, col)) { mode = Move; return; }
            }
            StartNew(row, col);
            mode = New;
        }

        void StartNew(double row, double col)
        {
            pressRow = row; pressCol = col;
            R1 = R2 = Row = row;
            C1 = C2 = Col = col;
            Phi = 0; A = 0; B = 0;
            if (Kind == "Region" && Rows.Count == 0) { Rows.Add(row); Cols.Add(col); }
            HasShape = true;
        }

        void Drag(double row, double col)
        {
            double dr = row - lastRow, dc = col - lastCol;
            lastRow = row; lastCol = col;
            if (Kind == "Region")
            {
                PointF a = window.ToWindow(Rows[Rows.Count - 1], Cols[Cols.Count - 1]), b = window.ToWindow(row, col);
                if (Math.Abs(a.X - b.X) >= 1 || Math.Abs(a.Y - b.Y) >= 1) { Rows.Add(row); Cols.Add(col); }
                return;
            }
            if (mode == Move)
            {
                R1 += dr; R2 += dr; C1 += dc; C2 += dc;
                Row += dr; Col += dc;
                return;
            }
            if (mode == New)
            {
                switch (Kind)
                {
                    case "Rectangle1":
                        R1 = Math.Min(pressRow, row); R2 = Math.Max(pressRow, row);
                        C1 = Math.Min(pressCol, col); C2 = Math.Max(pressCol, col);
                        break;
                    case "Circle":
                        Row = pressRow; Col = pressCol;
                        A = Math.Sqrt((row - Row) * (row - Row) + (col - Col) * (col - Col));
                        break;
                    default: // Rectangle2, Ellipse
                        Row = pressRow; Col = pressCol; Phi = 0;
                        A = Math.Abs(col - Col); B = Math.Abs(row - Row);
                        break;
                }
                return;
            }
            // mode == Handle
            double pr = row - Row, pc = col - Col;
            if (Kind == "Circle") A = Math.Sqrt(pr * pr + pc * pc);
            else if (handle == 0)
            {
                Phi = Math.Atan2(-pr, pc);
                A = Math.Sqrt(pr * pr + pc * pc);
            }
            else B = Math.Abs(pr * -Math.Cos(Phi) + pc * -Math.Sin(Phi));
        }

        /// <summary>Image point at (a, b) along the shape's two axes (phi and phi + 90 degrees).</summary>
        void Axis(double a, double b, out double row, out double col)
        {
            double s = Math.Sin(Phi), c = Math.Cos(Phi);
            row = Row - a * s - b * c;
            col = Col + a * c - b * s;
        }

        List<PointF> Handles()
        {
            List<PointF> h = new List<PointF>();
            double r, c;
            switch (Kind)
            {
                case "Rectangle1":
                    h.Add(window.ToWindow(R1, C1)); h.Add(window.ToWindow(R1, C2));
                    h.Add(window.ToWindow(R2, C1)); h.Add(window.ToWindow(R2, C2));
                    break;
                case "Circle":
                    h.Add(window.ToWindow(Row, Col + A));
                    break;
                case "Rectangle2":
                case "Ellipse":
                    Axis(A, 0, out r, out c); h.Add(window.ToWindow(r, c));
                    Axis(0, B, out r, out c); h.Add(window.ToWindow(r, c));
                    break;
            }
            return h;
        }

        int HitHandle(double row, double col)
        {
            PointF p = window.ToWindow(row, col);
            List<PointF> h = Handles();
            for (int i = 0; i < h.Count; i++)
                if (Math.Abs(h[i].X - p.X) <= HandleReach && Math.Abs(h[i].Y - p.Y) <= HandleReach) return i;
            return -1;
        }

        bool Inside(double row, double col)
        {
            double pr = row - Row, pc = col - Col;
            double s = Math.Sin(Phi), c = Math.Cos(Phi);
            double a = -pr * s + pc * c, b = -pr * c - pc * s;
            switch (Kind)
            {
                case "Rectangle1": return row >= R1 && row <= R2 && col >= C1 && col <= C2;
                case "Circle": return pr * pr + pc * pc <= A * A;
                case "Rectangle2": return Math.Abs(a) <= A && Math.Abs(b) <= B;
                case "Ellipse": return A > 0 && B > 0 && (a / A) * (a / A) + (b / B) * (b / B) <= 1;
            }
            return false;
        }

        /// <summary>The outline of the shape, in image coordinates.</summary>
        List<KeyValuePair<double, double>> Outline(out bool closed)
        {
            List<KeyValuePair<double, double>> pts = new List<KeyValuePair<double, double>>();
            closed = true;
            double r, c;
            switch (Kind)
            {
                case "Rectangle1":
                    pts.Add(new KeyValuePair<double, double>(R1, C1)); pts.Add(new KeyValuePair<double, double>(R1, C2));
                    pts.Add(new KeyValuePair<double, double>(R2, C2)); pts.Add(new KeyValuePair<double, double>(R2, C1));
                    break;
                case "Circle":
                    for (int i = 0; i < 72; i++)
                    {
                        double t = i * Math.PI / 36;
                        pts.Add(new KeyValuePair<double, double>(Row - A * Math.Sin(t), Col + A * Math.Cos(t)));
                    }
                    break;
                case "Rectangle2":
                    Axis(A, B, out r, out c); pts.Add(new KeyValuePair<double, double>(r, c));
                    Axis(-A, B, out r, out c); pts.Add(new KeyValuePair<double, double>(r, c));
                    Axis(-A, -B, out r, out c); pts.Add(new KeyValuePair<double, double>(r, c));
                    Axis(A, -B, out r, out c); pts.Add(new KeyValuePair<double, double>(r, c));
                    break;
                case "Ellipse":
                    for (int i = 0; i < 72; i++)
                    {
                        double t = i * Math.PI / 36;
                        Axis(A * Math.Cos(t), B * Math.Sin(t), out r, out c);
                        pts.Add(new KeyValuePair<double, double>(r, c));
                    }
                    break;
                case "Region":
                    for (int i = 0; i < Rows.Count; i++) pts.Add(new KeyValuePair<double, double>(Rows[i], Cols[i]));
                    closed = done;
                    break;
            }
            return pts;
        }

        /// <summary>Draws the shape (and, while drawing, its handles) in the window's first colour.</summary>
        internal void Render(Bitmap target, bool withHandles)
        {
            if (!HasShape) return;
            bool closed;
            List<KeyValuePair<double, double>> outline = Outline(out closed);
            if (outline.Count == 0) return;
            Color color = window.Colors[0];
            using (Graphics g = Graphics.FromImage(target))
            using (Pen pen = new Pen(color, (float)Math.Max(1, window.LineWidth)))
            using (Brush brush = new SolidBrush(color))
            {
                PointF[] p = new PointF[outline.Count];
                for (int i = 0; i < p.Length; i++) p[i] = window.GdiPoint(outline[i].Key, outline[i].Value);
                if (p.Length == 1) g.FillRectangle(brush, p[0].X - 1, p[0].Y - 1, 3, 3);
                else if (closed && p.Length > 2) g.DrawPolygon(pen, p);
                else g.DrawLines(pen, p);
                if (withHandles)
                    foreach (PointF h in Handles())
                        g.FillRectangle(brush, h.X - 3.5f, h.Y - 3.5f, 7, 7);
            }
        }

        /// <summary>Angle in (-pi, pi].</summary>
        static double Normalize(double phi)
        {
            while (phi <= -Math.PI) phi += 2 * Math.PI;
            while (phi > Math.PI) phi -= 2 * Math.PI;
            return phi;
        }

        internal void Ellipse(out double row, out double col, out double phi, out double radius1, out double radius2)
        {
            row = Row; col = Col; phi = Phi; radius1 = A; radius2 = B;
            if (radius2 > radius1)
            {
                // The first radius is the larger one, along phi.
                double t = radius1; radius1 = radius2; radius2 = t;
                phi += Math.PI / 2;
            }
            phi = Normalize(phi);
        }

        internal void Rectangle2(out double row, out double col, out double phi, out double length1, out double length2)
        {
            row = Row; col = Col; phi = Normalize(Phi); length1 = A; length2 = B;
        }

        internal Region Polygon()
        {
            if (Rows.Count == 0) return Region.Empty;
            return Region.Polygon(Rows.ToArray(), Cols.ToArray());
        }
    }
}
