// Stand-in for the outside image library's calibration, tuple-file and contour-geometry operators, written for
// this project. What it simplifies:
// - WriteTuple/ReadTuple use a plain text format of this stand-in: a header line, then one value per line
//   ("i <integer>", "d <real>", "s <string with \\ \n \r escaped>"); handles cannot be written.
// - Skeleton thins with the Zhang-Suen scheme, then removes staircase pixels (8-connected, one pixel wide); unlike
//   the exact medial axis it has no branches into corners and stops about half the local width before blunt ends.
//   GenContoursSkeletonXld and SplitSkeletonLines work at pixel precision; SplitSkeletonLines follows the longest
//   path of a branching skeleton.
// - SegmentContoursXld: Ramer split of the smoothed contour with MaxLineDist1; in 'lines_circles' runs of pieces
//   that one circle fits within MaxLineDist2 become arcs, the other pieces are split again with MaxLineDist2.
// - FitLineContourXld knows 'regression' and 'tukey'; SelectContoursXld knows 'contour_length'.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        /// <summary>Least-squares affine map (Qx, Qy) = HomMat2D * (Px, Py, 1) from at least three points.</summary>
        public static void VectorToHomMat2d(HTuple px, HTuple py, HTuple qx, HTuple qy, out HTuple homMat2D)
        {
            const string op = "VectorToHomMat2d";
            double[] x = BasicArgs.Doubles(px), y = BasicArgs.Doubles(py), u = BasicArgs.Doubles(qx), v = BasicArgs.Doubles(qy);
            int n = x.Length;
            if (y.Length != n || u.Length != n || v.Length != n)
                throw new CalculatorException(op + ": the point tuples differ in length");
            if (n < 3) throw new CalculatorException(op + ": at least three point correspondences are needed");
            double mx = x.Average(), my = y.Average(), mu = u.Average(), mv = v.Average();
            double sxx = 0, sxy = 0, syy = 0, sxu = 0, syu = 0, sxv = 0, syv = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = x[i] - mx, dy = y[i] - my, du = u[i] - mu, dv = v[i] - mv;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
                sxu += dx * du; syu += dy * du; sxv += dx * dv; syv += dy * dv;
            }
            double det = sxx * syy - sxy * sxy;
            if (det <= 1e-10 * sxx * syy || det <= 0)
                throw new CalculatorException(op + ": the points lie on a line, the transformation is undetermined");
            double a = (sxu * syy - syu * sxy) / det, b = (syu * sxx - sxu * sxy) / det;
            double d = (sxv * syy - syv * sxy) / det, e = (syv * sxx - sxv * sxy) / det;
            homMat2D = new HTuple(new[] { a, b, mu - a * mx - b * my, d, e, mv - d * mx - e * my });
        }

        public static void WriteTuple(HTuple tuple, HTuple fileName)
        {
            const string op = "WriteTuple";
            if (ReferenceEquals(tuple, null)) throw new CalculatorException(op + ": tuple not initialized");
            StringBuilder sb = new StringBuilder("HTUPLE " + tuple.Length + "\n");
            for (int i = 0; i < tuple.Length; i++)
            {
                if (tuple.IsInt(i)) sb.Append("i ").Append(tuple.LongAt(i).ToString(CultureInfo.InvariantCulture));
                else if (tuple.IsReal(i)) sb.Append("d ").Append(tuple.DoubleAt(i).ToString("R", CultureInfo.InvariantCulture));
                else if (tuple.IsString(i))
                    sb.Append("s ").Append(tuple.TextAt(i).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"));
                else throw new CalculatorException(op + ": a handle cannot be written to a file");
                sb.Append('\n');
            }
            string path = CalibGeometry.FilePath(fileName, op);
            try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false)); }
            catch (Exception ex) { throw new CalculatorException(op + ": could not write '" + path + "': " + ex.Message); }
        }

        public static void ReadTuple(HTuple fileName, out HTuple tuple)
        {
            const string op = "ReadTuple";
            string path = CalibGeometry.FilePath(fileName, op);
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch (Exception ex) { throw new CalculatorException(op + ": could not read '" + path + "': " + ex.Message); }
            int count;
            if (lines.Length == 0 || !lines[0].StartsWith("HTUPLE ") || !int.TryParse(lines[0].Substring(7), out count)
                || lines.Length < count + 1)
                throw new CalculatorException(op + ": '" + path + "' is not a tuple file");
            List<object> values = new List<object>();
            for (int i = 1; i <= count; i++)
            {
                string l = lines[i], s = l.Length > 2 ? l.Substring(2) : "";
                long iv; double dv;
                if (l.StartsWith("i ") && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv)) values.Add(iv);
                else if (l.StartsWith("d ") && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out dv)) values.Add(dv);
                else if (l.StartsWith("s ")) values.Add(CalibGeometry.Unescape(s));
                else throw new CalculatorException(op + ": wrong value in line " + (i + 1) + " of '" + path + "'");
            }
            tuple = HTuple.FromList(values);
        }

        /// <summary>Per region its skeleton: one pixel wide, 8-connected lines along the middle of the region.</summary>
        public static void Skeleton(HObject region, out HObject skeleton)
        {
            BasicArgs.Check(region, "Skeleton");
            skeleton = HObject.FromRegions(region.Regions().Select(CalibGeometry.Thin).ToList());
        }

        /// <summary>The skeleton pieces between end points and junctions as contours; closed loops as closed
        /// contours. Mode 'filter' drops contours with fewer than Length points.</summary>
        public static void GenContoursSkeletonXld(HObject skeleton, out HObject contours, HTuple length, HTuple mode)
        {
            const string op = "GenContoursSkeletonXld";
            BasicArgs.Check(skeleton, op);
            int min = BasicArgs.Int(length, op);
            string m = BasicArgs.Str(mode, op);
            // Any mode but 'filter' throws here as not yet supported, while the library accepts
            // further modes for this operator.
            if (m != "filter") throw CalculatorException.NotYet(op + " mode '" + m + "'");
            List<object> res = new List<object>();
            foreach (Region r in skeleton.Regions())
            {
                if (r.IsEmpty) continue;
                CalibGeometry.Skel s = new CalibGeometry.Skel(r);
                foreach (List<int> path in s.Branches())
                    if (path.Count >= min) res.Add(s.ToXld(path));
            }
            contours = new HObject(res);
        }

        /// <summary>Each skeleton line, followed from one end to the other, split by the Ramer algorithm where a
        /// point lies farther than MaxDistance from the chord; one begin/end pair per piece.</summary>
        public static void SplitSkeletonLines(HObject skeletonRegion, HTuple maxDistance, out HTuple beginRow,
            out HTuple beginCol, out HTuple endRow, out HTuple endCol)
        {
            const string op = "SplitSkeletonLines";
            BasicArgs.Check(skeletonRegion, op);
            double tol = BasicArgs.Dbl(maxDistance, op);
            List<long> br = new List<long>(), bc = new List<long>(), er = new List<long>(), ec = new List<long>();
            foreach (Region r in skeletonRegion.Regions())
                foreach (Region comp in r.Components(true))
                {
                    CalibGeometry.Skel s = new CalibGeometry.Skel(comp);
                    Xld line = s.ToXld(s.LongestPath());
                    List<int> v = CalibGeometry.Vertices(line.Rows, line.Cols, 0, line.Count - 1, tol);
                    for (int k = 0; k + 1 < v.Count; k++)
                    {
                        br.Add((long)line.Rows[v[k]]); bc.Add((long)line.Cols[v[k]]);
                        er.Add((long)line.Rows[v[k + 1]]); ec.Add((long)line.Cols[v[k + 1]]);
                    }
                }
            beginRow = BasicArgs.Tuple(br); beginCol = BasicArgs.Tuple(bc);
            endRow = BasicArgs.Tuple(er); endCol = BasicArgs.Tuple(ec);
        }

        /// <summary>Splits each contour into line pieces (and, for 'lines_circles', circular arcs); the pieces keep
        /// the contour's own points and share their end points.</summary>
        public static void SegmentContoursXld(HObject contours, out HObject contoursSplit, HTuple mode,
            HTuple smoothCont, HTuple maxLineDist1, HTuple maxLineDist2)
        {
            const string op = "SegmentContoursXld";
            BasicArgs.Check(contours, op);
            string m = BasicArgs.Str(mode, op);
            // Mode 'lines_ellipses' throws here as not yet supported, while the library also
            // accepts it and fits elliptic arcs.
            if (m != "lines" && m != "lines_circles") throw CalculatorException.NotYet(op + " mode '" + m + "'");
            int smooth = BasicArgs.Int(smoothCont, op);
            double d1 = BasicArgs.Dbl(maxLineDist1, op), d2 = BasicArgs.Dbl(maxLineDist2, op);
            List<object> res = new List<object>();
            foreach (Xld x in contours.Xlds())
            {
                if (x.Count < 3) { res.Add(x); continue; }
                double[] r = x.Rows, c = x.Cols;
                if (x.Closed) CalibGeometry.StartAtCorner(ref r, ref c);
                double[] sr = CalibGeometry.Smooth(r, smooth), sc = CalibGeometry.Smooth(c, smooth);
                List<int> v = CalibGeometry.Vertices(sr, sc, 0, r.Length - 1, d1);
                if (m == "lines_circles")
                {
                    List<int> w = new List<int> { 0 };
                    for (int i = 0; i + 1 < v.Count;)
                    {
                        int j = i + 1;
                        while (j + 1 < v.Count && CalibGeometry.CircleFits(r, c, v[i], v[j + 1], d2)) j++;
                        if (j > i + 1) w.Add(v[j]);
                        else w.AddRange(CalibGeometry.Vertices(sr, sc, v[i], v[j], d2).Skip(1));
                        i = j;
                    }
                    v = w;
                }
                for (int k = 0; k + 1 < v.Count; k++)
                {
                    int a = v[k], n = v[k + 1] - a + 1;
                    // The pieces are plain contours with no attribute telling lines from arcs,
                    // whereas the library gives each piece the global attribute 'cont_approx' that
                    // marks it as a line, a circular arc or an elliptic arc.
                    res.Add(new Xld(r.Skip(a).Take(n).ToArray(), c.Skip(a).Take(n).ToArray()));
                }
            }
            contoursSplit = new HObject(res);
        }

        public static void SelectContoursXld(HObject contours, out HObject selectedContours, HTuple feature,
            HTuple min1, HTuple max1, HTuple min2, HTuple max2)
        {
            const string op = "SelectContoursXld";
            BasicArgs.Check(contours, op);
            string f = BasicArgs.Str(feature, op);
            if (f != "contour_length") throw CalculatorException.NotYet(op + " feature '" + f + "'");
            double lo = BasicArgs.Dbl(min1, op), hi = BasicArgs.Dbl(max1, op);
            selectedContours = new HObject(contours.Xlds().Where(x =>
            {
                double len = CalibGeometry.Length(x);
                return len >= lo && len <= hi;
            }).Cast<object>());
        }

        /// <summary>Per contour the best line (weighted total least squares; 'tukey' reweights Iterations times with
        /// the clipping ClippingFactor * robust sigma), fitted without ClippingEndPoints points at each end. Begin and
        /// end are the first and last contour points projected onto the line; Nr*Row + Nc*Col = Dist.</summary>
        public static void FitLineContourXld(HObject contours, HTuple algorithm, HTuple maxNumPoints,
            HTuple clippingEndPoints, HTuple iterations, HTuple clippingFactor, out HTuple rowBegin,
            out HTuple colBegin, out HTuple rowEnd, out HTuple colEnd, out HTuple nr, out HTuple nc, out HTuple dist)
        {
            const string op = "FitLineContourXld";
            BasicArgs.Check(contours, op);
            string alg = BasicArgs.Str(algorithm, op);
            if (alg != "tukey" && alg != "regression") throw CalculatorException.NotYet(op + " algorithm '" + alg + "'");
            int maxNum = BasicArgs.Int(maxNumPoints, op), clip = BasicArgs.Int(clippingEndPoints, op);
            int iters = alg == "regression" ? 0 : BasicArgs.Int(iterations, op);
            double factor = BasicArgs.Dbl(clippingFactor, op);
            List<double>[] o = Enumerable.Range(0, 7).Select(k => new List<double>()).ToArray();
            foreach (Xld x in contours.Xlds())
            {
                if (x.Count < 2) throw new CalculatorException(op + ": a contour needs at least two points");
                int a = Math.Min(Math.Max(clip, 0), (x.Count - 2) / 2), m = x.Count - 2 * a;
                int take = maxNum >= 2 ? Math.Min(maxNum, m) : m;
                int[] idx = Enumerable.Range(0, take).Select(k => a + (take == 1 ? 0 : (int)Math.Round((double)k * (m - 1) / (take - 1)))).ToArray();
                double[] w = idx.Select(i => 1.0).ToArray();
                double lr = 0, lc = 0, lnr = 0, lnc = 0, ld = 0;
                for (int it = 0; it <= iters; it++)
                {
                    double sw = w.Sum();
                    if (sw <= 0) break;
                    lr = idx.Select((i, k) => w[k] * x.Rows[i]).Sum() / sw;
                    lc = idx.Select((i, k) => w[k] * x.Cols[i]).Sum() / sw;
                    double srr = 0, scc = 0, src = 0;
                    for (int k = 0; k < idx.Length; k++)
                    {
                        double dr = x.Rows[idx[k]] - lr, dc = x.Cols[idx[k]] - lc;
                        srr += w[k] * dr * dr; scc += w[k] * dc * dc; src += w[k] * dr * dc;
                    }
                    double t = 0.5 * Math.Atan2(2 * src, srr - scc); // direction of largest spread (row, col)
                    lnr = -Math.Sin(t); lnc = Math.Cos(t);
                    ld = lnr * lr + lnc * lc;
                    if (it == iters) break;
                    double[] res = idx.Select(i => Math.Abs(lnr * x.Rows[i] + lnc * x.Cols[i] - ld)).ToArray();
                    double[] sorted = res.OrderBy(q => q).ToArray();
                    double sigma = sorted[sorted.Length / 2] / 0.6745;
                    if (sigma < 1e-9) break;
                    double cl = factor * sigma;
                    for (int k = 0; k < w.Length; k++) w[k] = res[k] < cl ? Math.Pow(1 - res[k] * res[k] / (cl * cl), 2) : 0;
                }
                if (ld < 0) { lnr = -lnr; lnc = -lnc; ld = -ld; }
                foreach (int i in new[] { 0, x.Count - 1 })
                {
                    double off = lnr * x.Rows[i] + lnc * x.Cols[i] - ld;
                    o[i == 0 ? 0 : 2].Add(x.Rows[i] - off * lnr);
                    o[i == 0 ? 1 : 3].Add(x.Cols[i] - off * lnc);
                }
                o[4].Add(lnr); o[5].Add(lnc); o[6].Add(ld);
            }
            rowBegin = BasicArgs.Tuple(o[0]); colBegin = BasicArgs.Tuple(o[1]);
            rowEnd = BasicArgs.Tuple(o[2]); colEnd = BasicArgs.Tuple(o[3]);
            nr = BasicArgs.Tuple(o[4]); nc = BasicArgs.Tuple(o[5]); dist = BasicArgs.Tuple(o[6]);
        }

        /// <summary>The angle from line A to line B, counterclockwise on screen, in (-pi, pi].</summary>
        public static void AngleLl(HTuple rowA1, HTuple columnA1, HTuple rowA2, HTuple columnA2, HTuple rowB1,
            HTuple columnB1, HTuple rowB2, HTuple columnB2, out HTuple angle)
        {
            double[][] a = BasicArgs.Broadcast("AngleLl", rowA1, columnA1, rowA2, columnA2, rowB1, columnB1, rowB2, columnB2);
            double[] res = new double[a[0].Length];
            for (int i = 0; i < res.Length; i++)
            {
                double d = Math.Atan2(a[4][i] - a[6][i], a[7][i] - a[5][i]) - Math.Atan2(a[0][i] - a[2][i], a[3][i] - a[1][i]);
                while (d > Math.PI) d -= 2 * Math.PI;
                while (d <= -Math.PI) d += 2 * Math.PI;
                res[i] = d;
            }
            angle = BasicArgs.Tuple(res);
        }

        /// <summary>Distance of each point from the line through (Row1, Column1) and (Row2, Column2).</summary>
        public static void DistancePl(HTuple row, HTuple column, HTuple row1, HTuple column1, HTuple row2,
            HTuple column2, out HTuple distance)
        {
            double[][] a = BasicArgs.Broadcast("DistancePl", row, column, row1, column1, row2, column2);
            double[] res = new double[a[0].Length];
            for (int i = 0; i < res.Length; i++)
            {
                double dr = a[4][i] - a[2][i], dc = a[5][i] - a[3][i], len = Math.Sqrt(dr * dr + dc * dc);
                double pr = a[0][i] - a[2][i], pc = a[1][i] - a[3][i];
                res[i] = len == 0 ? Math.Sqrt(pr * pr + pc * pc) : Math.Abs(pr * dc - pc * dr) / len;
            }
            distance = BasicArgs.Tuple(res);
        }
    }

    /// <summary>Helpers of the calibration and contour operators.</summary>
    internal static class CalibGeometry
    {
        // N, NE, E, SE, S, SW, W, NW
        static readonly int[] DR = { -1, -1, 0, 1, 1, 1, 0, -1 };
        static readonly int[] DC = { 0, 1, 1, 1, 0, -1, -1, -1 };

        public static string FilePath(HTuple name, string op)
        {
            string s = BasicArgs.Str(name, op);
            return Path.DirectorySeparatorChar == '/' ? s.Replace('\\', '/') : s;
        }

        public static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return sb.ToString();
        }

        /// <summary>Zhang-Suen thinning, then removal of pixels whose neighbours stay one 8-connected group and
        /// include two 4-neighbours at a right angle (staircase corners).</summary>
        public static Region Thin(Region region)
        {
            if (region.IsEmpty) return region;
            int r0, c0, w, h;
            bool[] m = region.ToMask(1, out r0, out c0, out w, out h);
            bool[] nb = new bool[8];
            List<int> del = new List<int>();
            for (bool changed = true; changed;)
            {
                changed = false;
                for (int step = 0; step < 2; step++)
                {
                    del.Clear();
                    for (int i = w; i < m.Length - w; i++)
                    {
                        if (!m[i]) continue;
                        int b = Ring(m, i, w, nb), a = 0;
                        for (int k = 0; k < 8; k++) if (!nb[k] && nb[(k + 1) % 8]) a++;
                        if (b < 2 || b > 6 || a != 1) continue;
                        if (step == 0 ? (nb[0] && nb[2] && nb[4]) || (nb[2] && nb[4] && nb[6])
                                      : (nb[0] && nb[2] && nb[6]) || (nb[0] && nb[4] && nb[6])) continue;
                        del.Add(i);
                    }
                    foreach (int i in del) m[i] = false;
                    changed |= del.Count > 0;
                }
            }
            for (int i = w; i < m.Length - w; i++)
            {
                if (!m[i] || Ring(m, i, w, nb) < 2) continue;
                if (!((nb[0] && nb[2]) || (nb[2] && nb[4]) || (nb[4] && nb[6]) || (nb[6] && nb[0]))) continue;
                int[] label = new int[8];
                int groups = 0;
                for (int k = 0; k < 8; k++)
                {
                    if (!nb[k] || label[k] != 0) continue;
                    groups++;
                    Stack<int> st = new Stack<int>();
                    st.Push(k); label[k] = groups;
                    while (st.Count > 0)
                    {
                        int p = st.Pop();
                        for (int j = 0; j < 8; j++)
                            if (nb[j] && label[j] == 0 && Math.Abs(DR[p] - DR[j]) <= 1 && Math.Abs(DC[p] - DC[j]) <= 1)
                            { label[j] = groups; st.Push(j); }
                    }
                }
                if (groups == 1) m[i] = false;
            }
            return Region.FromMask(m, w, h, r0, c0);
        }

        static int Ring(bool[] m, int i, int w, bool[] nb)
        {
            int b = 0;
            for (int k = 0; k < 8; k++) if (nb[k] = m[i + DR[k] * w + DC[k]]) b++;
            return b;
        }

        /// <summary>A one pixel wide region as a pixel graph (8-neighbourhood).</summary>
        public class Skel
        {
            readonly bool[] m;
            readonly int r0, c0, w, h;
            readonly int[] deg;

            public Skel(Region r)
            {
                m = r.ToMask(1, out r0, out c0, out w, out h);
                deg = new int[m.Length];
                for (int i = 0; i < m.Length; i++) if (m[i]) deg[i] = Nb(i).Count;
            }

            List<int> Nb(int i)
            {
                List<int> l = new List<int>(8);
                for (int k = 0; k < 8; k++) { int j = i + DR[k] * w + DC[k]; if (m[j]) l.Add(j); }
                return l;
            }

            public Xld ToXld(List<int> path)
            {
                return new Xld(path.Select(i => (double)(i / w + r0)).ToArray(), path.Select(i => (double)(i % w + c0)).ToArray());
            }

            /// <summary>The pieces between nodes (pixels without exactly two neighbours), then the closed loops.</summary>
            public List<List<int>> Branches()
            {
                List<List<int>> res = new List<List<int>>();
                HashSet<int> seen = new HashSet<int>();
                HashSet<long> steps = new HashSet<long>();
                for (int n = 0; n < m.Length; n++)
                {
                    if (!m[n] || deg[n] == 2) continue;
                    if (deg[n] == 0) { res.Add(new List<int> { n }); continue; }
                    foreach (int first in Nb(n))
                    {
                        if (seen.Contains(first)) continue;
                        if (deg[first] != 2 && !steps.Add((long)Math.Min(n, first) * m.Length + Math.Max(n, first))) continue;
                        res.Add(Walk(n, first, seen));
                    }
                }
                for (int i = 0; i < m.Length; i++)
                    if (m[i] && deg[i] == 2 && !seen.Contains(i)) res.Add(Walk(i, Nb(i)[0], seen));
                return res;
            }

            /// <summary>From 'from' over 'next' along two-neighbour pixels until a node, or back to 'from'.</summary>
            List<int> Walk(int from, int next, HashSet<int> seen)
            {
                List<int> path = new List<int> { from };
                if (deg[from] == 2) seen.Add(from);
                int prev = from, cur = next;
                while (path.Count <= m.Length)
                {
                    path.Add(cur);
                    if (cur == from || deg[cur] != 2) break;
                    seen.Add(cur);
                    List<int> nb = Nb(cur);
                    int nx = nb[0] == prev ? nb[1] : nb[0];
                    prev = cur; cur = nx;
                }
                return path;
            }

            /// <summary>A closed loop from its first pixel; otherwise the longest path (in steps), from the end
            /// that comes first in row order.</summary>
            public List<int> LongestPath()
            {
                int start = Array.IndexOf(m, true);
                if (Enumerable.Range(0, m.Length).All(i => !m[i] || deg[i] == 2)) return Walk(start, Nb(start)[0], new HashSet<int>());
                int[] parent;
                int a = Farthest(start, out parent), b = Farthest(a, out parent);
                List<int> path = new List<int>();
                for (int p = b; p != -1; p = parent[p]) path.Add(p);
                if (path[0] > path[path.Count - 1]) path.Reverse();
                return path;
            }

            int Farthest(int s, out int[] parent)
            {
                parent = Enumerable.Repeat(-2, m.Length).ToArray();
                Queue<int> q = new Queue<int>();
                q.Enqueue(s); parent[s] = -1;
                int last = s;
                while (q.Count > 0)
                {
                    last = q.Dequeue();
                    foreach (int j in Nb(last)) if (parent[j] == -2) { parent[j] = last; q.Enqueue(j); }
                }
                return last;
            }
        }

        /// <summary>Indices a..b split recursively where a point lies farther than tol from the chord (Ramer).</summary>
        public static List<int> Vertices(double[] r, double[] c, int a, int b, double tol)
        {
            List<int> keep = new List<int> { a };
            if (b > a) { Ramer(r, c, a, b, tol, keep); keep.Add(b); }
            return keep;
        }

        static void Ramer(double[] r, double[] c, int a, int b, double tol, List<int> keep)
        {
            int best = -1;
            double max = tol, dr = r[b] - r[a], dc = c[b] - c[a], len2 = dr * dr + dc * dc;
            for (int i = a + 1; i < b; i++)
            {
                double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((r[i] - r[a]) * dr + (c[i] - c[a]) * dc) / len2));
                double er = r[i] - r[a] - t * dr, ec = c[i] - c[a] - t * dc, d = Math.Sqrt(er * er + ec * ec);
                if (d > max) { max = d; best = i; }
            }
            if (best < 0) return;
            Ramer(r, c, a, best, tol, keep);
            keep.Add(best);
            Ramer(r, c, best, b, tol, keep);
        }

        /// <summary>Moving average over 'size' points (fewer at the ends); size below 3 leaves the values.</summary>
        public static double[] Smooth(double[] v, int size)
        {
            int half = size < 3 ? 0 : size / 2;
            return v.Select((x, i) =>
            {
                int lo = Math.Max(0, i - half), hi = Math.Min(v.Length - 1, i + half);
                return v.Skip(lo).Take(hi - lo + 1).Average();
            }).ToArray();
        }

        /// <summary>Turns a closed contour so that it starts (and ends) at the point farthest from its centre.</summary>
        public static void StartAtCorner(ref double[] r, ref double[] c)
        {
            int n = r.Length - 1;
            double mr = r.Take(n).Average(), mc = c.Take(n).Average();
            double[] rr = r, cc = c;
            int s = Enumerable.Range(0, n).OrderByDescending(i => (rr[i] - mr) * (rr[i] - mr) + (cc[i] - mc) * (cc[i] - mc)).First();
            r = Enumerable.Range(0, n + 1).Select(i => rr[(s + i) % n]).ToArray();
            c = Enumerable.Range(0, n + 1).Select(i => cc[(s + i) % n]).ToArray();
        }

        /// <summary>Whether the circle fitted (algebraically) to the points a..b keeps them all within tol.</summary>
        public static bool CircleFits(double[] r, double[] c, int a, int b, double tol)
        {
            int n = b - a + 1;
            double mr = r.Skip(a).Take(n).Average(), mc = c.Skip(a).Take(n).Average();
            double suu = 0, suv = 0, svv = 0, suz = 0, svz = 0;
            for (int i = a; i <= b; i++)
            {
                double u = r[i] - mr, v = c[i] - mc, z = u * u + v * v;
                suu += u * u; suv += u * v; svv += v * v; suz += u * z; svz += v * z;
            }
            double det = suu * svv - suv * suv;
            if (det <= 1e-12 * suu * svv || det <= 0) return false;
            double cu = (suz * svv - svz * suv) / (2 * det), cv = (svz * suu - suz * suv) / (2 * det);
            double rad = 0;
            for (int i = a; i <= b; i++) rad += Math.Sqrt((r[i] - mr - cu) * (r[i] - mr - cu) + (c[i] - mc - cv) * (c[i] - mc - cv));
            rad /= n;
            for (int i = a; i <= b; i++)
                if (Math.Abs(Math.Sqrt((r[i] - mr - cu) * (r[i] - mr - cu) + (c[i] - mc - cv) * (c[i] - mc - cv)) - rad) > tol)
                    return false;
            return true;
        }

        public static double Length(Xld x)
        {
            double len = 0;
            for (int i = 1; i < x.Count; i++)
                len += Math.Sqrt((x.Rows[i] - x.Rows[i - 1]) * (x.Rows[i] - x.Rows[i - 1]) + (x.Cols[i] - x.Cols[i - 1]) * (x.Cols[i] - x.Cols[i - 1]));
            return len;
        }
    }
}
