// Stand-in for the outside image library's image operators (grey-value arithmetic, filters, thresholds,
// colour channels), written for this project. What it simplifies:
// - Filters read neighbours outside the domain and mirror at the image border; point operators and
//   thresholds work inside the domain (other pixels of a new image are 0).
// - AddImage/SubImage/AbsDiffImage apply a one-channel second image to every channel of the first; the
//   result's domain is the intersection of both domains.
// - SobelAmp knows 'sum_abs' (sizes above 3 first smooth with a binomial mask of size Size-2);
//   BinaryThreshold knows 'max_separability' (Otsu); TransFromRgb knows 'hsv'; FastThreshold is Threshold.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        /// <summary>
        /// Grey-value operators on HObject images. Each operator reads its tuple arguments through
        /// BasicArgs, then ImageOps.Imgs or Map hands each image of the input to a per-image
        /// function, and HObject.FromImages collects the results in input order. Point operators
        /// build their output with ImageOps.Point, which writes only the domain's runs and passes
        /// each value through Fit: byte values are rounded and clipped to 0..255, int2 values are
        /// rounded and clipped to its range, and other types are left unchanged. Filters go through
        /// ImageOps.Filtered, which computes over the whole array and keeps the input domain.
        /// Thresholds turn per-index tests into one-pixel runs through ImageOps.Select and wrap
        /// them with HObject.FromRegions.
        /// </summary>
        public static void ScaleImage(HObject image, out HObject imageScaled, HTuple mult, HTuple add)
        {
            double m = BasicArgs.Dbl(mult, "ScaleImage"), a = BasicArgs.Dbl(add, "ScaleImage");
            imageScaled = ImageOps.Map(image, "ScaleImage", i => ImageOps.Point(i, (c, k, g) => g * m + a));
        }

        /// <summary>The domain's grey range (over all channels) is stretched to 0..255; the result is byte.</summary>
        public static void ScaleImageMax(HObject image, out HObject imageScaleMax)
        {
            imageScaleMax = ImageOps.Map(image, "ScaleImageMax", i =>
            {
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (double[] ch in i.Channels)
                    foreach (Run r in i.Inside.Runs)
                        for (int c = r.C1; c <= r.C2; c++) { double g = ch[r.Row * i.Width + c]; lo = Math.Min(lo, g); hi = Math.Max(hi, g); }
                double f = hi > lo ? 255 / (hi - lo) : 1;
                return ImageOps.Point(i.Blank(-1, "byte"), (c, k, g) => (i.Channels[c][k] - lo) * f);
            });
        }

        public static void Emphasize(HObject image, out HObject imageEmphasize, HTuple maskWidth, HTuple maskHeight, HTuple factor)
        {
            imageEmphasize = ImageOps.WithMean(image, "Emphasize", maskWidth, maskHeight, factor, (g, m, f) => BasicArgs.Round((g - m) * f) + g);
        }

        public static void Illuminate(HObject image, out HObject imageIlluminate, HTuple maskWidth, HTuple maskHeight, HTuple factor)
        {
            imageIlluminate = ImageOps.WithMean(image, "Illuminate", maskWidth, maskHeight, factor, (g, m, f) => BasicArgs.Round((127 - m) * f + g));
        }

        public static void MeanImage(HObject image, out HObject imageMean, HTuple maskWidth, HTuple maskHeight)
        {
            int w = BasicArgs.Int(maskWidth, "MeanImage"), h = BasicArgs.Int(maskHeight, "MeanImage");
            imageMean = ImageOps.Map(image, "MeanImage", i => ImageOps.Filtered(i, i.Type, ch => ImageOps.Mean(ch, i.Width, i.Height, w, h)));
        }

        /// <summary>gauss(sigma1) - gauss(sigma2) with Marr's sigma1 = Sigma / sqrt(-2 ln(1/k) / (k^2 - 1)),
        /// sigma2 = sigma1 / k; the result is int2.</summary>
        public static void DiffOfGauss(HObject image, out HObject diffOfGauss, HTuple sigma, HTuple sigFactor)
        {
            double s = BasicArgs.Dbl(sigma, "DiffOfGauss"), k = BasicArgs.Dbl(sigFactor, "DiffOfGauss");
            if (s <= 0 || k <= 0 || k == 1) throw new CalculatorException("DiffOfGauss: wrong Sigma or SigFactor");
            double s1 = s / Math.Sqrt(-2 * Math.Log(1 / k) / (k * k - 1)), s2 = s1 / k;
            double[] k1 = ImageOps.Gauss(s1), k2 = ImageOps.Gauss(s2);
            diffOfGauss = ImageOps.Map(image, "DiffOfGauss", i => ImageOps.Filtered(i, "int2", ch =>
            {
                double[] a = ImageOps.Convolve(ch, i.Width, i.Height, k1, k1), b = ImageOps.Convolve(ch, i.Width, i.Height, k2, k2);
                return a.Select((v, n) => v - b[n]).ToArray();
            }));
        }

        public static void SobelAmp(HObject image, out HObject edgeAmplitude, HTuple filterType, HTuple size)
        {
            string type = BasicArgs.Str(filterType, "SobelAmp");
            int n = BasicArgs.Int(size, "SobelAmp");
            if (type != "sum_abs") throw CalculatorException.NotYet("SobelAmp filter type '" + type + "'");
            if (n < 3 || n % 2 == 0) throw new CalculatorException("SobelAmp: Size must be odd and at least 3");
            double[] smooth = ImageOps.Binomial(n - 2);
            edgeAmplitude = ImageOps.Map(image, "SobelAmp", i => ImageOps.Filtered(i, i.Type, ch =>
            {
                int W = i.Width, H = i.Height;
                double[] s = n > 3 ? ImageOps.Convolve(ch, W, H, smooth, smooth) : ch;
                // a: row above minus row below (1 2 1); b: left column minus right column (1 2 1)
                double[] a = ImageOps.Convolve(s, W, H, new[] { 1.0, 2, 1 }, new[] { 1.0, 0, -1 });
                double[] b = ImageOps.Convolve(s, W, H, new[] { 1.0, 0, -1 }, new[] { 1.0, 2, 1 });
                return a.Select((v, k) => (Math.Abs(v) + Math.Abs(b[k])) / 4).ToArray();
            }));
        }

        /// <summary>Mean m and deviation d over the (odd) mask; v = max(scale*d, abs) for scale >= 0, else
        /// min(scale*d, abs); light: g >= m+v, dark: g <= m-v, equal: between, not_equal: outside.</summary>
        public static void VarThreshold(HObject image, out HObject region, HTuple maskWidth, HTuple maskHeight,
            HTuple stdDevScale, HTuple absThreshold, HTuple lightDark)
        {
            const string op = "VarThreshold";
            int w = BasicArgs.Int(maskWidth, op), h = BasicArgs.Int(maskHeight, op);
            double scale = BasicArgs.Dbl(stdDevScale, op), abs = BasicArgs.Dbl(absThreshold, op);
            string mode = BasicArgs.Str(lightDark, op);
            if (mode != "light" && mode != "dark" && mode != "equal" && mode != "not_equal")
                throw new CalculatorException(op + ": unknown LightDark '" + mode + "'");
            region = HObject.FromRegions(ImageOps.Imgs(image, op).Select(i =>
            {
                double[] g = i.Channels[0];
                double[] m = ImageOps.Mean(g, i.Width, i.Height, w, h);
                double[] m2 = ImageOps.Mean(g.Select(x => x * x).ToArray(), i.Width, i.Height, w, h);
                return ImageOps.Select(i, k =>
                {
                    double d = Math.Sqrt(Math.Max(0, m2[k] - m[k] * m[k])) * scale;
                    double v = scale >= 0 ? Math.Max(d, abs) : Math.Min(d, abs);
                    bool light = g[k] >= m[k] + v, dark = g[k] <= m[k] - v;
                    return mode == "light" ? light : mode == "dark" ? dark : mode == "equal" ? !(g[k] > m[k] + v || g[k] < m[k] - v)
                        : g[k] > m[k] + v || g[k] < m[k] - v;
                });
            }).ToList());
        }

        /// <summary>'max_separability': the threshold t that best separates g &lt; t from g &gt;= t (Otsu);
        /// 'light' selects g &gt;= t, 'dark' g &lt; t.</summary>
        public static void BinaryThreshold(HObject image, out HObject region, HTuple method, HTuple lightDark,
            out HTuple usedThreshold)
        {
            const string op = "BinaryThreshold";
            string m = BasicArgs.Str(method, op), ld = BasicArgs.Str(lightDark, op);
            if (m != "max_separability") throw CalculatorException.NotYet(op + " method '" + m + "'");
            if (ld != "light" && ld != "dark") throw new CalculatorException(op + ": LightDark must be 'light' or 'dark'");
            List<Region> regions = new List<Region>();
            List<long> used = new List<long>();
            foreach (Img i in ImageOps.Imgs(image, op))
            {
                double[] hist = new double[256];
                double n = 0, total = 0;
                foreach (Run r in i.Inside.Runs)
                    for (int c = r.C1; c <= r.C2; c++)
                    {
                        int g = Math.Max(0, Math.Min(255, BasicArgs.Round(i.Channels[0][r.Row * i.Width + c])));
                        hist[g]++; n++; total += g;
                    }
                int best = 1;
                double bestVar = -1, n0 = 0, s0 = 0;
                for (int t = 1; t < 256; t++)
                {
                    n0 += hist[t - 1]; s0 += (t - 1) * hist[t - 1];
                    if (n0 == 0 || n0 == n) continue;
                    double d = s0 / n0 - (total - s0) / (n - n0), v = n0 * (n - n0) * d * d;
                    if (v > bestVar) { bestVar = v; best = t; }
                }
                used.Add(best);
                regions.Add(ImageOps.Select(i, k => (BasicArgs.Round(i.Channels[0][k]) >= best) == (ld == "light")));
            }
            region = HObject.FromRegions(regions);
            usedThreshold = BasicArgs.Tuple(used);
        }

        /// <summary>The same region as Threshold; MinSize only speeds up the library's search.</summary>
        public static void FastThreshold(HObject image, out HObject region, HTuple minGray, HTuple maxGray, HTuple minSize)
        {
            Threshold(image, out region, minGray, maxGray);
        }

        public static void InvertImage(HObject image, out HObject imageInvert)
        {
            imageInvert = ImageOps.Map(image, "InvertImage", i => ImageOps.Point(i, (c, k, g) => i.Type == "byte" ? 255 - g : -g));
        }

        public static void AddImage(HObject image1, HObject image2, out HObject imageResult, HTuple mult, HTuple add)
        {
            double m = BasicArgs.Dbl(mult, "AddImage"), a = BasicArgs.Dbl(add, "AddImage");
            imageResult = ImageOps.Pair(image1, image2, "AddImage", (g1, g2) => (g1 + g2) * m + a);
        }

        public static void SubImage(HObject imageMinuend, HObject imageSubtrahend, out HObject imageSub, HTuple mult, HTuple add)
        {
            double m = BasicArgs.Dbl(mult, "SubImage"), a = BasicArgs.Dbl(add, "SubImage");
            imageSub = ImageOps.Pair(imageMinuend, imageSubtrahend, "SubImage", (g1, g2) => (g1 - g2) * m + a);
        }

        public static void AbsDiffImage(HObject image1, HObject image2, out HObject imageAbsDiff, HTuple mult)
        {
            double m = BasicArgs.Dbl(mult, "AbsDiffImage");
            imageAbsDiff = ImageOps.Pair(image1, image2, "AbsDiffImage", (g1, g2) => Math.Abs(g1 - g2) * m);
        }

        public static void CopyImage(HObject image, out HObject dupImage)
        {
            dupImage = ImageOps.Map(image, "CopyImage", i => i.Copy());
        }

        /// <summary>All channels of all input images, in order, as one image; the domains are intersected.</summary>
        public static void ChannelsToImage(HObject images, out HObject multiChannelImage)
        {
            List<Img> all = ImageOps.Imgs(images, "ChannelsToImage");
            if (all.Count == 0) throw new CalculatorException("ChannelsToImage: no input image");
            multiChannelImage = HObject.Of(ImageOps.Join(all, "ChannelsToImage"));
        }

        /// <summary>0.299 R + 0.587 G + 0.114 B; a one-channel image passes unchanged.</summary>
        public static void Rgb1ToGray(HObject rgbImage, out HObject grayImage)
        {
            grayImage = ImageOps.Map(rgbImage, "Rgb1ToGray", i =>
            {
                if (i.Channels.Length == 1) return i;
                if (i.Channels.Length != 3) throw new CalculatorException("Rgb1ToGray: 1 or 3 channels expected");
                return ImageOps.Point(i.Blank(1), (c, k, g) => 0.299 * i.Channels[0][k] + 0.587 * i.Channels[1][k] + 0.114 * i.Channels[2][k]);
            });
        }

        public static void Decompose3(HObject multiChannelImage, out HObject image1, out HObject image2, out HObject image3)
        {
            List<Img> imgs = ImageOps.Imgs(multiChannelImage, "Decompose3");
            if (imgs.Any(i => i.Channels.Length != 3)) throw new CalculatorException("Decompose3: 3 channels expected");
            Func<int, HObject> part = c => HObject.FromImages(imgs.Select(i => new Img(i.Width, i.Height, new[] { i.Channels[c] }, i.Type, i.Domain)));
            image1 = part(0); image2 = part(1); image3 = part(2);
        }

        public static void Compose3(HObject image1, HObject image2, HObject image3, out HObject multiChannelImage)
        {
            multiChannelImage = HObject.Of(ImageOps.Join(new[] { image1, image2, image3 }.Select(o =>
            {
                List<Img> l = ImageOps.Imgs(o, "Compose3");
                if (l.Count != 1 || l[0].Channels.Length != 1) throw new CalculatorException("Compose3: one single-channel image per input expected");
                return l[0];
            }).ToList(), "Compose3"));
        }

        /// <summary>'hsv' for byte images: H (0..2 pi) mapped to 0..255, S (0..1) to 0..255, V = max(R, G, B).</summary>
        public static void TransFromRgb(HObject imageRed, HObject imageGreen, HObject imageBlue,
            out HObject imageResult1, out HObject imageResult2, out HObject imageResult3, HTuple colorSpace)
        {
            const string op = "TransFromRgb";
            string space = BasicArgs.Str(colorSpace, op);
            if (space != "hsv") throw CalculatorException.NotYet(op + " colour space '" + space + "'");
            List<Img> r = ImageOps.Imgs(imageRed, op), g = ImageOps.Imgs(imageGreen, op), b = ImageOps.Imgs(imageBlue, op);
            if (r.Count != g.Count || r.Count != b.Count) throw new CalculatorException(op + ": different numbers of images");
            List<Img> h = new List<Img>(), s = new List<Img>(), v = new List<Img>();
            for (int n = 0; n < r.Count; n++)
            {
                Img rgb = ImageOps.Join(new List<Img> { r[n], g[n], b[n] }, op), one = rgb.Blank(1);
                double top = rgb.Type == "byte" ? 255 : 1;
                Func<int, int, double> hsv = (part, k) =>
                {
                    double R = rgb.Channels[0][k] / top, G = rgb.Channels[1][k] / top, B = rgb.Channels[2][k] / top;
                    double max = Math.Max(R, Math.Max(G, B)), d = max - Math.Min(R, Math.Min(G, B)), hue = 0;
                    if (part == 2) return max * top;
                    if (part == 1) return max > 0 ? d / max * top : 0;
                    if (d > 0) hue = R == max ? (G - B) / d : G == max ? 2 + (B - R) / d : 4 + (R - G) / d;
                    return (hue < 0 ? hue + 6 : hue) / 6 * (top == 255 ? 255 : 2 * Math.PI);
                };
                Img hi = ImageOps.Point(one, (c, k, x) => hsv(0, k)), si = ImageOps.Point(one, (c, k, x) => hsv(1, k));
                Img vi = ImageOps.Point(one, (c, k, x) => hsv(2, k));
                h.Add(hi); s.Add(si); v.Add(vi);
            }
            imageResult1 = HObject.FromImages(h); imageResult2 = HObject.FromImages(s); imageResult3 = HObject.FromImages(v);
        }

        /// <summary>The rectangle, clipped to the image, as a new image with a full domain.</summary>
        public static void CropRectangle1(HObject image, out HObject imagePart, HTuple row1, HTuple column1,
            HTuple row2, HTuple column2)
        {
            const string op = "CropRectangle1";
            int r1 = Math.Max(0, BasicArgs.Int(row1, op)), c1 = Math.Max(0, BasicArgs.Int(column1, op));
            int r2I = BasicArgs.Int(row2, op), c2I = BasicArgs.Int(column2, op);
            imagePart = ImageOps.Map(image, op, i =>
            {
                int r2 = Math.Min(i.Height - 1, r2I), c2 = Math.Min(i.Width - 1, c2I), w = c2 - c1 + 1, h = r2 - r1 + 1;
                if (w <= 0 || h <= 0) throw new CalculatorException(op + ": the rectangle lies outside the image");
                Img res = new Img(w, h, i.Channels.Length, i.Type);
                for (int c = 0; c < i.Channels.Length; c++)
                    for (int y = 0; y < h; y++) Array.Copy(i.Channels[c], (y + r1) * i.Width + c1, res.Channels[c], y * w, w);
                return res;
            });
        }

        /// <summary>Counterclockwise by Phi degrees about the image centre; same size (width and height swap for
        /// 90 and 270 degrees); the input domain is taken as the full image.</summary>
        public static void RotateImage(HObject image, out HObject imageRotate, HTuple phi, HTuple interpolation)
        {
            const string op = "RotateImage";
            double deg = BasicArgs.Dbl(phi, op);
            // Only 'nearest_neighbor' is told apart here. Any other string, including one outside
            // the library's list of interpolation modes, takes the same non-nearest path without a
            // check, whereas the library rejects values it does not know.
            bool nearest = BasicArgs.Str(interpolation, op) == "nearest_neighbor";
            double turns = ((deg % 360) + 360) % 360 / 90;
            imageRotate = ImageOps.Map(image, op, i =>
            {
                Img full = i.WithDomain(Region.Rect(0, 0, i.Height - 1, i.Width - 1));
                if (Math.Abs(turns - Math.Round(turns)) < 1e-9)
                {
                    for (int t = 0; t < (int)Math.Round(turns) % 4; t++) full = ImageOps.Quarter(full);
                    return full;
                }
                double a = deg * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a), cr = i.Height / 2.0, cc = i.Width / 2.0;
                double[] m = { cos, -sin, cr - cos * cr + sin * cc, sin, cos, cc - sin * cr - cos * cc };
                return BasicAffine.TransImage(full, m, nearest, false, op);
            });
        }
    }

    /// <summary>Helpers of the image operators.</summary>
    internal static class ImageOps
    {
        public static List<Img> Imgs(HObject o, string op)
        {
            BasicArgs.Check(o, op);
            return o.Images().Select(ImageFrame.Note).ToList();
        }

        public static HObject Map(HObject o, string op, Func<Img, Img> f)
        {
            return HObject.FromImages(Imgs(o, op).Select(f).ToList());
        }

        /// <summary>A new image like 'like' whose domain pixels are f(channel, index, grey value of like), fitted
        /// to its type.</summary>
        public static Img Point(Img like, Func<int, int, double, double> f)
        {
            Img res = new Img(like.Width, like.Height, like.Channels.Length, like.Type) { Domain = like.Domain };
            Region inside = like.Inside;
            for (int c = 0; c < res.Channels.Length; c++)
                foreach (Run r in inside.Runs)
                    for (int x = r.C1, k = r.Row * like.Width + r.C1; x <= r.C2; x++, k++)
                        res.Channels[c][k] = Fit(res.Type, f(c, k, like.Channels[c][k]));
            return res;
        }

        /// <summary>f(grey value, mean over the mask, factor) for every channel.</summary>
        public static HObject WithMean(HObject image, string op, HTuple maskWidth, HTuple maskHeight, HTuple factor,
            Func<double, double, double, double> f)
        {
            int w = BasicArgs.Int(maskWidth, op), h = BasicArgs.Int(maskHeight, op);
            double fac = BasicArgs.Dbl(factor, op);
            return Map(image, op, i =>
            {
                double[][] mean = i.Channels.Select(ch => Mean(ch, i.Width, i.Height, w, h)).ToArray();
                return Point(i, (c, k, g) => f(g, mean[c][k], fac));
            });
        }

        /// <summary>Each channel filtered over the whole image; the domain is kept.</summary>
        public static Img Filtered(Img i, string type, Func<double[], double[]> f)
        {
            return new Img(i.Width, i.Height, i.Channels.Select(ch => f(ch).Select(v => Fit(type, v)).ToArray()).ToArray(), type, i.Domain);
        }

        public static double Fit(string type, double v)
        {
            if (type == "byte") return v < 0 ? 0 : v > 255 ? 255 : Math.Round(v);
            if (type == "int2") return Math.Max(-32768, Math.Min(32767, Math.Round(v)));
            return v;
        }

        /// <summary>The domain pixels (by index) for which keep is true.</summary>
        public static Region Select(Img i, Func<int, bool> keep)
        {
            List<Run> runs = new List<Run>();
            foreach (Run r in i.Inside.Runs)
                for (int c = r.C1; c <= r.C2; c++)
                    if (keep(r.Row * i.Width + c)) runs.Add(new Run(r.Row, c, c));
            return new Region(runs);
        }

        /// <summary>Pixel-wise f of image pairs (one second image may serve all, one second channel all channels).</summary>
        public static HObject Pair(HObject o1, HObject o2, string op, Func<double, double, double> f)
        {
            List<Img> a = Imgs(o1, op), b = Imgs(o2, op);
            if (b.Count != a.Count && b.Count != 1) throw new CalculatorException(op + ": different numbers of images");
            return HObject.FromImages(a.Select((i, n) =>
            {
                Img j = b[b.Count == 1 ? 0 : n];
                if (i.Width != j.Width || i.Height != j.Height) throw new CalculatorException(op + ": the images differ in size");
                if (j.Channels.Length != 1 && j.Channels.Length != i.Channels.Length)
                    throw new CalculatorException(op + ": the images differ in their number of channels");
                return Point(i.WithDomain(i.Domain.Intersect(j.Domain)), (c, k, g) => f(g, j.Channels[j.Channels.Length == 1 ? 0 : c][k]));
            }).ToList());
        }

        /// <summary>The channels of all images as one image of the first one's type; domains intersected.</summary>
        public static Img Join(IList<Img> imgs, string op)
        {
            Img first = imgs[0];
            if (imgs.Any(i => i.Width != first.Width || i.Height != first.Height))
                throw new CalculatorException(op + ": the images differ in size");
            Region dom = imgs.Aggregate(first.Domain, (d, i) => d.Intersect(i.Domain));
            return new Img(first.Width, first.Height, imgs.SelectMany(i => i.Channels).ToArray(), first.Type, dom);
        }

        /// <summary>Rotation by 90 degrees counterclockwise: (r, c) goes to (W-1-c, r).</summary>
        public static Img Quarter(Img i)
        {
            int W = i.Width, H = i.Height;
            Img res = new Img(H, W, i.Channels.Length, i.Type);
            for (int c = 0; c < i.Channels.Length; c++)
                for (int r = 0; r < H; r++)
                    for (int x = 0; x < W; x++) res.Channels[c][(W - 1 - x) * H + r] = i.Channels[c][r * W + x];
            return res;
        }

        /// <summary>Index reflected at the borders (edge pixel repeated).</summary>
        static int Mirror(int i, int n)
        {
            if (n == 1) return 0;
            i %= 2 * n;
            if (i < 0) i += 2 * n;
            return i < n ? i : 2 * n - 1 - i;
        }

        /// <summary>Mean over a w x h mask (even sizes widened to odd), by running sums.</summary>
        public static double[] Mean(double[] src, int W, int H, int w, int h)
        {
            if (w < 1 || h < 1) throw new CalculatorException("mask size must be at least 1");
            int rx = w / 2, ry = h / 2;
            double[] tmp = new double[W * H], res = new double[W * H];
            for (int y = 0; y < H; y++)
            {
                double s = 0;
                for (int x = -rx; x <= rx; x++) s += src[y * W + Mirror(x, W)];
                for (int x = 0; x < W; x++)
                {
                    tmp[y * W + x] = s;
                    s += src[y * W + Mirror(x + rx + 1, W)] - src[y * W + Mirror(x - rx, W)];
                }
            }
            double n = (2 * rx + 1) * (2 * ry + 1);
            for (int x = 0; x < W; x++)
            {
                double s = 0;
                for (int y = -ry; y <= ry; y++) s += tmp[Mirror(y, H) * W + x];
                for (int y = 0; y < H; y++)
                {
                    res[y * W + x] = s / n;
                    s += tmp[Mirror(y + ry + 1, H) * W + x] - tmp[Mirror(y - ry, H) * W + x];
                }
            }
            return res;
        }

        /// <summary>Separable correlation: kx along rows (columns c-r..c+r), ky along columns; mirrored border.</summary>
        public static double[] Convolve(double[] src, int W, int H, double[] kx, double[] ky)
        {
            int rx = kx.Length / 2, ry = ky.Length / 2;
            double[] tmp = new double[W * H], res = new double[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    double s = 0;
                    for (int j = 0; j < kx.Length; j++) s += kx[j] * src[y * W + Mirror(x + j - rx, W)];
                    tmp[y * W + x] = s;
                }
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    double s = 0;
                    for (int j = 0; j < ky.Length; j++) s += ky[j] * tmp[Mirror(y + j - ry, H) * W + x];
                    res[y * W + x] = s;
                }
            return res;
        }

        /// <summary>Normalised Gaussian mask of radius ceil(3 sigma).</summary>
        public static double[] Gauss(double sigma)
        {
            int r = (int)Math.Ceiling(3 * sigma);
            double[] k = Enumerable.Range(-r, 2 * r + 1).Select(x => Math.Exp(-x * x / (2 * sigma * sigma))).ToArray();
            double sum = k.Sum();
            return k.Select(v => v / sum).ToArray();
        }

        /// <summary>Normalised binomial mask of n entries.</summary>
        public static double[] Binomial(int n)
        {
            double[] k = { 1 };
            for (int i = 1; i < n; i++) k = Enumerable.Range(0, k.Length + 1).Select(j => (j > 0 ? k[j - 1] : 0) + (j < k.Length ? k[j] : 0)).ToArray();
            double sum = k.Sum();
            return k.Select(v => v / sum).ToArray();
        }
    }
}
