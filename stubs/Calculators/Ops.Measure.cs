// Stand-in for the outside image library's measuring operators (subpixel thresholds, line extraction,
// 1D edge measuring), written for this project. What it simplifies:
// - ThresholdSubPix: marching squares over the pixel centres of the domain, linear interpolation on the
//   pixel edges; contours that meet the domain border stay open.
// - LinesGauss: Hessian of the Gaussian-smoothed image; a line point is a pixel where the first derivative
//   across the line vanishes inside the pixel (or just beyond it, the nearer of two neighbours kept); hysteresis with Low/High on the second derivative; points are
//   linked through 8-neighbouring pixels along the line. Widths are not extracted, junctions not completed.
// - The measure object is held as an HObject (as its caller holds it); 'bicubic' samples bilinearly.
//   MeasurePos averages the grey values across the rectangle at steps of one pixel, smooths the profile with a
//   Gaussian, and takes the extrema of the first difference as edges (refined by a parabola).
// - UnionAdjacentRegions is not a library operator: it unites the connected parts of the input whose centres
//   lie within MaxRowDistance / MaxColumnDistance and that a row or column gap of at most MaxGap pixels
//   separates, and fills that gap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        /// <summary>Contours where the grey value of each image crosses Threshold.</summary>
        public static void ThresholdSubPix(HObject image, out HObject border, HTuple threshold)
        {
            BasicArgs.Check(image, "ThresholdSubPix");
            double thr = BasicArgs.Dbl(threshold, "ThresholdSubPix");
            List<object> res = new List<object>();
            foreach (Img img in image.Images()) res.AddRange(MeasureCalc.IsoLines(img, thr).Cast<object>());
            border = new HObject(res);
        }

        public static void LinesGauss(HObject image, out HObject lines, HTuple sigma, HTuple low, HTuple high,
            HTuple lightDark, HTuple extractWidth, HTuple lineModel, HTuple completeJunctions)
        {
            const string op = "LinesGauss";
            BasicArgs.Check(image, op);
            double s = BasicArgs.Dbl(sigma, op), lo = BasicArgs.Dbl(low, op), hi = BasicArgs.Dbl(high, op);
            string ld = BasicArgs.Str(lightDark, op);
            if (s <= 0) throw new CalculatorException(op + ": Sigma must be positive");
            if (lo > hi) throw new CalculatorException(op + ": Low must not be greater than High");
            if (ld != "dark" && ld != "light") throw new CalculatorException(op + ": LightDark must be 'dark' or 'light'");
            List<object> res = new List<object>();
            foreach (Img img in image.Images()) res.AddRange(MeasureCalc.Lines(img, s, lo, hi, ld == "dark").Cast<object>());
            lines = new HObject(res);
        }

        /// <summary>Length of each contour (sum of its segment lengths).</summary>
        public static void LengthXld(HObject xld, out HTuple length)
        {
            BasicArgs.Check(xld, "LengthXld");
            length = BasicArgs.Tuple(xld.Xlds().Select(x =>
            {
                double l = 0;
                for (int i = 1; i < x.Count; i++)
                    l += Math.Sqrt(Math.Pow(x.Rows[i] - x.Rows[i - 1], 2) + Math.Pow(x.Cols[i] - x.Cols[i - 1], 2));
                return l;
            }));
        }

        /// <summary>The indices that sort the tuple ascending (the tuple's own tuple_sort_index).</summary>
        public static void TupleSortIndex(HTuple tuple, out HTuple indices)
        {
            if (tuple == null) throw new CalculatorException("TupleSortIndex: tuple not initialized");
            indices = tuple.TupleSortIndex();
        }

        public static void GenMeasureRectangle2(HTuple row, HTuple column, HTuple phi, HTuple length1, HTuple length2,
            HTuple width, HTuple height, HTuple interpolation, out HObject measureHandle)
        {
            const string op = "GenMeasureRectangle2";
            string ip = BasicArgs.Str(interpolation, op);
            if (ip != "nearest_neighbor" && ip != "bilinear" && ip != "bicubic")
                throw new CalculatorException(op + ": unknown interpolation '" + ip + "'");
            MeasureRect m = new MeasureRect
            {
                Row = BasicArgs.Dbl(row, op), Col = BasicArgs.Dbl(column, op), Phi = BasicArgs.Dbl(phi, op),
                L1 = BasicArgs.Dbl(length1, op), L2 = BasicArgs.Dbl(length2, op),
                Width = BasicArgs.Int(width, op), Height = BasicArgs.Int(height, op), Nearest = ip == "nearest_neighbor"
            };
            if (m.L1 < 0 || m.L2 < 0 || m.Width < 1 || m.Height < 1)
                throw new CalculatorException(op + ": lengths must not be negative and the image size positive");
            measureHandle = HObject.Of(m);
        }

        /// <summary>Edges perpendicular to the measure rectangle, along its profile in the direction of Phi:
        /// 'positive' = dark to light, 'negative' = light to dark.</summary>
        public static void MeasurePos(HObject image, HObject measureHandle, HTuple sigma, HTuple threshold,
            HTuple transition, HTuple select, out HTuple rowEdge, out HTuple columnEdge, out HTuple amplitude,
            out HTuple distance)
        {
            const string op = "MeasurePos";
            BasicArgs.Check(image, op); BasicArgs.Check(measureHandle, op);
            MeasureRect m = measureHandle.CountObj() == 1 ? measureHandle.Items[0] as MeasureRect : null;
            if (m == null) throw new CalculatorException(op + ": not a measure object");
            double s = BasicArgs.Dbl(sigma, op), thr = BasicArgs.Dbl(threshold, op);
            string tr = BasicArgs.Str(transition, op), sel = BasicArgs.Str(select, op);
            if (s < 0.4) throw new CalculatorException(op + ": Sigma must be at least 0.4");
            if (tr != "positive" && tr != "negative" && tr != "all") throw new CalculatorException(op + ": unknown Transition '" + tr + "'");
            if (sel != "first" && sel != "last" && sel != "all") throw new CalculatorException(op + ": unknown Select '" + sel + "'");
            Img img = image.Image(0);
            if (img.Width != m.Width || img.Height != m.Height)
                throw new CalculatorException(op + ": image size differs from the measure object's");

            double dr = -Math.Sin(m.Phi), dc = Math.Cos(m.Phi), pr = Math.Cos(m.Phi), pc = Math.Sin(m.Phi);
            int n = (int)Math.Floor(2 * m.L1) + 1, k2 = (int)Math.Floor(2 * m.L2) + 1;
            double t0 = -(n - 1) / 2.0, s0 = -(k2 - 1) / 2.0;
            double[] prof = new double[n];
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                for (int j = 0; j < k2; j++)
                {
                    double t = t0 + i, u = s0 + j;
                    sum += MeasureCalc.Sample(img, m.Row + t * dr + u * pr, m.Col + t * dc + u * pc, m.Nearest);
                }
                prof[i] = sum / k2;
            }
            double[] g = MeasureCalc.Smooth(prof, s);
            List<double> rows = new List<double>(), cols = new List<double>(), amps = new List<double>();
            for (int i = 0; i + 1 < n; i++)
            {
                double d = g[i + 1] - g[i], a = Math.Abs(d);
                double before = i > 0 ? Math.Abs(g[i] - g[i - 1]) : 0, after = i + 2 < n ? Math.Abs(g[i + 2] - g[i + 1]) : 0;
                if (a < thr || a < before || a <= after) continue;
                if ((tr == "positive" && d <= 0) || (tr == "negative" && d >= 0)) continue;
                double den = before - 2 * a + after, off = den < 0 ? 0.5 * (before - after) / den : 0;
                double t = t0 + i + 0.5 + Math.Max(-0.5, Math.Min(0.5, off));
                rows.Add(m.Row + t * dr); cols.Add(m.Col + t * dc); amps.Add(d);
            }
            if (sel != "all" && rows.Count > 1)
            {
                int keep = sel == "first" ? 0 : rows.Count - 1;
                rows = new List<double> { rows[keep] }; cols = new List<double> { cols[keep] }; amps = new List<double> { amps[keep] };
            }
            List<double> dist = new List<double>();
            for (int i = 1; i < rows.Count; i++)
                dist.Add(Math.Sqrt(Math.Pow(rows[i] - rows[i - 1], 2) + Math.Pow(cols[i] - cols[i - 1], 2)));
            rowEdge = BasicArgs.Tuple(rows); columnEdge = BasicArgs.Tuple(cols);
            amplitude = BasicArgs.Tuple(amps); distance = BasicArgs.Tuple(dist);
        }

        public static void UnionAdjacentRegions(HObject regions, out HObject regionsUnion, HTuple maxRowDistance,
            HTuple maxColumnDistance, HTuple maxGap)
        {
            const string op = "UnionAdjacentRegions";
            BasicArgs.Check(regions, op);
            double mr = BasicArgs.Dbl(maxRowDistance, op), mc = BasicArgs.Dbl(maxColumnDistance, op);
            int gap = BasicArgs.Int(maxGap, op);
            if (gap < 0) throw new CalculatorException(op + ": MaxGap must not be negative");
            List<Region> parts = new List<Region>();
            foreach (Region r in regions.Regions()) parts.AddRange(r.Components(true));
            int n = parts.Count;
            int[] group = Enumerable.Range(0, n).ToArray();
            double[] cr = new double[n], cc = new double[n];
            for (int i = 0; i < n; i++) parts[i].Center(out cr[i], out cc[i]);
            Region[] merged = parts.ToArray();
            Region alongRow = Region.Rect(0, -gap, 0, gap), alongCol = Region.Rect(-gap, 0, gap, 0);
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    if (Math.Abs(cr[i] - cr[j]) > mr || Math.Abs(cc[i] - cc[j]) > mc) continue;
                    // the row and column gaps of at most 'gap' pixels between the two parts; adjacent when
                    // filling them joins the parts
                    Region bridge = RegionKit.Dilate(parts[i], alongRow).Intersect(RegionKit.Dilate(parts[j], alongRow))
                        .Union(RegionKit.Dilate(parts[i], alongCol).Intersect(RegionKit.Dilate(parts[j], alongCol)));
                    if (bridge.IsEmpty || parts[i].Union(parts[j]).Union(bridge).Components(true).Count > 1) continue;
                    int gi = group[i], gj = group[j];
                    for (int k = 0; k < n; k++) if (group[k] == gj) group[k] = gi;
                    merged[gi] = merged[gi].Union(gj == gi ? Region.Empty : merged[gj]).Union(bridge);
                }
            regionsUnion = HObject.FromRegions(Enumerable.Range(0, n).Where(i => group[i] == i).Select(i => merged[i]).ToList());
        }
    }

    /// <summary>A measure rectangle (the measure object of GenMeasureRectangle2).</summary>
    internal class MeasureRect
    {
        public double Row, Col, Phi, L1, L2;
        public int Width, Height;
        public bool Nearest;
    }

    internal static class MeasureCalc
    {
        /// <summary>Grey value at a subpixel position (clamped to the image).</summary>
        public static double Sample(Img img, double r, double c, bool nearest)
        {
            if (nearest) return img.Get(0, BasicArgs.Round(r), BasicArgs.Round(c));
            int r0 = (int)Math.Floor(r), c0 = (int)Math.Floor(c);
            double fr = r - r0, fc = c - c0;
            return (1 - fr) * ((1 - fc) * img.Get(0, r0, c0) + fc * img.Get(0, r0, c0 + 1))
                + fr * ((1 - fc) * img.Get(0, r0 + 1, c0) + fc * img.Get(0, r0 + 1, c0 + 1));
        }

        /// <summary>Sampled Gaussian (order 0), first (order 1) or second (order 2) derivative kernel,
        /// index k + radius, scaled to give 1 on a constant, a unit ramp or a unit parabola.</summary>
        public static double[] Kernel(double sigma, int order, out int radius)
        {
            radius = Math.Max(1, (int)Math.Ceiling(3.5 * sigma));
            double[] w = new double[2 * radius + 1];
            for (int k = -radius; k <= radius; k++)
            {
                double g = Math.Exp(-k * k / (2 * sigma * sigma));
                w[k + radius] = order == 0 ? g : order == 1 ? k * g : (k * k - sigma * sigma) * g;
            }
            if (order == 2) { double mean = w.Average(); for (int i = 0; i < w.Length; i++) w[i] -= mean; }
            double norm = 0;
            for (int k = -radius; k <= radius; k++)
                norm += w[k + radius] * (order == 0 ? 1 : order == 1 ? k : k * k / 2.0);
            for (int i = 0; i < w.Length; i++) w[i] /= norm;
            return w;
        }

        public static double[] Smooth(double[] p, double sigma)
        {
            int rad;
            double[] w = Kernel(sigma, 0, out rad), res = new double[p.Length];
            for (int i = 0; i < p.Length; i++)
                for (int k = -rad; k <= rad; k++)
                    res[i] += w[k + rad] * p[Math.Max(0, Math.Min(p.Length - 1, i + k))];
            return res;
        }

        static bool[] DomainMask(Img img)
        {
            bool[] m = new bool[img.Width * img.Height];
            foreach (Run r in img.Inside.Runs)
                for (int c = r.C1; c <= r.C2; c++) m[r.Row * img.Width + c] = true;
            return m;
        }

        /// <summary>Marching squares: the lines where the first channel crosses thr.</summary>
        public static List<Xld> IsoLines(Img img, double thr)
        {
            int w = img.Width, h = img.Height;
            bool[] dom = DomainMask(img);
            double[] v = img.Channels[0];
            Dictionary<long, double[]> pos = new Dictionary<long, double[]>();
            Dictionary<long, List<long>> nb = new Dictionary<long, List<long>>();
            // crossing on the edge from pixel (r,c) to the right (horizontal) or down (vertical)
            Func<int, int, bool, long> point = (r, c, horiz) =>
            {
                long key = ((long)r * w + c) * 2 + (horiz ? 0 : 1);
                if (!pos.ContainsKey(key))
                {
                    int r2 = horiz ? r : r + 1, c2 = horiz ? c + 1 : c;
                    double a = v[r * w + c], b = v[r2 * w + c2], f = (thr - a) / (b - a);
                    pos[key] = new[] { r + f * (r2 - r), c + f * (c2 - c) };
                    nb[key] = new List<long>();
                }
                return key;
            };
            for (int r = 0; r + 1 < h; r++)
                for (int c = 0; c + 1 < w; c++)
                {
                    int i = r * w + c;
                    if (!dom[i] || !dom[i + 1] || !dom[i + w] || !dom[i + w + 1]) continue;
                    bool[] inn = { v[i] >= thr, v[i + 1] >= thr, v[i + w + 1] >= thr, v[i + w] >= thr };
                    // cell edges in cyclic order: top, right, bottom, left (corners TL, TR, BR, BL)
                    List<long> cut = new List<long>();
                    if (inn[0] != inn[1]) cut.Add(point(r, c, true));
                    if (inn[1] != inn[2]) cut.Add(point(r, c + 1, false));
                    if (inn[3] != inn[2]) cut.Add(point(r + 1, c, true));
                    if (inn[0] != inn[3]) cut.Add(point(r, c, false));
                    if (cut.Count == 4 && ((v[i] + v[i + 1] + v[i + w] + v[i + w + 1]) / 4 >= thr) != inn[0])
                        cut = new List<long> { cut[1], cut[2], cut[3], cut[0] };
                    for (int k = 0; k + 1 < cut.Count; k += 2) { nb[cut[k]].Add(cut[k + 1]); nb[cut[k + 1]].Add(cut[k]); }
                }
            List<Xld> res = new List<Xld>();
            HashSet<long> seen = new HashSet<long>();
            foreach (long start in nb.Keys.Where(k => nb[k].Count == 1).Concat(nb.Keys.Where(k => nb[k].Count == 2)).ToList())
            {
                if (seen.Contains(start)) continue;
                List<long> chain = new List<long> { start };
                seen.Add(start);
                long cur = start;
                while (true)
                {
                    List<long> open = nb[cur].Where(k => !seen.Contains(k)).ToList();
                    if (open.Count == 0) break;
                    cur = open[0]; chain.Add(cur); seen.Add(cur);
                }
                if (nb[start].Count == 2 && chain.Count > 2) chain.Add(start);
                res.Add(new Xld(chain.Select(k => pos[k][0]).ToArray(), chain.Select(k => pos[k][1]).ToArray()));
            }
            return res;
        }

        /// <summary>Line extraction after Steger, at pixel level (see the file comment).</summary>
        public static List<Xld> Lines(Img img, double sigma, double low, double high, bool dark)
        {
            int w = img.Width, h = img.Height;
            List<Xld> res = new List<Xld>();
            Region inside = img.Inside;
            if (inside.IsEmpty) return res;
            int br1, bc1, br2, bc2, rad;
            inside.Box(out br1, out bc1, out br2, out bc2);
            double[][] k = { Kernel(sigma, 0, out rad), Kernel(sigma, 1, out rad), Kernel(sigma, 2, out rad) };
            int bw = bc2 - bc1 + 1, bh = br2 - br1 + 1, er1 = Math.Max(0, br1 - rad), er2 = Math.Min(h - 1, br2 + rad);
            // horizontal passes (order 0, 1, 2) over the rows the vertical passes read
            double[][,] hp = new double[3][,];
            for (int o = 0; o < 3; o++)
            {
                hp[o] = new double[er2 - er1 + 1, bw];
                for (int y = er1; y <= er2; y++)
                    for (int x = 0; x < bw; x++)
                    {
                        double s = 0;
                        for (int j = -rad; j <= rad; j++) s += k[o][j + rad] * img.Get(0, y, bc1 + x + j);
                        hp[o][y - er1, x] = s;
                    }
            }
            Func<int, int, int, int, double> vert = (o, src, y, x) =>
            {
                double s = 0;
                for (int j = -rad; j <= rad; j++) s += k[o][j + rad] * hp[src][Math.Max(er1, Math.Min(er2, y + j)) - er1, x];
                return s;
            };
            double[] str = new double[bw * bh], pr = new double[bw * bh], pc = new double[bw * bh];
            double[] nR = new double[bw * bh], nC = new double[bw * bh];
            bool[] cand = new bool[bw * bh];
            double[] off = new double[bw * bh];
            bool[] dom = DomainMask(img);
            for (int y = br1; y <= br2; y++)
                for (int x = 0; x < bw; x++)
                {
                    if (!dom[y * w + bc1 + x]) continue;
                    double rr = vert(2, 0, y, x), rc = vert(1, 1, y, x), cc = vert(0, 2, y, x);
                    double gr = vert(1, 0, y, x), gc = vert(0, 1, y, x);
                    double m = (rr + cc) / 2, q = Math.Sqrt((rr - cc) * (rr - cc) / 4 + rc * rc);
                    double lam = Math.Abs(m + q) >= Math.Abs(m - q) ? m + q : m - q;
                    if (dark ? lam < low || lam <= 0 : -lam < low || lam >= 0) continue;
                    double nr = rc, nc = lam - rr;
                    if (Math.Abs(lam - cc) + Math.Abs(rc) > Math.Abs(nr) + Math.Abs(nc)) { nr = lam - cc; nc = rc; }
                    double len = Math.Sqrt(nr * nr + nc * nc);
                    if (len == 0) { nr = 1; nc = 0; } else { nr /= len; nc /= len; }
                    double t = -(nr * gr + nc * gc) / lam, or = t * nr, oc = t * nc;
                    // a little beyond half a pixel: on a line of even width the estimate of both middle pixels
                    // overshoots 0.5; of two neighbours across the line the nearer one is kept below
                    if (Math.Abs(or) > 0.6 || Math.Abs(oc) > 0.6) continue;
                    int i = (y - br1) * bw + x;
                    cand[i] = true; str[i] = Math.Abs(lam); pr[i] = y + or; pc[i] = bc1 + x + oc; nR[i] = nr; nC[i] = nc;
                    off[i] = Math.Max(Math.Abs(or), Math.Abs(oc));
                }
            bool[] first = (bool[])cand.Clone();
            for (int i = 0; i < bw * bh; i++)
            {
                if (!first[i]) continue;
                int dy = (int)Math.Round(nR[i]), dx = (int)Math.Round(nC[i]);
                for (int sg = -1; sg <= 1; sg += 2)
                {
                    int y = i / bw + sg * dy, x = i % bw + sg * dx, j = y * bw + x;
                    if (y >= 0 && x >= 0 && y < bh && x < bw && first[j] && (off[j] < off[i] || (off[j] == off[i] && j < i)))
                        cand[i] = false;
                }
            }
            // hysteresis: keep the 8-connected groups of candidates that hold a point above High
            Region cands = Region.FromMask(cand, bw, bh);
            bool[] keep = new bool[bw * bh];
            foreach (Region comp in cands.Components(true))
                if (comp.Pixels().Any(p => str[p.Key * bw + p.Value] >= high))
                    foreach (KeyValuePair<int, int> p in comp.Pixels()) keep[p.Key * bw + p.Value] = true;
            // link: from each start walk both ways to 8-neighbours whose point lies along the line (within 30°) and
            // whose normal is similar (4-neighbours first); start at end points (one such neighbour), then at what is left
            int[] ndr = { 0, 1, 0, -1, 1, 1, -1, -1 }, ndc = { 1, 0, -1, 0, 1, -1, 1, -1 };
            Func<int, int, int> step = (cur, d) =>
            {
                int y = cur / bw + ndr[d], x = cur % bw + ndc[d], q = y * bw + x;
                if (y < 0 || x < 0 || y >= bh || x >= bw || !keep[q]) return -1;
                double vr = pr[q] - pr[cur], vc = pc[q] - pc[cur];
                double across = Math.Abs(vr * nR[cur] + vc * nC[cur]) / Math.Max(1e-9, Math.Sqrt(vr * vr + vc * vc));
                return across <= 0.5 && Math.Abs(nR[cur] * nR[q] + nC[cur] * nC[q]) >= 0.85 ? q : -1;
            };
            Func<int, List<int>> walk = from =>
            {
                List<int> path = new List<int>();
                for (int cur = from, next; ; cur = next)
                {
                    next = -1;
                    for (int d = 0; d < 8 && next < 0; d++) next = step(cur, d);
                    if (next < 0) return path;
                    keep[next] = false; path.Add(next);
                }
            };
            List<int> order = Enumerable.Range(0, bw * bh).Where(i => keep[i]).ToList();
            List<int> ends = order.Where(i => Enumerable.Range(0, 8).Count(d => step(i, d) >= 0) <= 1).ToList();
            foreach (int start in ends.Concat(order))
            {
                if (!keep[start]) continue;
                keep[start] = false;
                List<int> chain = walk(start);
                chain.Reverse(); chain.Add(start); chain.AddRange(walk(start));
                if (chain.Count > 1) res.Add(new Xld(chain.Select(i => pr[i]).ToArray(), chain.Select(i => pc[i]).ToArray()));
            }
            return res;
        }
    }
}
