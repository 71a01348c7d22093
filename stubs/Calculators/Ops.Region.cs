// Stand-in for the outside image library's region operators (morphology, hole filling, shape transformations,
// selection and sorting, shape features, partitions, painting, region files), and for its median filter and
// dynamic threshold, written for this project.
// What it simplifies:
// - Convex hull, smallest circle, smallest rectangle, circularity and orientation use the pixel centres; the
//   contour length (compactness) is the length of the outer boundary chain through the boundary pixel centres.
// - ReadRegion / WriteRegion use this stand-in's own plain text format: a header line, then one line per region
//   holding its number of runs and (row, first column, last column) per run.
// - MedianImage knows the mask 'circle' and the border 'mirrored' on byte images.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        // ------------------------------------------------------------------ morphology

        public static void OpeningCircle(HObject region, out HObject regionOpening, HTuple radius)
        {
            Region se = RegionKit.Circle(radius, "OpeningCircle");
            regionOpening = RegionKit.Each(region, "OpeningCircle", r => RegionKit.Opening(r, se));
        }

        public static void ClosingCircle(HObject region, out HObject regionClosing, HTuple radius)
        {
            Region se = RegionKit.Circle(radius, "ClosingCircle");
            regionClosing = RegionKit.Each(region, "ClosingCircle", r => RegionKit.Closing(r, se));
        }

        public static void OpeningRectangle1(HObject region, out HObject regionOpening, HTuple width, HTuple height)
        {
            Region se = RegionKit.Rect(width, height, "OpeningRectangle1");
            regionOpening = RegionKit.Each(region, "OpeningRectangle1", r => RegionKit.Opening(r, se));
        }

        public static void ClosingRectangle1(HObject region, out HObject regionClosing, HTuple width, HTuple height)
        {
            Region se = RegionKit.Rect(width, height, "ClosingRectangle1");
            regionClosing = RegionKit.Each(region, "ClosingRectangle1", r => RegionKit.Closing(r, se));
        }

        public static void ErosionCircle(HObject region, out HObject regionErosion, HTuple radius)
        {
            Region se = RegionKit.Circle(radius, "ErosionCircle");
            regionErosion = RegionKit.Each(region, "ErosionCircle", r => RegionKit.Erode(r, se));
        }

        public static void DilationCircle(HObject region, out HObject regionDilation, HTuple radius)
        {
            Region se = RegionKit.Circle(radius, "DilationCircle");
            regionDilation = RegionKit.Each(region, "DilationCircle", r => RegionKit.Dilate(r, se));
        }

        public static void ErosionRectangle1(HObject region, out HObject regionErosion, HTuple width, HTuple height)
        {
            Region se = RegionKit.Rect(width, height, "ErosionRectangle1");
            regionErosion = RegionKit.Each(region, "ErosionRectangle1", r => RegionKit.Erode(r, se));
        }

        public static void DilationRectangle1(HObject region, out HObject regionDilation, HTuple width, HTuple height)
        {
            Region se = RegionKit.Rect(width, height, "DilationRectangle1");
            regionDilation = RegionKit.Each(region, "DilationRectangle1", r => RegionKit.Dilate(r, se));
        }

        /// <summary>Dilation then erosion with the structuring element (its first region).</summary>
        public static void Closing(HObject region, HObject structElement, out HObject regionClosing)
        {
            BasicArgs.Check(structElement, "Closing");
            Region se = structElement.Region(0);
            if (se.IsEmpty) throw new CalculatorException("Closing: empty structuring element");
            regionClosing = RegionKit.Each(region, "Closing", r => RegionKit.Closing(r, se));
        }

        /// <summary>Fills the holes: the background parts (4-neighbourhood) that do not reach the outside.</summary>
        public static void FillUp(HObject region, out HObject regionFillUp)
        {
            regionFillUp = RegionKit.Each(region, "FillUp", RegionKit.FillUp);
        }

        public static void ShapeTrans(HObject region, out HObject regionTrans, HTuple type)
        {
            string t = BasicArgs.Str(type, "ShapeTrans");
            regionTrans = RegionKit.Each(region, "ShapeTrans", r => RegionKit.Trans(r, t));
        }

        // ------------------------------------------------------------------ selection and sorting

        /// <summary>'max_area': the region of largest area (the first of equal ones).</summary>
        public static void SelectShapeStd(HObject regions, out HObject selectedRegions, HTuple shape, HTuple percent)
        {
            BasicArgs.Check(regions, "SelectShapeStd");
            string s = BasicArgs.Str(shape, "SelectShapeStd");
            // Only 'max_area' is accepted here. The library's 'rectangle1' and 'rectangle2'
            // shapes, which are the ones that use Percent, throw in this stub, and Percent is
            // never read.
            if (s != "max_area") throw new CalculatorException("SelectShapeStd: unknown shape '" + s + "'");
            List<Region> all = regions.Regions().ToList();
            selectedRegions = new HObject();
            if (all.Count > 0) selectedRegions = HObject.Of(all.Aggregate((a, b) => b.Area > a.Area ? b : a));
        }

        public static void SortRegion(HObject regions, out HObject sortedRegions, HTuple sortMode, HTuple order, HTuple rowOrCol)
        {
            const string op = "SortRegion";
            BasicArgs.Check(regions, op);
            string mode = BasicArgs.Str(sortMode, op), ord = BasicArgs.Str(order, op), rc = BasicArgs.Str(rowOrCol, op);
            if (rc != "row" && rc != "column") throw new CalculatorException(op + ": RowOrCol must be 'row' or 'column'");
            if (ord != "true" && ord != "false") throw new CalculatorException(op + ": Order must be 'true' or 'false'");
            bool byRow = rc == "row";
            // per region: first key, second key, and its extent along the first key (for 'character')
            List<double[]> keys = new List<double[]>();
            foreach (Region r in regions.Regions())
            {
                int r1, c1, r2, c2;
                r.Box(out r1, out c1, out r2, out c2);
                double pr, pc;
                // Only 'first_point', 'upper_left' and 'character' are known here. The library's
                // 'last_point', 'upper_right', 'lower_left' and 'lower_right' sort modes reach the
                // throw below in this stub.
                if (mode == "first_point") { pr = r.IsEmpty ? 0 : r.Runs[0].Row; pc = r.IsEmpty ? 0 : r.Runs[0].C1; }
                else if (mode == "upper_left" || mode == "character") { pr = r1; pc = c1; }
                else throw new CalculatorException(op + ": unknown SortMode '" + mode + "'");
                keys.Add(byRow ? new double[] { pr, pc, r1, r2 } : new double[] { pc, pr, c1, c2 });
            }
            List<int> idx = Enumerable.Range(0, keys.Count).OrderBy(i => keys[i][0]).ThenBy(i => keys[i][1]).ToList();
            if (mode == "character")
            {
                // Regions that overlap along the first axis form one line; a line is sorted along the other axis.
                List<int> res = new List<int>();
                for (int s = 0; s < idx.Count;)
                {
                    double end = keys[idx[s]][3];
                    int e = s + 1;
                    while (e < idx.Count && keys[idx[e]][2] <= end) { end = Math.Max(end, keys[idx[e]][3]); e++; }
                    res.AddRange(idx.GetRange(s, e - s).OrderBy(i => keys[i][1]));
                    s = e;
                }
                idx = res;
            }
            if (ord == "false") idx.Reverse();
            List<object> items = regions.Items;
            sortedRegions = new HObject(idx.Select(i => items[i]));
        }

        // ------------------------------------------------------------------ features

        public static void Circularity(HObject regions, out HTuple circularity)
        {
            circularity = RegionKit.Feature(regions, "Circularity", RegionKit.Circularity);
        }

        public static void Rectangularity(HObject regions, out HTuple rectangularity)
        {
            rectangularity = RegionKit.Feature(regions, "Rectangularity", RegionKit.Rectangularity);
        }

        /// <summary>The main axis angle, turned by pi when the farthest point lies behind the centre; in [-pi, pi).</summary>
        public static void OrientationRegion(HObject regions, out HTuple phi)
        {
            phi = RegionKit.Feature(regions, "OrientationRegion", r =>
            {
                double row, col, p, ra, rb;
                RegionKit.Axes(r, out row, out col, out p, out ra, out rb);
                RegionKit.P far = RegionKit.Hull(r).OrderByDescending(q => (q.R - row) * (q.R - row) + (q.C - col) * (q.C - col))
                    .FirstOrDefault();
                if ((far.C - col) * Math.Cos(p) - (far.R - row) * Math.Sin(p) < 0) p += Math.PI;
                return p >= Math.PI ? p - 2 * Math.PI : p;
            });
        }

        public static void SmallestRectangle2(HObject regions, out HTuple row, out HTuple column, out HTuple phi,
            out HTuple length1, out HTuple length2)
        {
            BasicArgs.Check(regions, "SmallestRectangle2");
            List<double[]> v = regions.Regions().Select(RegionKit.Rect2).ToList();
            row = BasicArgs.Tuple(v.Select(x => x[0])); column = BasicArgs.Tuple(v.Select(x => x[1]));
            phi = BasicArgs.Tuple(v.Select(x => x[2]));
            length1 = BasicArgs.Tuple(v.Select(x => x[3])); length2 = BasicArgs.Tuple(v.Select(x => x[4]));
        }

        public static void SmallestCircle(HObject regions, out HTuple row, out HTuple column, out HTuple radius)
        {
            BasicArgs.Check(regions, "SmallestCircle");
            List<double[]> v = regions.Regions().Select(RegionKit.OuterCircle).ToList();
            row = BasicArgs.Tuple(v.Select(x => x[0])); column = BasicArgs.Tuple(v.Select(x => x[1]));
            radius = BasicArgs.Tuple(v.Select(x => x[2]));
        }

        /// <summary>Minimum and maximum distance between each point and the pixels of the region.</summary>
        public static void DistancePr(HObject region, HTuple row, HTuple column, out HTuple distanceMin, out HTuple distanceMax)
        {
            BasicArgs.Check(region, "DistancePr");
            Region reg = BasicGeometry.UnionAll(region.Regions());
            double[][] a = BasicArgs.Broadcast("DistancePr", row, column);
            double[] dmin = new double[a[0].Length], dmax = new double[a[0].Length];
            for (int i = 0; i < dmin.Length && !reg.IsEmpty; i++)
            {
                double lo = double.MaxValue, hi = 0;
                foreach (Run u in reg.Runs)
                {
                    double dr = u.Row - a[0][i], near = Math.Min(Math.Max(a[1][i], u.C1), u.C2) - a[1][i];
                    double far = Math.Max(Math.Abs(u.C1 - a[1][i]), Math.Abs(u.C2 - a[1][i]));
                    lo = Math.Min(lo, dr * dr + near * near); hi = Math.Max(hi, dr * dr + far * far);
                }
                dmin[i] = Math.Sqrt(lo); dmax[i] = Math.Sqrt(hi);
            }
            distanceMin = BasicArgs.Tuple(dmin); distanceMax = BasicArgs.Tuple(dmax);
        }

        // ------------------------------------------------------------------ set operations and partitions

        /// <summary>Each region of Region1 against the union of Region2: the pixels in exactly one of them.</summary>
        public static void SymmDifference(HObject region1, HObject region2, out HObject regionDifference)
        {
            BasicArgs.Check(region2, "SymmDifference");
            Region all = BasicGeometry.UnionAll(region2.Regions());
            regionDifference = RegionKit.Each(region1, "SymmDifference", r => r.Subtract(all).Union(all.Subtract(r)));
        }

        /// <summary>'inner': the region pixels with a 4-neighbour outside the region.</summary>
        public static void Boundary(HObject region, out HObject regionBorder, HTuple boundaryType)
        {
            string t = BasicArgs.Str(boundaryType, "Boundary");
            // Only 'inner' is supported here. Other boundary types that the library accepts, such
            // as 'outer', throw in this stub.
            if (t != "inner") throw new CalculatorException("Boundary: BoundaryType '" + t + "' is not supported");
            regionBorder = RegionKit.Each(region, "Boundary", RegionKit.Border);
        }

        public static void MoveRegion(HObject region, out HObject regionMoved, HTuple row, HTuple column)
        {
            int dr = BasicArgs.Int(row, "MoveRegion"), dc = BasicArgs.Int(column, "MoveRegion");
            regionMoved = RegionKit.Each(region, "MoveRegion", r => r.Translate(dr, dc));
        }

        /// <summary>Cuts the region along columns into parts about Distance wide, each cut at the column of least
        /// vertical extent within Percent of Distance around its nominal place.</summary>
        public static void PartitionDynamic(HObject region, out HObject partitioned, HTuple distance, HTuple percent)
        {
            const string op = "PartitionDynamic";
            BasicArgs.Check(region, op);
            double dist = BasicArgs.Dbl(distance, op), pct = BasicArgs.Dbl(percent, op);
            if (dist <= 0) throw new CalculatorException(op + ": Distance must be positive");
            List<Region> res = new List<Region>();
            foreach (Region r in region.Regions())
            {
                int r1, c1, r2, c2;
                r.Box(out r1, out c1, out r2, out c2);
                int w = c2 - c1 + 1, n = Math.Max(1, BasicArgs.Round(w / dist));
                int[] top = Enumerable.Repeat(int.MaxValue, w).ToArray(), bottom = Enumerable.Repeat(int.MinValue, w).ToArray();
                foreach (Run u in r.Runs)
                    for (int c = u.C1; c <= u.C2; c++)
                    {
                        top[c - c1] = Math.Min(top[c - c1], u.Row); bottom[c - c1] = Math.Max(bottom[c - c1], u.Row);
                    }
                Func<int, int> extent = c => top[c] == int.MaxValue ? 0 : bottom[c] - top[c] + 1;
                int start = 0;
                for (int k = 1; k <= n && !r.IsEmpty; k++)
                {
                    int cut = w;
                    if (k < n)
                    {
                        double nominal = k * (double)w / n, dev = dist * pct / 100;
                        int lo = Math.Max(start + 1, (int)Math.Ceiling(nominal - dev)), hi = Math.Min(w - 1, (int)Math.Floor(nominal + dev));
                        cut = Math.Max(start + 1, Math.Min(w - 1, BasicArgs.Round(nominal)));
                        for (int c = lo; c <= hi; c++)
                            if (extent(c) < extent(cut) || (extent(c) == extent(cut) && Math.Abs(c - nominal) < Math.Abs(cut - nominal))) cut = c;
                    }
                    Region part = r.Intersect(Region.Rect(r1, c1 + start, r2, c1 + cut - 1));
                    if (!part.IsEmpty) res.Add(part);
                    start = cut;
                }
            }
            partitioned = HObject.FromRegions(res);
        }

        /// <summary>Cuts the bounding box into equal cells close to Width x Height; the non-empty cells of the region,
        /// row by row.</summary>
        public static void PartitionRectangle(HObject region, out HObject partitioned, HTuple width, HTuple height)
        {
            const string op = "PartitionRectangle";
            BasicArgs.Check(region, op);
            double cw = BasicArgs.Dbl(width, op), ch = BasicArgs.Dbl(height, op);
            if (cw <= 0 || ch <= 0) throw new CalculatorException(op + ": Width and Height must be positive");
            List<Region> res = new List<Region>();
            foreach (Region r in region.Regions().Where(x => !x.IsEmpty))
            {
                int r1, c1, r2, c2;
                r.Box(out r1, out c1, out r2, out c2);
                int w = c2 - c1 + 1, h = r2 - r1 + 1;
                int nx = Math.Max(1, BasicArgs.Round(w / cw)), ny = Math.Max(1, BasicArgs.Round(h / ch));
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                    {
                        Region cell = r.Intersect(Region.Rect(r1 + y * h / ny, c1 + x * w / nx, r1 + (y + 1) * h / ny - 1, c1 + (x + 1) * w / nx - 1));
                        if (!cell.IsEmpty) res.Add(cell);
                    }
            }
            partitioned = HObject.FromRegions(res);
        }

        // ------------------------------------------------------------------ regions and images

        public static void RegionToBin(HObject region, out HObject binImage, HTuple foregroundGray, HTuple backgroundGray,
            HTuple width, HTuple height)
        {
            const string op = "RegionToBin";
            BasicArgs.Check(region, op);
            int w = BasicArgs.Int(width, op), h = BasicArgs.Int(height, op);
            if (w <= 0 || h <= 0) throw new CalculatorException(op + ": wrong image size " + w + " x " + h);
            Img img = new Img(w, h, 1, "byte");
            double fg = img.Fit(BasicArgs.Dbl(foregroundGray, op)), bg = img.Fit(BasicArgs.Dbl(backgroundGray, op));
            for (int i = 0; i < w * h; i++) img.Channels[0][i] = bg;
            RegionKit.Paint(img, BasicGeometry.UnionAll(region.Regions()), new[] { fg });
            binImage = HObject.Of(ImageFrame.Note(img));
        }

        /// <summary>A copy of each image with the regions ('fill') or their borders ('margin') set to Grayval
        /// (one value, or one per channel).</summary>
        public static void PaintRegion(HObject region, HObject image, out HObject imageResult, HTuple grayval, HTuple type)
        {
            BasicArgs.Check(image, "PaintRegion");
            Region paint = RegionKit.PaintArea(region, type, "PaintRegion");
            double[] g = BasicArgs.Doubles(grayval);
            imageResult = HObject.FromImages(image.Images().Select(img =>
            {
                Img copy = img.Copy();
                RegionKit.Paint(copy, paint, g);
                return copy;
            }).ToList());
        }

        /// <summary>As PaintRegion, but into the given image itself.</summary>
        public static void OverpaintRegion(HObject image, HObject region, HTuple grayval, HTuple type)
        {
            BasicArgs.Check(image, "OverpaintRegion");
            Region paint = RegionKit.PaintArea(region, type, "OverpaintRegion");
            foreach (Img img in image.Images()) RegionKit.Paint(img, paint, BasicArgs.Doubles(grayval));
        }

        // ------------------------------------------------------------------ region files

        public static void ReadRegion(out HObject region, HTuple fileName)
        {
            string name = BasicArgs.Str(fileName, "ReadRegion");
            string path = File.Exists(name) ? name : File.Exists(name.Replace('\\', '/')) ? name.Replace('\\', '/') : null;
            if (path == null) throw new CalculatorException("ReadRegion: could not find region file '" + name + "'");
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0] != RegionKit.FileHeader)
                throw new CalculatorException("ReadRegion: '" + name + "' is not a region file");
            List<Region> res = new List<Region>();
            foreach (string line in lines.Skip(1).Where(l => l.Trim() != ""))
            {
                int[] v;
                try { v = line.Split(' ').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray(); }
                catch (FormatException) { throw new CalculatorException("ReadRegion: '" + name + "' is damaged"); }
                if (v.Length != 1 + 3 * v[0]) throw new CalculatorException("ReadRegion: '" + name + "' is damaged");
                res.Add(new Region(Enumerable.Range(0, v[0]).Select(k => new Run(v[1 + 3 * k], v[2 + 3 * k], v[3 + 3 * k]))));
            }
            region = HObject.FromRegions(res);
        }

        public static void WriteRegion(HObject region, HTuple fileName)
        {
            BasicArgs.Check(region, "WriteRegion");
            string name = BasicArgs.Str(fileName, "WriteRegion");
            IEnumerable<string> lines = region.Regions().Select(r => string.Join(" ", new[] { r.Runs.Length }
                .Concat(r.Runs.SelectMany(u => new[] { u.Row, u.C1, u.C2 })).Select(v => v.ToString(CultureInfo.InvariantCulture))));
            try { File.WriteAllLines(name, new[] { RegionKit.FileHeader }.Concat(lines)); }
            catch (Exception e) { throw new CalculatorException("WriteRegion: could not write '" + name + "': " + e.Message); }
        }

        // ------------------------------------------------------------------ median filter and dynamic threshold

        /// <summary>The median of the circular mask for each domain pixel; the image is mirrored at its border.</summary>
        public static void MedianImage(HObject image, out HObject imageMedian, HTuple maskType, HTuple radius, HTuple margin)
        {
            const string op = "MedianImage";
            BasicArgs.Check(image, op);
            string mask = BasicArgs.Str(maskType, op), mg = BasicArgs.Str(margin, op);
            if (mask != "circle") throw new CalculatorException(op + ": MaskType '" + mask + "' is not supported");
            if (mg != "mirrored") throw new CalculatorException(op + ": Margin '" + mg + "' is not supported");
            double rad = BasicArgs.Dbl(radius, op);
            if (rad < 0) throw new CalculatorException(op + ": negative radius");
            int R = (int)Math.Floor(rad + 1e-9);
            int[] half = Enumerable.Range(-R, 2 * R + 1).Select(d => (int)Math.Floor(Math.Sqrt(rad * rad - d * d) + 1e-9)).ToArray();
            int count = half.Sum(x => 2 * x + 1);
            List<Img> res = new List<Img>();
            foreach (Img img in image.Images())
            {
                if (img.Type != "byte") throw new CalculatorException(op + ": only byte images are supported");
                Img o = img.Copy();
                int w = img.Width, h = img.Height;
                Func<int, int, int> mirror = (i, n) => Math.Min(n - 1, Math.Max(0, i < 0 ? -i - 1 : i >= n ? 2 * n - i - 1 : i));
                for (int ch = 0; ch < img.Channels.Length; ch++)
                {
                    double[] src = img.Channels[ch];
                    Func<int, int, int> at = (y, x) => (int)src[mirror(y, h) * w + mirror(x, w)];
                    foreach (Run u in img.Inside.Runs)
                    {
                        int[] hist = new int[256];
                        for (int d = -R; d <= R; d++)
                            for (int x = u.C1 - half[d + R]; x <= u.C1 + half[d + R]; x++) hist[at(u.Row + d, x)]++;
                        for (int c = u.C1; ; c++)
                        {
                            int v = 0;
                            for (int acc = hist[0]; acc <= count / 2; acc += hist[++v]) { }
                            o.Channels[ch][u.Row * w + c] = v;
                            if (c == u.C2) break;
                            for (int d = -R; d <= R; d++)
                            {
                                hist[at(u.Row + d, c - half[d + R])]--;
                                hist[at(u.Row + d, c + 1 + half[d + R])]++;
                            }
                        }
                    }
                }
                res.Add(o);
            }
            imageMedian = HObject.FromImages(res);
        }

        /// <summary>The pixels of both domains where OrigImage is lighter ('light'), darker ('dark'), within
        /// ('equal') or outside ('not_equal') Offset of ThresholdImage.</summary>
        public static void DynThreshold(HObject origImage, HObject thresholdImage, out HObject regionDynThresh,
            HTuple offset, HTuple lightDark)
        {
            const string op = "DynThreshold";
            BasicArgs.Check(origImage, op); BasicArgs.Check(thresholdImage, op);
            double off = BasicArgs.Dbl(offset, op);
            string mode = BasicArgs.Str(lightDark, op);
            Func<double, double, bool> keep;
            if (mode == "light") keep = (g, t) => g >= t + off;
            else if (mode == "dark") keep = (g, t) => g <= t - off;
            else if (mode == "equal") keep = (g, t) => Math.Abs(g - t) <= off;
            else if (mode == "not_equal") keep = (g, t) => Math.Abs(g - t) > off;
            else throw new CalculatorException(op + ": LightDark must be 'light', 'dark', 'equal' or 'not_equal'");
            if (origImage.CountObj() != thresholdImage.CountObj())
                throw new CalculatorException(op + ": the two inputs have different numbers of images");
            List<Region> res = new List<Region>();
            for (int i = 0; i < origImage.CountObj(); i++)
            {
                Img o = origImage.Image(i), t = thresholdImage.Image(i);
                if (o.Width != t.Width || o.Height != t.Height) throw new CalculatorException(op + ": the images differ in size");
                List<Run> runs = new List<Run>();
                foreach (Run u in o.Inside.Intersect(t.Inside).Runs)
                    for (int c = u.C1; c <= u.C2; c++)
                        if (keep(o.Channels[0][u.Row * o.Width + c], t.Channels[0][u.Row * o.Width + c])) runs.Add(new Run(u.Row, c, c));
                res.Add(new Region(runs));
            }
            regionDynThresh = HObject.FromRegions(res);
        }
    }

    /// <summary>Structuring elements, morphology, hulls and shape features for the region operators.</summary>
    internal static class RegionKit
    {
        public const string FileHeader = "calculators-region 1";

        public struct P
        {
            public double R, C;
            public P(double r, double c) { R = r; C = c; }
        }

        public static HObject Each(HObject o, string op, Func<Region, Region> f)
        {
            BasicArgs.Check(o, op);
            return HObject.FromRegions(o.Regions().Select(f).ToList());
        }

        public static HTuple Feature(HObject o, string op, Func<Region, double> f)
        {
            BasicArgs.Check(o, op);
            return BasicArgs.Tuple(o.Regions().Select(f).ToList());
        }

        /// <summary>The pixels whose centre lies within the radius of the origin.</summary>
        public static Region Circle(HTuple radius, string op)
        {
            double r = BasicArgs.Dbl(radius, op);
            if (r < 0.5) throw new CalculatorException(op + ": Radius must be at least 0.5, got " + r);
            return Region.FromPredicate(-r, -r, r, r, (y, x) => y * y + x * x <= r * r + 1e-9);
        }

        /// <summary>A Width x Height rectangle around the origin (for even sizes one more pixel after it).</summary>
        public static Region Rect(HTuple width, HTuple height, string op)
        {
            int w = BasicArgs.Int(width, op), h = BasicArgs.Int(height, op);
            if (w < 1 || h < 1) throw new CalculatorException(op + ": Width and Height must be at least 1, got " + w + " x " + h);
            return Region.Rect(-(h - 1) / 2, -(w - 1) / 2, h / 2, w / 2);
        }

        /// <summary>All a + s for a in the region and s in the structuring element.</summary>
        public static Region Dilate(Region a, Region se)
        {
            return new Region(se.Runs.SelectMany(s => a.Runs.Select(u => new Run(u.Row + s.Row, u.C1 + s.C1, u.C2 + s.C2))));
        }

        /// <summary>All p with p + s in the region for every s in the structuring element.</summary>
        public static Region Erode(Region a, Region se)
        {
            Region res = null;
            foreach (Run s in se.Runs)
            {
                Region part = new Region(a.Runs.Select(u => new Run(u.Row - s.Row, u.C1 - s.C1, u.C2 - s.C2)));
                res = res == null ? part : res.Intersect(part);
                if (res.IsEmpty) break;
            }
            return res ?? a;
        }

        public static Region Opening(Region a, Region se) { return Dilate(Erode(a, se), se); }

        public static Region Closing(Region a, Region se) { return Erode(Dilate(a, se), se); }

        static readonly Region Cross = new Region(new[] { new Run(-1, 0, 0), new Run(0, -1, 1), new Run(1, 0, 0) });

        public static Region Border(Region a) { return a.Subtract(Erode(a, Cross)); }

        public static Region FillUp(Region a)
        {
            if (a.IsEmpty) return a;
            int r0, c0, w, h;
            bool[] m = a.ToMask(1, out r0, out c0, out w, out h);
            bool[] outside = new bool[m.Length];
            Stack<int> todo = new Stack<int>();
            todo.Push(0); outside[0] = true;
            while (todo.Count > 0)
            {
                int i = todo.Pop(), y = i / w, x = i % w;
                foreach (int j in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                    if (j >= 0 && !m[j] && !outside[j]) { outside[j] = true; todo.Push(j); }
            }
            return Region.FromMask(outside.Select(o => !o).ToArray(), w, h, r0, c0);
        }

        public static Region Trans(Region r, string type)
        {
            if (r.IsEmpty) return r;
            HObject o;
            switch (type)
            {
                case "rectangle1":
                    int r1, c1, r2, c2;
                    r.Box(out r1, out c1, out r2, out c2);
                    return Region.Rect(r1, c1, r2, c2);
                case "rectangle2":
                    double[] b = Rect2(r);
                    HOperatorSet.GenRectangle2(out o, b[0], b[1], b[2], b[3], b[4]);
                    return o.Region(0);
                case "outer_circle":
                    double[] c = OuterCircle(r);
                    HOperatorSet.GenCircle(out o, c[0], c[1], c[2]);
                    return o.Region(0);
                case "convex":
                    return Convex(r);
                case "inner_rectangle1":
                    return InnerRect(r);
                case "ellipse":
                    // the ellipse of the same moments, scaled to the same area
                    double row, col, phi, ra, rb;
                    Axes(r, out row, out col, out phi, out ra, out rb);
                    ra = Math.Max(ra, 0.5); rb = Math.Max(rb, 0.5);
                    double k = Math.Sqrt(r.Area / (Math.PI * ra * rb));
                    HOperatorSet.GenEllipse(out o, row, col, phi, ra * k, rb * k);
                    return o.Region(0);
                // Types that the library knows but this stub lacks, such as 'inner_circle', end
                // here with an exception.
                default:
                    throw new CalculatorException("ShapeTrans: unknown type '" + type + "'");
            }
        }

        /// <summary>Convex hull of the pixel centres, counterclockwise in (row, column) order.</summary>
        public static List<P> Hull(Region r)
        {
            P[] a = r.Runs.SelectMany(u => new[] { new P(u.Row, u.C1), new P(u.Row, u.C2) }).Distinct()
                .OrderBy(p => p.R).ThenBy(p => p.C).ToArray();
            if (a.Length < 3) return a.ToList();
            Func<P, P, P, double> cross = (o, p, q) => (p.R - o.R) * (q.C - o.C) - (p.C - o.C) * (q.R - o.R);
            P[] h = new P[2 * a.Length];
            int k = 0;
            for (int i = 0; i < a.Length; i++)
            {
                while (k >= 2 && cross(h[k - 2], h[k - 1], a[i]) <= 0) k--;
                h[k++] = a[i];
            }
            for (int i = a.Length - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && cross(h[k - 2], h[k - 1], a[i]) <= 0) k--;
                h[k++] = a[i];
            }
            return h.Take(k - 1).ToList();
        }

        public static Region Convex(Region r)
        {
            List<P> h = Hull(r);
            return h.Count == 0 ? r : Region.Polygon(h.Select(p => p.R).ToArray(), h.Select(p => p.C).ToArray());
        }

        /// <summary>The smallest circle around the pixel centres: row, column, radius.</summary>
        public static double[] OuterCircle(Region r)
        {
            List<P> p = Hull(r);
            if (p.Count == 0) return new double[3];
            Random rnd = new Random(1);
            p = p.OrderBy(x => rnd.Next()).ToList();
            double cr = p[0].R, cc = p[0].C, rad = 0;
            Func<P, bool> outside = q => (q.R - cr) * (q.R - cr) + (q.C - cc) * (q.C - cc) > rad * rad + 1e-7;
            for (int i = 1; i < p.Count; i++)
            {
                if (!outside(p[i])) continue;
                cr = p[i].R; cc = p[i].C; rad = 0;
                for (int j = 0; j < i; j++)
                {
                    if (!outside(p[j])) continue;
                    cr = (p[i].R + p[j].R) / 2; cc = (p[i].C + p[j].C) / 2;
                    rad = Math.Sqrt((p[i].R - cr) * (p[i].R - cr) + (p[i].C - cc) * (p[i].C - cc));
                    for (int k = 0; k < j; k++)
                    {
                        if (!outside(p[k])) continue;
                        // circumcircle, in coordinates relative to p[i]
                        double br = p[j].R - p[i].R, bc = p[j].C - p[i].C, qr = p[k].R - p[i].R, qc = p[k].C - p[i].C;
                        double d = 2 * (br * qc - bc * qr);
                        if (Math.Abs(d) < 1e-12) continue;
                        double b2 = br * br + bc * bc, q2 = qr * qr + qc * qc;
                        double ur = (qc * b2 - bc * q2) / d, uc = (br * q2 - qr * b2) / d;
                        cr = p[i].R + ur; cc = p[i].C + uc; rad = Math.Sqrt(ur * ur + uc * uc);
                    }
                }
            }
            rad = p.Max(q => Math.Sqrt((q.R - cr) * (q.R - cr) + (q.C - cc) * (q.C - cc)));
            return new[] { cr, cc, rad };
        }

        /// <summary>The smallest rectangle of any orientation around the pixel centres: row, column, phi in
        /// (-pi/2, pi/2], half lengths (length1 >= length2).</summary>
        public static double[] Rect2(Region r)
        {
            List<P> h = Hull(r);
            if (h.Count == 0) return new double[5];
            // x = column, y = -row, so that angles run counterclockwise on screen
            double best = double.MaxValue;
            double[] res = { h[0].R, h[0].C, 0, 0, 0 };
            for (int i = 0; i < h.Count; i++)
            {
                P a = h[i], b = h[(i + 1) % h.Count];
                double ex = b.C - a.C, ey = a.R - b.R, len = Math.Sqrt(ex * ex + ey * ey);
                if (len == 0) continue;
                ex /= len; ey /= len;
                double e1 = double.MaxValue, e2 = double.MinValue, n1 = double.MaxValue, n2 = double.MinValue;
                foreach (P q in h)
                {
                    double u = q.C * ex - q.R * ey, v = -q.C * ey - q.R * ex;
                    e1 = Math.Min(e1, u); e2 = Math.Max(e2, u); n1 = Math.Min(n1, v); n2 = Math.Max(n2, v);
                }
                double area = (e2 - e1) * (n2 - n1);
                if (area >= best - 1e-9) continue;
                best = area;
                double me = (e1 + e2) / 2, mn = (n1 + n2) / 2, le = (e2 - e1) / 2, ln = (n2 - n1) / 2;
                double x = me * ex - mn * ey, y = me * ey + mn * ex;
                double phi = le >= ln ? Math.Atan2(ey, ex) : Math.Atan2(ex, -ey);
                while (phi > Math.PI / 2 + 1e-12) phi -= Math.PI;
                while (phi <= -Math.PI / 2 + 1e-12) phi += Math.PI;
                res = new[] { -y, x, phi, Math.Max(le, ln), Math.Min(le, ln) };
            }
            return res;
        }

        /// <summary>The largest axis-parallel rectangle inside the region.</summary>
        public static Region InnerRect(Region r)
        {
            int r0, c0, w, h;
            bool[] m = r.ToMask(0, out r0, out c0, out w, out h);
            int[] ht = new int[w + 1];
            long best = 0;
            int[] box = { 0, 0, -1, -1 };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++) ht[x] = m[y * w + x] ? ht[x] + 1 : 0;
                Stack<int> st = new Stack<int>();
                for (int x = 0; x <= w; x++)
                {
                    while (st.Count > 0 && ht[st.Peek()] >= ht[x])
                    {
                        int hh = ht[st.Pop()], left = st.Count == 0 ? 0 : st.Peek() + 1;
                        if ((long)hh * (x - left) > best) { best = (long)hh * (x - left); box = new[] { y - hh + 1, left, y, x - 1 }; }
                    }
                    st.Push(x);
                }
            }
            return best == 0 ? Region.Empty : Region.Rect(box[0] + r0, box[1] + c0, box[2] + r0, box[3] + c0);
        }

        /// <summary>Second central moments per pixel (rows m20, columns m02, mixed m11).</summary>
        static void Moments(Region r, out double row, out double col, out double m20, out double m02, out double m11)
        {
            r.Center(out row, out col);
            double a = r.Area, s20 = 0, s02 = 0, s11 = 0;
            foreach (Run u in r.Runs)
            {
                double n = u.C2 - u.C1 + 1, dr = u.Row - row, d1 = u.C1 - col;
                s20 += n * dr * dr;
                s02 += n * d1 * d1 + d1 * n * (n - 1) + (n - 1) * n * (2 * n - 1) / 6;
                s11 += dr * (n * d1 + n * (n - 1) / 2);
            }
            m20 = a == 0 ? 0 : s20 / a; m02 = a == 0 ? 0 : s02 / a; m11 = a == 0 ? 0 : s11 / a;
            double eps = 1e-9 * (m20 + m02);
            if (Math.Abs(m11) < eps) m11 = 0;
            if (Math.Abs(m20 - m02) < eps) m02 = m20;
        }

        /// <summary>Centre, orientation (-pi/2, pi/2] and radii of the ellipse with the same moments.</summary>
        public static void Axes(Region r, out double row, out double col, out double phi, out double ra, out double rb)
        {
            double m20, m02, m11;
            Moments(r, out row, out col, out m20, out m02, out m11);
            double s = Math.Sqrt((m20 - m02) * (m20 - m02) + 4 * m11 * m11);
            ra = Math.Sqrt(2 * (m20 + m02 + s)); rb = Math.Sqrt(Math.Max(0, 2 * (m20 + m02 - s)));
            phi = -0.5 * Math.Atan2(2 * m11, m02 - m20);
            if (phi <= -Math.PI / 2) phi += Math.PI;
        }

        public static double Circularity(Region r)
        {
            if (r.IsEmpty) return 0;
            double row, col;
            r.Center(out row, out col);
            double max2 = Hull(r).Max(p => (p.R - row) * (p.R - row) + (p.C - col) * (p.C - col));
            return max2 == 0 ? 1 : Math.Min(1, r.Area / (max2 * Math.PI));
        }

        /// <summary>1 - |region xor R| / |R| for the rectangle R of the same moments (pixels taken as unit squares).</summary>
        public static double Rectangularity(Region r)
        {
            if (r.IsEmpty) return 0;
            double row, col, phi, ra, rb;
            Axes(r, out row, out col, out phi, out ra, out rb);
            // a uniform rectangle of half length L has variance L^2 / 3; a pixel adds 1/12
            double l1 = Math.Sqrt(3 * (ra * ra / 4 + 1.0 / 12)) - 0.5, l2 = Math.Sqrt(3 * (rb * rb / 4 + 1.0 / 12)) - 0.5;
            HObject o;
            HOperatorSet.GenRectangle2(out o, row, col, phi, Math.Max(0, l1), Math.Max(0, l2));
            Region rect = o.Region(0);
            double diff = r.Subtract(rect).Area + rect.Subtract(r).Area;
            return Math.Max(0, 1 - diff / rect.Area);
        }

        public static double Convexity(Region r)
        {
            return r.IsEmpty ? 0 : (double)r.Area / Convex(r).Area;
        }

        public static double OuterRadius(Region r)
        {
            return OuterCircle(r)[2];
        }

        /// <summary>1 - sigma / mean of the distances of the border pixels from the centre.</summary>
        public static double Roundness(Region r)
        {
            if (r.IsEmpty) return 0;
            double row, col;
            r.Center(out row, out col);
            double[] d = Border(r).Pixels().Select(p => Math.Sqrt((p.Key - row) * (p.Key - row) + (p.Value - col) * (p.Value - col))).ToArray();
            double mean = d.Average(), sigma = Math.Sqrt(d.Average(x => (x - mean) * (x - mean)));
            return mean == 0 ? 0 : 1 - sigma / mean;
        }

        /// <summary>max(1, L^2 / (4 pi area)) with L the length of the outer contours.</summary>
        public static double Compactness(Region r)
        {
            if (r.IsEmpty) return 0;
            double len = 0;
            foreach (Region comp in r.Components(true))
            {
                Xld x = BasicGeometry.OuterBorder(comp);
                for (int i = 1; i < x.Count; i++) len += Math.Sqrt(Math.Pow(x.Rows[i] - x.Rows[i - 1], 2) + Math.Pow(x.Cols[i] - x.Cols[i - 1], 2));
            }
            return Math.Max(1, len * len / (4 * Math.PI * r.Area));
        }

        /// <summary>pi Ra Rb / area for the ellipse of the same moments.</summary>
        public static double Bulkiness(Region r)
        {
            if (r.IsEmpty) return 0;
            double row, col, phi, ra, rb;
            Axes(r, out row, out col, out phi, out ra, out rb);
            return Math.PI * ra * rb / r.Area;
        }

        public static Region PaintArea(HObject region, HTuple type, string op)
        {
            BasicArgs.Check(region, op);
            string t = BasicArgs.Str(type, op);
            if (t != "fill" && t != "margin") throw new CalculatorException(op + ": Type must be 'fill' or 'margin'");
            return BasicGeometry.UnionAll(region.Regions().Select(r => t == "fill" ? r : Border(r)));
        }

        /// <summary>Sets the region's pixels inside the image to the value (one, or one per channel).</summary>
        public static void Paint(Img img, Region reg, double[] g)
        {
            if (g.Length != 1 && g.Length != img.Channels.Length)
                throw new CalculatorException("PaintRegion: one grey value or one per channel expected, got " + g.Length);
            foreach (Run u in reg.Intersect(Region.Rect(0, 0, img.Height - 1, img.Width - 1)).Runs)
                for (int k = 0; k < img.Channels.Length; k++)
                    for (int c = u.C1; c <= u.C2; c++) img.Channels[k][u.Row * img.Width + c] = img.Fit(g.Length == 1 ? g[0] : g[k]);
        }
    }
}
