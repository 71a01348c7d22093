// Stand-in for the outside image library's iconic objects, written for this project.
// An HObject is an ordered list of iconic elements: images (Img), regions (Region) and XLD contours (Xld).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calculators
{
    public class HObject : IDisposable
    {
        internal List<object> Items = new List<object>();

        public HObject() { }

        internal HObject(IEnumerable<object> items)
        {
            Items.AddRange(items);
        }

        internal static HObject Of(object item)
        {
            HObject o = new HObject();
            o.Items.Add(item);
            return o;
        }

        public int CountObj()
        {
            return Items.Count;
        }

        /// <summary>Index is 1-based; num == -1 copies to the end. An empty input gives an empty tuple.</summary>
        public HObject CopyObj(int index, int num)
        {
            if (Items.Count == 0) return new HObject();
            if (index < 1 || index > Items.Count)
                throw new CalculatorException("CopyObj: index " + index + " out of range");
            int count = num < 0 ? Items.Count - index + 1 : Math.Min(num, Items.Count - index + 1);
            return new HObject(Items.Skip(index - 1).Take(count));
        }

        public HObject Clone()
        {
            return new HObject(Items);
        }

        public void DispObj(HWindow window)
        {
            window.DispObj(this);
        }

        public bool IsInitialized()
        {
            // This stub always reports true, even for an object made with the parameterless
            // constructor, unlike the library's HObject, where an object that was never assigned
            // or has been disposed reports false.
            return true;
        }

        /// <summary>
        /// Dispose does nothing in this stub, since the items are plain managed objects, unlike the
        /// library's HObject, whose Dispose releases the iconic object it refers to.
        /// </summary>
        public void Dispose() { }

        internal Img Image(int i = 0)
        {
            if (i >= Items.Count || !(Items[i] is Img))
                throw new CalculatorException("Wrong type of object: image expected");
            return (Img)Items[i];
        }

        internal Region Region(int i = 0)
        {
            if (i >= Items.Count) throw new CalculatorException("Wrong number of values: region expected");
            if (Items[i] is Region) return (Region)Items[i];
            if (Items[i] is Img) return ((Img)Items[i]).Domain;
            throw new CalculatorException("Wrong type of object: region expected");
        }

        internal Xld Xld(int i = 0)
        {
            if (i >= Items.Count || !(Items[i] is Xld))
                throw new CalculatorException("Wrong type of object: XLD expected");
            return (Xld)Items[i];
        }

        internal IEnumerable<Region> Regions()
        {
            for (int i = 0; i < Items.Count; i++) yield return Region(i);
        }

        internal IEnumerable<Img> Images()
        {
            for (int i = 0; i < Items.Count; i++) yield return Image(i);
        }

        internal IEnumerable<Xld> Xlds()
        {
            for (int i = 0; i < Items.Count; i++) yield return Xld(i);
        }

        internal static HObject FromRegions(IEnumerable<Region> regions)
        {
            return new HObject(regions.Cast<object>());
        }

        internal static HObject FromImages(IEnumerable<Img> images)
        {
            return new HObject(images.Cast<object>());
        }
    }

    /// <summary>One horizontal run of a region: row, first and last column (inclusive).</summary>
    internal struct Run
    {
        public int Row, C1, C2;
        public Run(int row, int c1, int c2) { Row = row; C1 = c1; C2 = c2; }
    }

    /// <summary>A set of pixels stored as sorted, non-overlapping runs. Pixels may lie outside any image.</summary>
    internal class Region
    {
        public readonly Run[] Runs;

        public Region(IEnumerable<Run> runs)
        {
            Runs = Normalize(runs);
        }

        public static readonly Region Empty = new Region(new Run[0]);

        static Run[] Normalize(IEnumerable<Run> runs)
        {
            List<Run> sorted = runs.Where(r => r.C2 >= r.C1).OrderBy(r => r.Row).ThenBy(r => r.C1).ToList();
            List<Run> res = new List<Run>(sorted.Count);
            foreach (Run r in sorted)
            {
                if (res.Count > 0)
                {
                    Run last = res[res.Count - 1];
                    if (last.Row == r.Row && r.C1 <= last.C2 + 1)
                    {
                        if (r.C2 > last.C2) res[res.Count - 1] = new Run(last.Row, last.C1, r.C2);
                        continue;
                    }
                }
                res.Add(r);
            }
            return res.ToArray();
        }

        public bool IsEmpty { get { return Runs.Length == 0; } }

        public long Area
        {
            get { long a = 0; foreach (Run r in Runs) a += r.C2 - r.C1 + 1; return a; }
        }

        /// <summary>Centre of gravity (row, column); (0,0) for an empty region.</summary>
        public void Center(out double row, out double col)
        {
            double sr = 0, sc = 0; long a = 0;
            foreach (Run r in Runs)
            {
                int n = r.C2 - r.C1 + 1;
                a += n; sr += (double)r.Row * n; sc += (r.C1 + r.C2) * 0.5 * n;
            }
            row = a == 0 ? 0 : sr / a;
            col = a == 0 ? 0 : sc / a;
        }

        /// <summary>Bounding box; all zero for an empty region.</summary>
        public void Box(out int r1, out int c1, out int r2, out int c2)
        {
            if (IsEmpty) { r1 = c1 = r2 = c2 = 0; return; }
            r1 = Runs[0].Row; r2 = Runs[Runs.Length - 1].Row;
            c1 = int.MaxValue; c2 = int.MinValue;
            foreach (Run r in Runs) { if (r.C1 < c1) c1 = r.C1; if (r.C2 > c2) c2 = r.C2; }
        }

        public bool Contains(int row, int col)
        {
            int lo = 0, hi = Runs.Length - 1;
            while (lo <= hi)
            {
                int m = (lo + hi) / 2;
                Run r = Runs[m];
                if (r.Row < row || (r.Row == row && r.C2 < col)) lo = m + 1;
                else if (r.Row > row || r.C1 > col) hi = m - 1;
                else return true;
            }
            return false;
        }

        public IEnumerable<KeyValuePair<int, int>> Pixels()
        {
            foreach (Run r in Runs)
                for (int c = r.C1; c <= r.C2; c++) yield return new KeyValuePair<int, int>(r.Row, c);
        }

        /// <summary>Runs grouped by row.</summary>
        Dictionary<int, List<Run>> ByRow()
        {
            Dictionary<int, List<Run>> d = new Dictionary<int, List<Run>>();
            foreach (Run r in Runs)
            {
                List<Run> l;
                if (!d.TryGetValue(r.Row, out l)) d[r.Row] = l = new List<Run>();
                l.Add(r);
            }
            return d;
        }

        public Region Union(Region other)
        {
            return new Region(Runs.Concat(other.Runs));
        }

        public Region Intersect(Region other)
        {
            Dictionary<int, List<Run>> b = other.ByRow();
            List<Run> res = new List<Run>();
            foreach (Run r in Runs)
            {
                List<Run> l;
                if (!b.TryGetValue(r.Row, out l)) continue;
                foreach (Run o in l)
                {
                    int c1 = Math.Max(r.C1, o.C1), c2 = Math.Min(r.C2, o.C2);
                    if (c1 <= c2) res.Add(new Run(r.Row, c1, c2));
                }
            }
            return new Region(res);
        }

        public Region Subtract(Region other)
        {
            Dictionary<int, List<Run>> b = other.ByRow();
            List<Run> res = new List<Run>();
            foreach (Run r in Runs)
            {
                List<Run> l;
                if (!b.TryGetValue(r.Row, out l)) { res.Add(r); continue; }
                int start = r.C1;
                foreach (Run o in l)
                {
                    if (o.C2 < start || o.C1 > r.C2) continue;
                    if (o.C1 > start) res.Add(new Run(r.Row, start, o.C1 - 1));
                    start = Math.Max(start, o.C2 + 1);
                }
                if (start <= r.C2) res.Add(new Run(r.Row, start, r.C2));
            }
            return new Region(res);
        }

        public Region Translate(int dr, int dc)
        {
            return new Region(Runs.Select(r => new Run(r.Row + dr, r.C1 + dc, r.C2 + dc)));
        }

        /// <summary>Builds a region from a mask of size w*h whose (0,0) lies at (r0,c0).</summary>
        public static Region FromMask(bool[] mask, int w, int h, int r0 = 0, int c0 = 0)
        {
            List<Run> runs = new List<Run>();
            for (int y = 0; y < h; y++)
            {
                int x = 0;
                while (x < w)
                {
                    if (!mask[y * w + x]) { x++; continue; }
                    int s = x;
                    while (x < w && mask[y * w + x]) x++;
                    runs.Add(new Run(y + r0, s + c0, x - 1 + c0));
                }
            }
            return new Region(runs);
        }

        /// <summary>A mask of the bounding box widened by 'border' on each side.</summary>
        public bool[] ToMask(int border, out int r0, out int c0, out int w, out int h)
        {
            int r1, c1, r2, c2;
            Box(out r1, out c1, out r2, out c2);
            r0 = r1 - border; c0 = c1 - border;
            w = IsEmpty ? 0 : c2 - c1 + 1 + 2 * border;
            h = IsEmpty ? 0 : r2 - r1 + 1 + 2 * border;
            bool[] m = new bool[w * h];
            foreach (Run r in Runs)
                for (int c = r.C1; c <= r.C2; c++) m[(r.Row - r0) * w + (c - c0)] = true;
            return m;
        }

        /// <summary>The 8-connected (or 4-connected) components, in order of their first run.</summary>
        public List<Region> Components(bool eight = true)
        {
            int n = Runs.Length;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            Func<int, int> find = null;
            find = i => { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; };
            int d = eight ? 1 : 0;
            int prevStart = 0, prevEnd = 0, curStart = 0;
            for (int i = 0; i < n; i++)
            {
                if (i == 0 || Runs[i].Row != Runs[i - 1].Row)
                {
                    if (i > 0 && Runs[i].Row == Runs[i - 1].Row + 1) { prevStart = curStart; prevEnd = i; }
                    else { prevStart = prevEnd = i; }
                    curStart = i;
                }
                for (int j = prevStart; j < prevEnd; j++)
                {
                    if (Runs[j].C2 + d >= Runs[i].C1 && Runs[j].C1 - d <= Runs[i].C2)
                    {
                        int a = find(i), b = find(j);
                        if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
                    }
                }
            }
            Dictionary<int, List<Run>> groups = new Dictionary<int, List<Run>>();
            List<int> order = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int root = find(i);
                List<Run> l;
                if (!groups.TryGetValue(root, out l)) { groups[root] = l = new List<Run>(); order.Add(root); }
                l.Add(Runs[i]);
            }
            return order.Select(k => new Region(groups[k])).ToList();
        }

        /// <summary>Rectangle with corners (r1,c1) and (r2,c2), inclusive.</summary>
        public static Region Rect(int r1, int c1, int r2, int c2)
        {
            List<Run> runs = new List<Run>();
            for (int r = r1; r <= r2; r++) runs.Add(new Run(r, c1, c2));
            return new Region(runs);
        }

        /// <summary>All pixels whose centre satisfies inside(row, col), searched in the given bounding box.</summary>
        public static Region FromPredicate(double r1, double c1, double r2, double c2, Func<double, double, bool> inside)
        {
            List<Run> runs = new List<Run>();
            int ir1 = (int)Math.Floor(r1), ir2 = (int)Math.Ceiling(r2);
            int ic1 = (int)Math.Floor(c1), ic2 = (int)Math.Ceiling(c2);
            for (int r = ir1; r <= ir2; r++)
            {
                int start = int.MinValue;
                for (int c = ic1; c <= ic2 + 1; c++)
                {
                    bool inn = c <= ic2 && inside(r, c);
                    if (inn && start == int.MinValue) start = c;
                    else if (!inn && start != int.MinValue) { runs.Add(new Run(r, start, c - 1)); start = int.MinValue; }
                }
            }
            return new Region(runs);
        }

        /// <summary>Filled polygon (even-odd rule on pixel centres) plus its outline.</summary>
        public static Region Polygon(double[] rows, double[] cols)
        {
            int n = rows.Length;
            if (n == 0) return Empty;
            List<Run> runs = new List<Run>();
            int rmin = (int)Math.Floor(rows.Min()), rmax = (int)Math.Ceiling(rows.Max());
            for (int r = rmin; r <= rmax; r++)
            {
                List<double> xs = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    double ya = rows[i], yb = rows[j];
                    if ((ya <= r && yb > r) || (yb <= r && ya > r))
                        xs.Add(cols[i] + (r - ya) * (cols[j] - cols[i]) / (yb - ya));
                }
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                {
                    int a = (int)Math.Ceiling(xs[k] - 1e-9), b = (int)Math.Floor(xs[k + 1] + 1e-9);
                    if (a <= b) runs.Add(new Run(r, a, b));
                }
            }
            Region outline = Line(rows, cols, true);
            return new Region(runs).Union(outline);
        }

        /// <summary>The pixels on a polyline (closed: back to the first point).</summary>
        public static Region Line(double[] rows, double[] cols, bool closed)
        {
            List<Run> runs = new List<Run>();
            int n = rows.Length;
            if (n == 1) runs.Add(new Run((int)Math.Round(rows[0]), (int)Math.Round(cols[0]), (int)Math.Round(cols[0])));
            for (int i = 0; i + 1 < n || (closed && n > 2 && i < n); i++)
            {
                int j = (i + 1) % n;
                double dr = rows[j] - rows[i], dc = cols[j] - cols[i];
                int steps = (int)Math.Ceiling(Math.Max(Math.Abs(dr), Math.Abs(dc)));
                for (int s = 0; s <= steps; s++)
                {
                    double t = steps == 0 ? 0 : (double)s / steps;
                    int rr = (int)Math.Round(rows[i] + t * dr), cc = (int)Math.Round(cols[i] + t * dc);
                    runs.Add(new Run(rr, cc, cc));
                }
            }
            return new Region(runs);
        }
    }

    /// <summary>An image: width, height, one or more channels and a domain. Grey values are kept as doubles;
    /// a "byte" image keeps them rounded to 0..255.</summary>
    internal class Img
    {
        public int Width, Height;
        public string Type;
        public double[][] Channels;
        public Region Domain;

        public Img(int w, int h, int channels, string type = "byte")
        {
            Width = w; Height = h; Type = type;
            Channels = new double[channels][];
            for (int i = 0; i < channels; i++) Channels[i] = new double[w * h];
            Domain = Region.Rect(0, 0, h - 1, w - 1);
        }

        public Img(int w, int h, double[][] channels, string type, Region domain)
        {
            Width = w; Height = h; Type = type; Channels = channels; Domain = domain;
        }

        public bool FullDomain
        {
            get { return Domain.Area == (long)Width * Height && Domain.Intersect(Region.Rect(0, 0, Height - 1, Width - 1)).Area == Domain.Area; }
        }

        public double Get(int ch, int row, int col)
        {
            if (row < 0) row = 0; else if (row >= Height) row = Height - 1;
            if (col < 0) col = 0; else if (col >= Width) col = Width - 1;
            return Channels[ch][row * Width + col];
        }

        /// <summary>Stores a value, rounded and clipped to the range of a byte or int2 image.</summary>
        public double Fit(double v)
        {
            return ImageOps.Fit(Type, v);
        }

        /// <summary>Same size, type and domain, fresh channel data.</summary>
        public Img Blank(int channels = -1, string type = null)
        {
            Img i = new Img(Width, Height, channels < 0 ? Channels.Length : channels, type ?? Type);
            i.Domain = Domain;
            return i;
        }

        public Img WithDomain(Region domain)
        {
            return new Img(Width, Height, Channels, Type, domain);
        }

        public Img Copy()
        {
            return new Img(Width, Height, Channels.Select(c => (double[])c.Clone()).ToArray(), Type, Domain);
        }

        /// <summary>Domain pixels inside the image.</summary>
        public Region Inside
        {
            get { return Domain.Intersect(Region.Rect(0, 0, Height - 1, Width - 1)); }
        }
    }

    /// <summary>An XLD contour: a polyline of subpixel (row, column) points.</summary>
    internal class Xld
    {
        public double[] Rows, Cols;
        public Xld(double[] rows, double[] cols) { Rows = rows; Cols = cols; }
        public int Count { get { return Rows.Length; } }
        public bool Closed
        {
            get { return Count > 2 && Rows[0] == Rows[Count - 1] && Cols[0] == Cols[Count - 1]; }
        }
    }
}
