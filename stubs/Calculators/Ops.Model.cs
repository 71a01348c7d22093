// Stand-in for the outside image library's shape-model and variation-model operators, written for this project.
// Simplified shape matching: the model keeps the template (first channel, cut to its domain) and the edge points of
// a mean pyramid of it (Sobel amplitude >= Contrast, thinned); the reference point is the centre of the domain.
// Search rotates the points at search time (the search's own angle range applies; AngleStep, Optimization,
// Greediness and SubPixel are not used), scores every allowed position and angle on the top level with the mean
// cosine between model and image gradient directions, and refines the best local maxima level by level: whole
// pixels, angles to about atan(1 / model radius). Overlap is judged from the model's enclosing circle.
// Variation model: "standard" mode only. The .shm and variation-model files are in this stand-in's own format.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        public static void CreateShapeModel(HObject template, HTuple numLevels, HTuple angleStart, HTuple angleExtent,
            HTuple angleStep, HTuple optimization, HTuple metric, HTuple contrast, HTuple minContrast, out HTuple modelID)
        {
            const string op = "CreateShapeModel";
            BasicArgs.Check(template, op);
            // Only NumLevels, Metric, Contrast and MinContrast reach the model, and the angle
            // arguments are dropped, so the model keeps no angle range of its own. Contrast is
            // read as one number or 'auto', while the library also takes a tuple of hysteresis
            // thresholds with a minimum component size.
            modelID = HTuple.FromHandle(new ShapeModel(template.Image(0), (int)ModelIO.Auto(numLevels, 0, op),
                BasicArgs.Str(metric, op), ModelIO.Auto(contrast, -1, op), ModelIO.Auto(minContrast, -1, op)));
        }

        public static void FindShapeModel(HObject image, HTuple modelID, HTuple angleStart, HTuple angleExtent,
            HTuple minScore, HTuple numMatches, HTuple maxOverlap, HTuple subPixel, HTuple numLevels, HTuple greediness,
            out HTuple row, out HTuple column, out HTuple angle, out HTuple score)
        {
            const string op = "FindShapeModel";
            BasicArgs.Check(image, op);
            List<double[]> found = ModelIO.Shape(modelID, op).Find(image.Image(0), BasicArgs.Dbl(angleStart, op),
                BasicArgs.Dbl(angleExtent, op), BasicArgs.Dbl(minScore, op), BasicArgs.Int(numMatches, op),
                BasicArgs.Dbl(maxOverlap, op), BasicArgs.Int(numLevels, op));
            row = BasicArgs.Tuple(found.Select(m => m[0]));
            column = BasicArgs.Tuple(found.Select(m => m[1]));
            angle = BasicArgs.Tuple(found.Select(m => m[2]));
            score = BasicArgs.Tuple(found.Select(m => m[3]));
        }

        /// <summary>The edges of a pyramid level (1 = original size) as contours around the reference point (0, 0).</summary>
        public static void GetShapeModelContours(out HObject modelContours, HTuple modelID, HTuple level)
        {
            const string op = "GetShapeModelContours";
            ShapeModel m = ModelIO.Shape(modelID, op);
            int l = BasicArgs.Int(level, op) - 1;
            if (l < 0 || l >= m.Points.Count) throw new CalculatorException(op + ": the model has no level " + (l + 1));
            double f = 1 << l;
            Region edges = new Region(m.Points[l].Select(p => new Run(BasicArgs.Round(p.R + m.OR[l]),
                BasicArgs.Round(p.C + m.OC[l]), BasicArgs.Round(p.C + m.OC[l]))));
            // Each contour traces the outer border of a connected group of edge pixels on
            // whole-pixel positions. A one-pixel-wide edge therefore comes back as a closed
            // outline around it, while the library returns the edge contours themselves.
            modelContours = new HObject(edges.Components(true).Select(comp => BasicGeometry.OuterBorder(comp)).Select(x =>
                (object)new Xld(x.Rows.Select(r => (r - m.OR[l]) * f).ToArray(), x.Cols.Select(c => (c - m.OC[l]) * f).ToArray())));
        }

        public static void WriteShapeModel(HTuple modelID, HTuple fileName)
        {
            const string op = "WriteShapeModel";
            ShapeModel m = ModelIO.Shape(modelID, op);
            ModelIO.Write(fileName, op, "SHM1", w =>
            {
                w.Write(m.Metric); w.Write(m.Points.Count); w.Write(m.Contrast); w.Write(m.MinContrast);
                ModelIO.WriteImg(w, m.Template);
            });
        }

        public static void ReadShapeModel(HTuple fileName, out HTuple modelID)
        {
            const string op = "ReadShapeModel";
            ShapeModel m = null;
            ModelIO.Read(fileName, op, "SHM1", r =>
            {
                string metric = r.ReadString();
                int levels = r.ReadInt32();
                double contrast = r.ReadDouble(), minContrast = r.ReadDouble();
                m = new ShapeModel(ModelIO.ReadImg(r), levels, metric, contrast, minContrast);
            });
            modelID = HTuple.FromHandle(m);
        }

        public static void ClearShapeModel(HTuple modelID)
        {
            ModelIO.Shape(modelID, "ClearShapeModel").Points = null;
        }

        public static void AffineTransContourXld(HObject contours, out HObject contoursAffineTrans, HTuple homMat2D)
        {
            const string op = "AffineTransContourXld";
            BasicArgs.Check(contours, op);
            double[] m = BasicAffine.Matrix(homMat2D, op);
            contoursAffineTrans = new HObject(contours.Xlds().Select(x =>
            {
                double[] r = new double[x.Count], c = new double[x.Count];
                for (int i = 0; i < x.Count; i++) BasicAffine.Apply(m, x.Rows[i], x.Cols[i], out r[i], out c[i]);
                return (object)new Xld(r, c);
            }));
        }

        public static void CreateVariationModel(HTuple width, HTuple height, HTuple type, HTuple mode, out HTuple modelID)
        {
            const string op = "CreateVariationModel";
            if (BasicArgs.Str(mode, op) != "standard") throw new CalculatorException(op + ": only mode 'standard' is supported");
            // Type is stored here without any check. The library accepts only a few pixel types
            // such as 'byte', 'int2' and 'uint2' and rejects the rest.
            VariationModel v = new VariationModel { W = BasicArgs.Int(width, op), H = BasicArgs.Int(height, op), Type = BasicArgs.Str(type, op) };
            if (v.W < 1 || v.H < 1) throw new CalculatorException(op + ": wrong image size");
            v.Sum = new double[v.W * v.H]; v.SumSq = new double[v.W * v.H];
            modelID = HTuple.FromHandle(v);
        }

        /// <summary>Adds each image (first channel, all pixels) to the running sums of the ideal and variation images.</summary>
        public static void TrainVariationModel(HObject images, HTuple modelID)
        {
            const string op = "TrainVariationModel";
            BasicArgs.Check(images, op);
            VariationModel v = ModelIO.Var(modelID, op, true);
            foreach (Img img in images.Images())
            {
                if (img.Width != v.W || img.Height != v.H) throw new CalculatorException(op + ": image size differs from the model");
                double[] g = img.Channels[0];
                for (int i = 0; i < g.Length; i++) { v.Sum[i] += g[i]; v.SumSq[i] += g[i] * g[i]; }
                v.N++;
            }
        }

        public static void GetVariationModel(out HObject image, out HObject varImage, HTuple modelID)
        {
            const string op = "GetVariationModel";
            VariationModel v = ModelIO.Var(modelID, op, true);
            double[] mean, dev;
            v.Stats(op, out mean, out dev);
            Img a = new Img(v.W, v.H, 1, v.Type), b = new Img(v.W, v.H, 1, "real");
            for (int i = 0; i < mean.Length; i++) { a.Channels[0][i] = a.Fit(mean[i]); b.Channels[0][i] = dev[i]; }
            image = HObject.Of(a);
            varImage = HObject.Of(b);
        }

        /// <summary>Thresholds: ideal image -/+ max(AbsThreshold, VarThreshold * variation image); a second value of
        /// each applies to the lower threshold.</summary>
        public static void PrepareVariationModel(HTuple modelID, HTuple absThreshold, HTuple varThreshold)
        {
            const string op = "PrepareVariationModel";
            VariationModel v = ModelIO.Var(modelID, op, true);
            double[] a = BasicArgs.Doubles(absThreshold), f = BasicArgs.Doubles(varThreshold);
            if (a.Length == 0 || f.Length == 0) throw new CalculatorException(op + ": a number is expected");
            double[] mean, dev;
            v.Stats(op, out mean, out dev);
            v.Lo = new double[mean.Length]; v.Hi = new double[mean.Length];
            for (int i = 0; i < mean.Length; i++)
            {
                v.Hi[i] = mean[i] + Math.Max(a[0], f[0] * dev[i]);
                v.Lo[i] = mean[i] - Math.Max(a[a.Length - 1], f[f.Length - 1] * dev[i]);
            }
        }

        public static void WriteVariationModel(HTuple modelID, HTuple fileName)
        {
            const string op = "WriteVariationModel";
            VariationModel v = ModelIO.Var(modelID, op, false);
            ModelIO.Write(fileName, op, "VAR1", w =>
            {
                w.Write(v.W); w.Write(v.H); w.Write(v.Type); w.Write(v.N);
                foreach (double[] a in new[] { v.Sum, v.SumSq, v.Lo, v.Hi })
                {
                    w.Write(a != null);
                    if (a != null) ModelIO.WriteArr(w, a);
                }
            });
        }

        public static void ReadVariationModel(HTuple fileName, out HTuple modelID)
        {
            VariationModel v = new VariationModel();
            ModelIO.Read(fileName, "ReadVariationModel", "VAR1", r =>
            {
                v.W = r.ReadInt32(); v.H = r.ReadInt32(); v.Type = r.ReadString(); v.N = r.ReadInt32();
                Func<double[]> arr = () => r.ReadBoolean() ? ModelIO.ReadArr(r, v.W * v.H) : null;
                v.Sum = arr(); v.SumSq = arr(); v.Lo = arr(); v.Hi = arr();
            });
            modelID = HTuple.FromHandle(v);
        }

        /// <summary>The pixels of the image's domain whose grey value lies outside the prepared thresholds.</summary>
        public static void CompareVariationModel(HObject image, out HObject region, HTuple modelID)
        {
            const string op = "CompareVariationModel";
            BasicArgs.Check(image, op);
            VariationModel v = ModelIO.Var(modelID, op, false);
            if (v.Lo == null) throw new CalculatorException(op + ": the model has not been prepared");
            Img img = image.Image(0);
            if (img.Width != v.W || img.Height != v.H) throw new CalculatorException(op + ": image size differs from the model");
            double[] g = img.Channels[0];
            List<Run> runs = new List<Run>();
            foreach (Run run in img.Inside.Runs)
                for (int c = run.C1; c <= run.C2; c++)
                {
                    int i = run.Row * v.W + c;
                    if (g[i] > v.Hi[i] || g[i] < v.Lo[i]) runs.Add(new Run(run.Row, c, c));
                }
            region = HObject.Of(new Region(runs));
        }

        public static void ClearTrainDataVariationModel(HTuple modelID)
        {
            VariationModel v = ModelIO.Var(modelID, "ClearTrainDataVariationModel", false);
            v.Sum = v.SumSq = null;
        }

        public static void ClearVariationModel(HTuple modelID)
        {
            ModelIO.Var(modelID, "ClearVariationModel", false).Cleared = true;
        }
    }

    internal struct EdgePt
    {
        public double R, C, GR, GC; // position relative to the reference point, unit gradient (row, column)
    }

    internal class ShapeModel
    {
        public string Metric;
        public double Contrast, MinContrast;
        public Img Template;                   // first channel cut to the domain's box, domain inside
        public List<EdgePt[]> Points;          // per pyramid level; null once cleared
        public List<double> OR = new List<double>(), OC = new List<double>(); // reference point per level

        /// <summary>levels 0 = as many as keep 20 edge points; contrast/minContrast below 0 = chosen from the template.</summary>
        public ShapeModel(Img img, int levels, string metric, double contrast, double minContrast)
        {
            if (metric != "use_polarity" && metric != "ignore_global_polarity" && metric != "ignore_local_polarity"
                && metric != "ignore_color_polarity")
                throw new CalculatorException("CreateShapeModel: unknown metric '" + metric + "'");
            Region dom = img.Inside;
            if (dom.IsEmpty) throw new CalculatorException("CreateShapeModel: the template's domain is empty");
            int r1, c1, r2, c2;
            dom.Box(out r1, out c1, out r2, out c2);
            int w = c2 - c1 + 1, h = r2 - r1 + 1;
            double[] v = new double[w * h];
            bool[] mask = new bool[w * h];
            foreach (Run run in dom.Runs)
                for (int c = run.C1; c <= run.C2; c++)
                {
                    v[(run.Row - r1) * w + c - c1] = img.Channels[0][run.Row * img.Width + c];
                    mask[(run.Row - r1) * w + c - c1] = true;
                }
            Metric = metric;
            Template = new Img(w, h, new[] { v }, img.Type, dom.Translate(-r1, -c1));
            double or, oc;
            Template.Domain.Center(out or, out oc);
            Points = new List<EdgePt[]>();
            for (int l = 0; l < (levels > 0 ? levels : 8); l++)
            {
                if (l > 0)
                {
                    Pyramid.Down(ref v, ref w, ref h, ref mask, true);
                    or = (or - 0.5) / 2; oc = (oc - 0.5) / 2;
                }
                double[] gr, gc, mag;
                Pyramid.Gradient(v, w, h, mask, out gr, out gc, out mag);
                if (contrast < 0) contrast = Math.Max(1, 0.3 * mag.Max());
                List<EdgePt> pts = new List<EdgePt>();
                for (int y = 1; y < h - 1; y++)
                    for (int x = 1; x < w - 1; x++)
                    {
                        int k = y * w + x, d;
                        double a = mag[k];
                        if (a < contrast || a == 0) continue;
                        // thin to one pixel across the edge: keep the maximum along the gradient direction
                        if (Math.Abs(gc[k]) > 2.414 * Math.Abs(gr[k])) d = 1;
                        else if (Math.Abs(gr[k]) > 2.414 * Math.Abs(gc[k])) d = w;
                        else d = gr[k] * gc[k] > 0 ? w + 1 : w - 1;
                        if (a < mag[k - d] || a <= mag[k + d]) continue;
                        pts.Add(new EdgePt { R = y - or, C = x - oc, GR = gr[k] / a, GC = gc[k] / a });
                    }
                if (l == 0 && pts.Count == 0) throw new CalculatorException("CreateShapeModel: the template has no edges of contrast " + contrast);
                if (l > 0 && pts.Count < (levels > 0 ? 3 : 20)) break;
                Points.Add(pts.ToArray()); OR.Add(or); OC.Add(oc);
            }
            Contrast = contrast;
            MinContrast = minContrast < 0 ? Math.Min(10, contrast / 2) : minContrast;
        }

        static double Radius(EdgePt[] pts)
        {
            return Math.Max(1, pts.Max(p => Math.Sqrt(p.R * p.R + p.C * p.C)));
        }

        /// <summary>Matches as {row, column, angle, score}, best first.</summary>
        public List<double[]> Find(Img img, double aStart, double aExt, double minScore, int numMatches, double maxOverlap, int numLevels)
        {
            List<double[]> res = new List<double[]>();
            Region dom = img.Inside;
            if (dom.IsEmpty) return res;
            int levels = numLevels > 0 ? Math.Min(numLevels, Points.Count) : Points.Count;
            double rad = Radius(Points[0]);
            // the part of the image the model can reach from positions in the domain
            int r1, c1, r2, c2, m = (int)Math.Ceiling(rad) + 2;
            dom.Box(out r1, out c1, out r2, out c2);
            r1 = Math.Max(0, r1 - m); c1 = Math.Max(0, c1 - m);
            r2 = Math.Min(img.Height - 1, r2 + m); c2 = Math.Min(img.Width - 1, c2 + m);
            int w = c2 - c1 + 1, h = r2 - r1 + 1;
            double[] v = new double[w * h];
            bool[] allowed = new bool[w * h];
            for (int y = 0; y < h; y++) Array.Copy(img.Channels[0], (y + r1) * img.Width + c1, v, y * w, w);
            foreach (Run run in dom.Runs)
                for (int c = run.C1; c <= run.C2; c++) allowed[(run.Row - r1) * w + c - c1] = true;
            Level[] lv = new Level[levels];
            for (int l = 0; l < levels; l++)
            {
                if (l > 0) Pyramid.Down(ref v, ref w, ref h, ref allowed, false);
                lv[l] = new Level(v, w, h, allowed, MinContrast);
            }
            // top level: every allowed position and every angle step
            int top = levels - 1;
            Level t = lv[top];
            double[] step = Points.Select(p => Math.Atan(1 / Radius(p))).ToArray();
            int na = Math.Max(1, (int)Math.Ceiling(aExt / step[top]) + 1);
            double[] best = Enumerable.Repeat(double.MinValue, t.W * t.H).ToArray(), bestA = new double[t.W * t.H];
            for (int i = 0; i < na; i++)
            {
                double a = na == 1 ? aStart : aStart + aExt * i / (na - 1);
                Rotated rot = new Rotated(Points[top], a, Metric);
                for (int k = 0; k < best.Length; k++)
                {
                    if (!t.Allowed[k]) continue;
                    double s = rot.Score(t, k / t.W, k % t.W);
                    if (s > best[k]) { best[k] = s; bestA[k] = a; }
                }
            }
            List<double[]> cand = new List<double[]>();
            for (int k = 0; k < best.Length; k++)
            {
                int y = k / t.W, x = k % t.W;
                bool peak = t.Allowed[k] && best[k] >= 0.7 * minScore && best[k] > 0;
                for (int dy = -1; dy <= 1 && peak; dy++)
                    for (int dx = -1; dx <= 1 && peak; dx++)
                    {
                        int yy = y + dy, xx = x + dx;
                        if ((dy != 0 || dx != 0) && yy >= 0 && xx >= 0 && yy < t.H && xx < t.W && best[yy * t.W + xx] > best[k]) peak = false;
                    }
                if (peak) cand.Add(new[] { y, x, bestA[k], best[k] });
            }
            cand = cand.OrderByDescending(c => c[3]).Take(numMatches > 0 ? 3 * numMatches + 5 : 50).ToList();
            // refine each candidate down the pyramid
            foreach (double[] c in cand)
            {
                for (int l = top - 1; l >= 0; l--)
                {
                    int n = (int)Math.Ceiling(step[l + 1] / step[l]);
                    double[] b = { 0, 0, 0, double.MinValue };
                    for (int i = -n; i <= n; i++)
                    {
                        double a = Math.Min(aStart + aExt, Math.Max(aStart, c[2] + i * step[l]));
                        Rotated rot = new Rotated(Points[l], a, Metric);
                        for (int y = 2 * (int)c[0] - 2; y <= 2 * (int)c[0] + 3; y++)
                            for (int x = 2 * (int)c[1] - 2; x <= 2 * (int)c[1] + 3; x++)
                            {
                                if (y < 0 || x < 0 || y >= lv[l].H || x >= lv[l].W || !lv[l].Allowed[y * lv[l].W + x]) continue;
                                double s = rot.Score(lv[l], y, x);
                                if (s > b[3]) b = new double[] { y, x, a, s };
                            }
                    }
                    Array.Copy(b, c, 4);
                    if (b[3] == double.MinValue) break;
                }
                if (c[3] >= minScore) res.Add(new[] { c[0] + r1, c[1] + c1, c[2], c[3] });
            }
            List<double[]> kept = new List<double[]>();
            foreach (double[] f in res.OrderByDescending(f => f[3]))
            {
                if (numMatches > 0 && kept.Count >= numMatches) break;
                if (kept.All(k =>
                {
                    double d = Math.Sqrt((k[0] - f[0]) * (k[0] - f[0]) + (k[1] - f[1]) * (k[1] - f[1]));
                    return d >= 2 && 1 - d / (2 * rad) <= maxOverlap;
                })) kept.Add(f);
            }
            return kept;
        }

        /// <summary>One search level: unit gradient directions (0 where the amplitude is below MinContrast) and the
        /// positions the reference point may take.</summary>
        internal class Level
        {
            public int W, H;
            public double[] UR, UC;
            public bool[] Allowed;

            public Level(double[] v, int w, int h, bool[] allowed, double minContrast)
            {
                W = w; H = h; Allowed = allowed;
                double[] mag;
                Pyramid.Gradient(v, w, h, null, out UR, out UC, out mag);
                for (int k = 0; k < mag.Length; k++)
                {
                    double a = mag[k] >= minContrast && mag[k] > 0 ? mag[k] : double.PositiveInfinity;
                    UR[k] /= a; UC[k] /= a;
                }
            }
        }

        /// <summary>The model points of one level turned by an angle (row' = cos r - sin c, column' = sin r + cos c).</summary>
        internal class Rotated
        {
            readonly int[] dr, dc;
            readonly double[] gr, gc;
            readonly bool globalAbs, localAbs;

            public Rotated(EdgePt[] pts, double a, string metric)
            {
                int stride = Math.Max(1, pts.Length / 500), n = (pts.Length + stride - 1) / stride;
                dr = new int[n]; dc = new int[n]; gr = new double[n]; gc = new double[n];
                double cos = Math.Cos(a), sin = Math.Sin(a);
                for (int i = 0; i < n; i++)
                {
                    EdgePt p = pts[i * stride];
                    dr[i] = BasicArgs.Round(cos * p.R - sin * p.C); dc[i] = BasicArgs.Round(sin * p.R + cos * p.C);
                    gr[i] = cos * p.GR - sin * p.GC; gc[i] = sin * p.GR + cos * p.GC;
                }
                globalAbs = metric == "ignore_global_polarity";
                // Here 'ignore_color_polarity' is scored like 'ignore_local_polarity', using the
                // first channel alone. In the library it is meant for multichannel images, where
                // it combines the gradients of all channels.
                localAbs = metric == "ignore_local_polarity" || metric == "ignore_color_polarity";
            }

            public double Score(Level l, int y, int x)
            {
                double sum = 0;
                for (int i = 0; i < dr.Length; i++)
                {
                    int yy = y + dr[i], xx = x + dc[i];
                    if (yy < 0 || xx < 0 || yy >= l.H || xx >= l.W) continue;
                    int k = yy * l.W + xx;
                    double d = gr[i] * l.UR[k] + gc[i] * l.UC[k];
                    sum += localAbs ? Math.Abs(d) : d;
                }
                sum /= dr.Length;
                return globalAbs ? Math.Abs(sum) : sum;
            }
        }
    }

    internal static class Pyramid
    {
        /// <summary>Halves the image by 2x2 means; a coarse mask pixel is set if all (all = true) or any of its four
        /// pixels are set.</summary>
        public static void Down(ref double[] v, ref int w, ref int h, ref bool[] mask, bool all)
        {
            int w2 = w / 2, h2 = h / 2;
            double[] v2 = new double[w2 * h2];
            bool[] m2 = new bool[w2 * h2];
            for (int y = 0; y < h2; y++)
                for (int x = 0; x < w2; x++)
                {
                    int k = 2 * y * w + 2 * x;
                    v2[y * w2 + x] = (v[k] + v[k + 1] + v[k + w] + v[k + w + 1]) / 4;
                    m2[y * w2 + x] = all ? mask[k] && mask[k + 1] && mask[k + w] && mask[k + w + 1]
                                         : mask[k] || mask[k + 1] || mask[k + w] || mask[k + w + 1];
                }
            v = v2; w = w2; h = h2; mask = m2;
        }

        /// <summary>Sobel gradient (row and column components, /4: a step of height g gives amplitude g) at pixels whose
        /// 3x3 neighbourhood lies in the image and in the mask (if given); 0 elsewhere.</summary>
        public static void Gradient(double[] v, int w, int h, bool[] mask, out double[] gr, out double[] gc, out double[] mag)
        {
            gr = new double[w * h]; gc = new double[w * h]; mag = new double[w * h];
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int k = y * w + x;
                    if (mask != null && !(mask[k - w - 1] && mask[k - w] && mask[k - w + 1] && mask[k - 1] && mask[k]
                        && mask[k + 1] && mask[k + w - 1] && mask[k + w] && mask[k + w + 1])) continue;
                    gc[k] = (v[k - w + 1] + 2 * v[k + 1] + v[k + w + 1] - v[k - w - 1] - 2 * v[k - 1] - v[k + w - 1]) / 4;
                    gr[k] = (v[k + w - 1] + 2 * v[k + w] + v[k + w + 1] - v[k - w - 1] - 2 * v[k - w] - v[k - w + 1]) / 4;
                    mag[k] = Math.Sqrt(gr[k] * gr[k] + gc[k] * gc[k]);
                }
        }
    }

    internal class VariationModel
    {
        public int W, H, N;
        public string Type;
        public double[] Sum, SumSq, Lo, Hi; // training sums (null once cleared), thresholds (null until prepared)
        public bool Cleared;

        public void Stats(string op, out double[] mean, out double[] dev)
        {
            if (N == 0) throw new CalculatorException(op + ": the model has not been trained");
            mean = new double[Sum.Length]; dev = new double[Sum.Length];
            for (int i = 0; i < Sum.Length; i++)
            {
                mean[i] = Sum[i] / N;
                dev[i] = Math.Sqrt(Math.Max(0, SumSq[i] / N - mean[i] * mean[i]));
            }
        }
    }

    /// <summary>Handles, "auto" values and the model files (gzip-compressed binary with a tag).</summary>
    internal static class ModelIO
    {
        public static ShapeModel Shape(HTuple id, string op)
        {
            ShapeModel m = id != null && id.Length == 1 ? id.Raw(0) as ShapeModel : null;
            if (m == null || m.Points == null) throw new CalculatorException(op + ": invalid shape model handle");
            return m;
        }

        public static VariationModel Var(HTuple id, string op, bool training)
        {
            VariationModel v = id != null && id.Length == 1 ? id.Raw(0) as VariationModel : null;
            if (v == null || v.Cleared) throw new CalculatorException(op + ": invalid variation model handle");
            if (training && v.Sum == null) throw new CalculatorException(op + ": the training data has been cleared");
            return v;
        }

        public static double Auto(HTuple t, double auto, string op)
        {
            return t != null && t.Length > 0 && t.IsString(0) && t[0].S == "auto" ? auto : BasicArgs.Dbl(t, op);
        }

        static string PathOf(HTuple fileName, string op)
        {
            string name = BasicArgs.Str(fileName, op);
            return Path.DirectorySeparatorChar == '/' ? name.Replace('\\', '/') : name;
        }

        public static void Write(HTuple fileName, string op, string tag, Action<BinaryWriter> body)
        {
            try
            {
                using (BinaryWriter w = new BinaryWriter(new GZipStream(File.Create(PathOf(fileName, op)), CompressionLevel.Fastest)))
                {
                    w.Write(tag);
                    body(w);
                }
            }
            catch (IOException e) { throw new CalculatorException(op + ": " + e.Message); }
            catch (UnauthorizedAccessException e) { throw new CalculatorException(op + ": " + e.Message); }
        }

        public static void Read(HTuple fileName, string op, string tag, Action<BinaryReader> body)
        {
            string path = PathOf(fileName, op);
            if (!File.Exists(path)) throw new CalculatorException(op + ": file '" + path + "' not found");
            try
            {
                using (BinaryReader r = new BinaryReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
                {
                    if (r.ReadString() != tag) throw new InvalidDataException();
                    body(r);
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                throw new CalculatorException(op + ": '" + path + "' is not a valid model file");
            }
        }

        public static void WriteImg(BinaryWriter w, Img img)
        {
            w.Write(img.Width); w.Write(img.Height); w.Write(img.Type); w.Write(img.Domain.Runs.Length);
            foreach (Run r in img.Domain.Runs) { w.Write(r.Row); w.Write(r.C1); w.Write(r.C2); }
            WriteArr(w, img.Channels[0]);
        }

        public static Img ReadImg(BinaryReader r)
        {
            int w = r.ReadInt32(), h = r.ReadInt32();
            string type = r.ReadString();
            Run[] runs = new Run[r.ReadInt32()];
            for (int i = 0; i < runs.Length; i++) runs[i] = new Run(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            return new Img(w, h, new[] { ReadArr(r, w * h) }, type, new Region(runs));
        }

        public static void WriteArr(BinaryWriter w, double[] a)
        {
            byte[] b = new byte[a.Length * 8];
            Buffer.BlockCopy(a, 0, b, 0, b.Length);
            w.Write(b);
        }

        public static double[] ReadArr(BinaryReader r, int n)
        {
            byte[] b = r.ReadBytes(n * 8);
            if (b.Length != n * 8) throw new EndOfStreamException();
            double[] a = new double[n];
            Buffer.BlockCopy(b, 0, a, 0, b.Length);
            return a;
        }
    }
}
