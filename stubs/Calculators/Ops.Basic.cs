// Stand-in for the outside image library's basic operators, written for this project: image files and
// pixel pointers, object tuples, region and XLD creation, region set operations, threshold, connection,
// simple region features, 2D homogeneous matrices and affine transformations, a few tuple operators.
// What it simplifies:
// - Regions are not clipped to an image size; Complement uses the largest image this stand-in has
//   processed so far (512 x 512 before any image), as the library does with 'clip_region' = 'true'.
// - AffineTransRegion / AffineTransImage sample pixel centres (nearest neighbour for regions, bilinear or
//   nearest neighbour for images), with the library's convention for regions and images that the
//   transformation origin is the upper left corner of the upper left pixel.
// - SelectShape knows the features area, row, column, width, height, row1, column1, row2, column2 and, through
//   the region operators (Ops.Region.cs), circularity, rectangularity, convexity, outer_radius, roundness,
//   compactness and bulkiness; other feature names throw CalculatorException.NotYet.
// - GenContourRegionXld knows the mode "border" (outer boundary through the boundary pixel centres).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        // ------------------------------------------------------------------ image files and pointers

        public static void ReadImage(out HObject image, HTuple fileName)
        {
            List<Img> images = new List<Img>();
            foreach (string name in BasicArgs.Strings(fileName, "ReadImage"))
                images.Add(ImageFrame.Note(BasicImageFiles.Read(name)));
            image = HObject.FromImages(images);
        }

        public static void WriteImage(HObject image, HTuple format, HTuple fillColor, HTuple fileName)
        {
            BasicArgs.Check(image, "WriteImage");
            if (image.CountObj() != 1)
                throw new CalculatorException("WriteImage: exactly one image expected, got " + image.CountObj());
            // FillColor is never read here, so every pixel of the image is written as stored; the
            // library uses FillColor for the pixels outside the image domain.
            BasicImageFiles.Write(image.Image(0), BasicArgs.Str(format, "WriteImage"), BasicArgs.Str(fileName, "WriteImage"));
        }

        public static void GenImage1(out HObject image, HTuple type, HTuple width, HTuple height, HTuple pixelPointer)
        {
            string t = BasicArgs.Str(type, "GenImage1");
            int w = BasicArgs.Int(width, "GenImage1"), h = BasicArgs.Int(height, "GenImage1");
            if (w <= 0 || h <= 0) throw new CalculatorException("GenImage1: wrong image size " + w + " x " + h);
            // Only 'byte' is accepted, whereas the library's operator also builds images of other
            // pixel types such as int1, uint2 and real.
            if (t != "byte") throw new CalculatorException("GenImage1: image type '" + t + "' is not supported (only 'byte')");
            IntPtr ptr = BasicArgs.Pointer(pixelPointer, "GenImage1");
            byte[] buf = new byte[w * h];
            Marshal.Copy(ptr, buf, 0, buf.Length);
            Img img = new Img(w, h, 1, "byte");
            double[] ch = img.Channels[0];
            for (int i = 0; i < buf.Length; i++) ch[i] = buf[i];
            image = HObject.Of(ImageFrame.Note(img));
        }

        public static void GenImageInterleaved(out HObject imageRGB, HTuple pixelPointer, HTuple colorFormat,
            HTuple originalWidth, HTuple originalHeight, HTuple alignment, HTuple type, HTuple imageWidth,
            HTuple imageHeight, HTuple startRow, HTuple startColumn, HTuple bitsPerChannel, HTuple bitShift)
        {
            const string op = "GenImageInterleaved";
            IntPtr ptr = BasicArgs.Pointer(pixelPointer, op);
            string fmt = BasicArgs.Str(colorFormat, op);
            int ow = BasicArgs.Int(originalWidth, op), oh = BasicArgs.Int(originalHeight, op);
            int align = BasicArgs.Int(alignment, op);
            string t = BasicArgs.Str(type, op);
            int iw = BasicArgs.Int(imageWidth, op), ih = BasicArgs.Int(imageHeight, op);
            int sr = BasicArgs.Int(startRow, op), sc = BasicArgs.Int(startColumn, op);
            int bits = BasicArgs.Int(bitsPerChannel, op), shift = BasicArgs.Int(bitShift, op);
            if (ow <= 0 || oh <= 0) throw new CalculatorException(op + ": wrong original size " + ow + " x " + oh);
            if (iw <= 0) iw = ow - sc;
            if (ih <= 0) ih = oh - sr;
            if (sr < 0 || sc < 0 || iw <= 0 || ih <= 0 || sr + ih > oh || sc + iw > ow)
                throw new CalculatorException(op + ": the image part lies outside the original image");
            if (t != "byte" && t != "uint2")
                throw new CalculatorException(op + ": image type '" + t + "' is not supported (only 'byte', 'uint2')");

            int bpp;
            switch (fmt)
            {
                case "bgr": case "rgb": bpp = 3; break;
                case "bgrx": case "rgbx": bpp = 4; break;
                case "bgr555": case "bgr5551": case "bgr565": bpp = 2; break;
                case "bgr48": bpp = 6; break;
                case "bgr64": case "bgrx64": bpp = 8; break;
                default: throw new CalculatorException(op + ": colour format '" + fmt + "' is not supported");
            }
            bool wide = bpp >= 6;
            if (bits <= 0) bits = wide ? 16 : 8;
            // Each line is padded to a multiple of Alignment bytes; 0, 1 and -1 mean packed lines.
            long rowBytes = (long)ow * bpp;
            if (align > 1) rowBytes = (rowBytes + align - 1) / align * align;
            long total = rowBytes * (oh - 1) + (long)ow * bpp;
            byte[] buf = new byte[total];
            Marshal.Copy(ptr, buf, 0, buf.Length);

            Img img = new Img(iw, ih, 3, t);
            double[] R = img.Channels[0], G = img.Channels[1], B = img.Channels[2];
            for (int y = 0; y < ih; y++)
            {
                long line = (sr + y) * rowBytes;
                for (int x = 0; x < iw; x++)
                {
                    long o = line + (long)(sc + x) * bpp;
                    int i = y * iw + x;
                    double r, g, b;
                    if (bpp == 3 || bpp == 4)
                    {
                        bool bgrOrder = fmt.StartsWith("bgr");
                        b = buf[bgrOrder ? o : o + 2]; g = buf[o + 1]; r = buf[bgrOrder ? o + 2 : o];
                    }
                    else if (bpp == 2)
                    {
                        // The documented bit patterns, most significant bit first, of the 16-bit word.
                        int wv = buf[o] | (buf[o + 1] << 8);
                        int rb, gb, bb, gmax = 31;
                        if (fmt == "bgr555") { bb = (wv >> 10) & 31; gb = (wv >> 5) & 31; rb = wv & 31; }
                        else if (fmt == "bgr5551") { bb = (wv >> 11) & 31; gb = (wv >> 6) & 31; rb = (wv >> 1) & 31; }
                        else { bb = (wv >> 11) & 31; gb = (wv >> 5) & 63; rb = wv & 31; gmax = 63; }
                        r = Math.Round(rb * 255.0 / 31); g = Math.Round(gb * 255.0 / gmax); b = Math.Round(bb * 255.0 / 31);
                        if (t == "uint2") { r = rb; g = gb; b = bb; }
                    }
                    else
                    {
                        int vb = buf[o] | (buf[o + 1] << 8), vg = buf[o + 2] | (buf[o + 3] << 8), vr = buf[o + 4] | (buf[o + 5] << 8);
                        int mask = bits >= 16 ? 0xFFFF : (1 << bits) - 1;
                        vb = (vb >> shift) & mask; vg = (vg >> shift) & mask; vr = (vr >> shift) & mask;
                        if (t == "byte" && bits > 8) { vb >>= bits - 8; vg >>= bits - 8; vr >>= bits - 8; }
                        r = vr; g = vg; b = vb;
                    }
                    if (wide == false && bpp != 2 && shift > 0) { r = (int)r >> shift; g = (int)g >> shift; b = (int)b >> shift; }
                    R[i] = r; G[i] = g; B[i] = b;
                }
            }
            imageRGB = HObject.Of(ImageFrame.Note(img));
        }

        public static void GetImageSize(HObject image, out HTuple width, out HTuple height)
        {
            BasicArgs.Check(image, "GetImageSize");
            List<long> w = new List<long>(), h = new List<long>();
            foreach (Img img in image.Images())
            {
                ImageFrame.Note(img);
                w.Add(img.Width); h.Add(img.Height);
            }
            width = BasicArgs.Tuple(w); height = BasicArgs.Tuple(h);
        }

        public static void CountChannels(HObject multiChannelImage, out HTuple channels)
        {
            BasicArgs.Check(multiChannelImage, "CountChannels");
            channels = BasicArgs.Tuple(multiChannelImage.Images().Select(i => (long)i.Channels.Length));
        }

        // ------------------------------------------------------------------ object tuples

        public static void GenEmptyObj(out HObject emptyObject)
        {
            emptyObject = new HObject();
        }

        public static void CopyObj(HObject objects, out HObject objectsSelected, HTuple index, HTuple number)
        {
            BasicArgs.Check(objects, "CopyObj");
            objectsSelected = objects.CopyObj(BasicArgs.Int(index, "CopyObj"), BasicArgs.Int(number, "CopyObj"));
        }

        public static void ConcatObj(HObject objects1, HObject objects2, out HObject objectsConcat)
        {
            BasicArgs.Check(objects1, "ConcatObj");
            BasicArgs.Check(objects2, "ConcatObj");
            objectsConcat = new HObject(objects1.Items.Concat(objects2.Items));
        }

        public static void SelectObj(HObject objects, out HObject objectSelected, HTuple index)
        {
            BasicArgs.Check(objects, "SelectObj");
            List<object> items = new List<object>();
            foreach (double d in BasicArgs.Doubles(index))
            {
                int i = (int)Math.Round(d);
                if (i < 1 || i > objects.Items.Count)
                    throw new CalculatorException("SelectObj: index " + i + " out of range (1.." + objects.Items.Count + ")");
                items.Add(objects.Items[i - 1]);
            }
            objectSelected = new HObject(items);
        }

        public static void CountObj(HObject objects, out HTuple number)
        {
            BasicArgs.Check(objects, "CountObj");
            number = BasicArgs.Tuple(new long[] { objects.Items.Count });
        }

        // ------------------------------------------------------------------ region creation

        public static void GenRectangle1(out HObject rectangle, HTuple row1, HTuple column1, HTuple row2, HTuple column2)
        {
            const string op = "GenRectangle1";
            double[][] a = BasicArgs.Broadcast(op, row1, column1, row2, column2);
            List<Region> res = new List<Region>();
            for (int i = 0; i < a[0].Length; i++)
            {
                int r1 = BasicArgs.Round(a[0][i]), c1 = BasicArgs.Round(a[1][i]);
                int r2 = BasicArgs.Round(a[2][i]), c2 = BasicArgs.Round(a[3][i]);
                if (r2 < r1 || c2 < c1)
                    throw new CalculatorException(op + ": Row2/Column2 must not be smaller than Row1/Column1");
                res.Add(Region.Rect(r1, c1, r2, c2));
            }
            rectangle = HObject.FromRegions(res);
        }

        public static void GenRectangle2(out HObject rectangle, HTuple row, HTuple column, HTuple phi, HTuple length1, HTuple length2)
        {
            const string op = "GenRectangle2";
            double[][] a = BasicArgs.Broadcast(op, row, column, phi, length1, length2);
            List<Region> res = new List<Region>();
            for (int i = 0; i < a[0].Length; i++)
            {
                double r0 = a[0][i], c0 = a[1][i], p = a[2][i], l1 = a[3][i], l2 = a[4][i];
                if (l1 < 0 || l2 < 0) throw new CalculatorException(op + ": negative half length");
                double cos = Math.Cos(p), sin = Math.Sin(p);
                double ext = Math.Abs(l1 * cos) + Math.Abs(l2 * sin) + 1, exr = Math.Abs(l1 * sin) + Math.Abs(l2 * cos) + 1;
                // Main axis direction (row, col) = (-sin, cos); a pixel belongs if its centre lies within
                // the half lengths, widened by half a pixel.
                res.Add(Region.FromPredicate(r0 - exr, c0 - ext, r0 + exr, c0 + ext, (r, c) =>
                {
                    double dr = r - r0, dc = c - c0;
                    double u = -dr * sin + dc * cos, v = -dr * cos - dc * sin;
                    return Math.Abs(u) < l1 + 0.5 && Math.Abs(v) < l2 + 0.5;
                }));
            }
            rectangle = HObject.FromRegions(res);
        }

        public static void GenCircle(out HObject circle, HTuple row, HTuple column, HTuple radius)
        {
            const string op = "GenCircle";
            double[][] a = BasicArgs.Broadcast(op, row, column, radius);
            List<Region> res = new List<Region>();
            for (int i = 0; i < a[0].Length; i++)
            {
                double r0 = a[0][i], c0 = a[1][i], rad = a[2][i];
                if (rad < 0) throw new CalculatorException(op + ": negative radius");
                double r2 = rad * rad;
                res.Add(Region.FromPredicate(r0 - rad, c0 - rad, r0 + rad, c0 + rad,
                    (r, c) => (r - r0) * (r - r0) + (c - c0) * (c - c0) <= r2 + 1e-9));
            }
            circle = HObject.FromRegions(res);
        }

        public static void GenEllipse(out HObject ellipse, HTuple row, HTuple column, HTuple phi, HTuple radius1, HTuple radius2)
        {
            const string op = "GenEllipse";
            double[][] a = BasicArgs.Broadcast(op, row, column, phi, radius1, radius2);
            List<Region> res = new List<Region>();
            for (int i = 0; i < a[0].Length; i++)
            {
                double r0 = a[0][i], c0 = a[1][i], p = a[2][i], ra = a[3][i], rb = a[4][i];
                if (ra <= 0 || rb <= 0) throw new CalculatorException(op + ": radii must be positive");
                double cos = Math.Cos(p), sin = Math.Sin(p), m = Math.Max(ra, rb);
                res.Add(Region.FromPredicate(r0 - m, c0 - m, r0 + m, c0 + m, (r, c) =>
                {
                    double dr = r - r0, dc = c - c0;
                    double u = (-dr * sin + dc * cos) / ra, v = (-dr * cos - dc * sin) / rb;
                    return u * u + v * v <= 1 + 1e-9;
                }));
            }
            ellipse = HObject.FromRegions(res);
        }

        /// <summary>The pixels on the polyline through the points (not filled, not closed), as documented.</summary>
        public static void GenRegionPolygon(out HObject region, HTuple rows, HTuple columns)
        {
            double[] r = BasicArgs.Doubles(rows), c = BasicArgs.Doubles(columns);
            if (r.Length != c.Length) throw new CalculatorException("GenRegionPolygon: Rows and Columns differ in length");
            region = HObject.Of(r.Length == 0 ? Region.Empty : Region.Line(r, c, false));
        }

        public static void GenRegionLine(out HObject regionLines, HTuple beginRow, HTuple beginCol, HTuple endRow, HTuple endCol)
        {
            double[][] a = BasicArgs.Broadcast("GenRegionLine", beginRow, beginCol, endRow, endCol);
            List<Region> res = new List<Region>();
            for (int i = 0; i < a[0].Length; i++)
                res.Add(Region.Line(new[] { a[0][i], a[2][i] }, new[] { a[1][i], a[3][i] }, false));
            regionLines = HObject.FromRegions(res);
        }

        // ------------------------------------------------------------------ XLD contours

        public static void GenContourPolygonXld(out HObject contour, HTuple row, HTuple col)
        {
            double[] r = BasicArgs.Doubles(row), c = BasicArgs.Doubles(col);
            if (r.Length != c.Length) throw new CalculatorException("GenContourPolygonXld: Row and Col differ in length");
            contour = HObject.Of(new Xld(r, c));
        }

        public static void GenCircleContourXld(out HObject contCircle, HTuple row, HTuple column, HTuple radius,
            HTuple startPhi, HTuple endPhi, HTuple pointOrder, HTuple resolution)
        {
            const string op = "GenCircleContourXld";
            double[][] a = BasicArgs.Broadcast(op, row, column, radius, startPhi, endPhi, resolution);
            string[] orders = BasicArgs.Strings(pointOrder, op);
            List<object> res = new List<object>();
            for (int i = 0; i < a[0].Length; i++)
            {
                double r0 = a[0][i], c0 = a[1][i], rad = a[2][i], s = a[3][i], e = a[4][i], step = a[5][i];
                string order = orders.Length == 1 ? orders[0] : orders[i];
                if (rad < 0) throw new CalculatorException(op + ": negative radius");
                if (step <= 0) throw new CalculatorException(op + ": Resolution must be positive");
                // "positive": counterclockwise from StartPhi to EndPhi; "negative": clockwise.
                double ext;
                if (order == "positive") { ext = e - s; while (ext < 0) ext += 2 * Math.PI; if (ext == 0 && e != s) ext = 2 * Math.PI; }
                else if (order == "negative") { ext = e - s; while (ext > 0) ext -= 2 * Math.PI; }
                else throw new CalculatorException(op + ": PointOrder must be 'positive' or 'negative'");
                bool full = Math.Abs(Math.Abs(ext) - 2 * Math.PI) < 1e-9;
                int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(ext) * rad / step));
                double[] rr = new double[n + 1], cc = new double[n + 1];
                for (int k = 0; k <= n; k++)
                {
                    double ang = s + ext * k / n;
                    rr[k] = r0 - rad * Math.Sin(ang);
                    cc[k] = c0 + rad * Math.Cos(ang);
                }
                if (full) { rr[n] = rr[0]; cc[n] = cc[0]; }
                res.Add(new Xld(rr, cc));
            }
            contCircle = new HObject(res);
        }

        /// <summary>One contour per point: the two bars of length Size through the point, the first along
        /// Angle, stored as one polyline (end, end, centre, end, end).</summary>
        public static void GenCrossContourXld(out HObject cross, HTuple row, HTuple col, HTuple size, HTuple angle)
        {
            double[][] a = BasicArgs.Broadcast("GenCrossContourXld", row, col, size, angle);
            List<object> res = new List<object>();
            for (int i = 0; i < a[0].Length; i++)
            {
                double r0 = a[0][i], c0 = a[1][i], h = a[2][i] / 2, p = a[3][i];
                double dr1 = -Math.Sin(p) * h, dc1 = Math.Cos(p) * h;
                double dr2 = -Math.Cos(p) * h, dc2 = -Math.Sin(p) * h;
                res.Add(new Xld(
                    new[] { r0 - dr1, r0 + dr1, r0, r0 - dr2, r0 + dr2 },
                    new[] { c0 - dc1, c0 + dc1, c0, c0 - dc2, c0 + dc2 }));
            }
            cross = new HObject(res);
        }

        public static void GenRegionContourXld(HObject contour, out HObject region, HTuple mode)
        {
            BasicArgs.Check(contour, "GenRegionContourXld");
            string m = BasicArgs.Str(mode, "GenRegionContourXld");
            if (m != "filled" && m != "margin")
                throw new CalculatorException("GenRegionContourXld: Mode must be 'filled' or 'margin'");
            List<Region> res = new List<Region>();
            foreach (Xld x in contour.Xlds())
            {
                if (x.Count == 0) res.Add(Region.Empty);
                else if (m == "filled" && x.Count >= 3) res.Add(Region.Polygon(x.Rows, x.Cols));
                else res.Add(Region.Line(x.Rows, x.Cols, false));
            }
            region = HObject.FromRegions(res);
        }

        public static void GenContourRegionXld(HObject regions, out HObject contours, HTuple mode)
        {
            BasicArgs.Check(regions, "GenContourRegionXld");
            string m = BasicArgs.Str(mode, "GenContourRegionXld");
            if (m != "border") throw CalculatorException.NotYet("GenContourRegionXld mode '" + m + "'");
            List<object> res = new List<object>();
            foreach (Region r in regions.Regions())
                foreach (Region comp in r.Components(true))
                    res.Add(BasicGeometry.OuterBorder(comp));
            contours = new HObject(res);
        }

        public static void GetContourXld(HObject contour, out HTuple row, out HTuple col)
        {
            BasicArgs.Check(contour, "GetContourXld");
            if (contour.CountObj() != 1)
                throw new CalculatorException("GetContourXld: exactly one contour expected, got " + contour.CountObj());
            Xld x = contour.Xld(0);
            row = BasicArgs.Tuple(x.Rows); col = BasicArgs.Tuple(x.Cols);
        }

        public static void AreaCenterXld(HObject xld, out HTuple area, out HTuple row, out HTuple column, out HTuple pointOrder)
        {
            BasicArgs.Check(xld, "AreaCenterXld");
            List<double> a = new List<double>(), r = new List<double>(), c = new List<double>();
            List<string> o = new List<string>();
            foreach (Xld x in xld.Xlds())
            {
                double ar, rr, cc; bool positive;
                BasicGeometry.PolygonAreaCenter(x.Rows, x.Cols, out ar, out rr, out cc, out positive);
                a.Add(ar); r.Add(rr); c.Add(cc); o.Add(positive ? "positive" : "negative");
            }
            area = BasicArgs.Tuple(a); row = BasicArgs.Tuple(r); column = BasicArgs.Tuple(c);
            pointOrder = BasicArgs.Tuple(o);
        }

        // ------------------------------------------------------------------ region set operations

        public static void Union1(HObject region, out HObject regionUnion)
        {
            BasicArgs.Check(region, "Union1");
            regionUnion = HObject.Of(BasicGeometry.UnionAll(region.Regions()));
        }

        /// <summary>Each region of Region1 united with all regions of Region2.</summary>
        public static void Union2(HObject region1, HObject region2, out HObject regionUnion)
        {
            BasicArgs.Check(region1, "Union2"); BasicArgs.Check(region2, "Union2");
            Region all = BasicGeometry.UnionAll(region2.Regions());
            regionUnion = HObject.FromRegions(region1.Regions().Select(r => r.Union(all)).ToList());
        }

        /// <summary>Each region of Region1 intersected with the union of Region2.</summary>
        public static void Intersection(HObject region1, HObject region2, out HObject regionIntersection)
        {
            BasicArgs.Check(region1, "Intersection"); BasicArgs.Check(region2, "Intersection");
            Region all = BasicGeometry.UnionAll(region2.Regions());
            regionIntersection = HObject.FromRegions(region1.Regions().Select(r => r.Intersect(all)).ToList());
        }

        /// <summary>Each region of Region minus the union of Sub.</summary>
        public static void Difference(HObject region, HObject sub, out HObject regionDifference)
        {
            BasicArgs.Check(region, "Difference"); BasicArgs.Check(sub, "Difference");
            Region all = BasicGeometry.UnionAll(sub.Regions());
            regionDifference = HObject.FromRegions(region.Regions().Select(r => r.Subtract(all)).ToList());
        }

        /// <summary>The largest image processed so far minus each region.</summary>
        public static void Complement(HObject region, out HObject regionComplement)
        {
            BasicArgs.Check(region, "Complement");
            Region frame = ImageFrame.Rect();
            regionComplement = HObject.FromRegions(region.Regions().Select(r => frame.Subtract(r)).ToList());
        }

        /// <summary>The new domain is the old domain intersected with the region.</summary>
        public static void ReduceDomain(HObject image, HObject region, out HObject imageReduced)
        {
            BasicArgs.Check(image, "ReduceDomain"); BasicArgs.Check(region, "ReduceDomain");
            int ni = image.CountObj(), nr = region.CountObj();
            if (nr != 1 && nr != ni)
                throw new CalculatorException("ReduceDomain: one region (or one per image) expected, got " + nr);
            List<Img> res = new List<Img>();
            for (int i = 0; i < ni; i++)
            {
                Img img = ImageFrame.Note(image.Image(i));
                res.Add(img.WithDomain(img.Domain.Intersect(region.Region(nr == 1 ? 0 : i))));
            }
            imageReduced = HObject.FromImages(res);
        }

        // ------------------------------------------------------------------ segmentation and features

        /// <summary>One region per image: the domain pixels whose first-channel value lies in [min, max].</summary>
        public static void Threshold(HObject image, out HObject region, HTuple minGray, HTuple maxGray)
        {
            BasicArgs.Check(image, "Threshold");
            double lo = BasicArgs.Dbl(minGray, "Threshold"), hi = BasicArgs.Dbl(maxGray, "Threshold");
            List<Region> res = new List<Region>();
            foreach (Img img in image.Images())
            {
                ImageFrame.Note(img);
                double[] ch = img.Channels[0];
                List<Run> runs = new List<Run>();
                foreach (Run run in img.Inside.Runs)
                {
                    int start = int.MinValue, baseIdx = run.Row * img.Width;
                    for (int c = run.C1; c <= run.C2 + 1; c++)
                    {
                        bool inn = c <= run.C2 && ch[baseIdx + c] >= lo && ch[baseIdx + c] <= hi;
                        if (inn && start == int.MinValue) start = c;
                        else if (!inn && start != int.MinValue) { runs.Add(new Run(run.Row, start, c - 1)); start = int.MinValue; }
                    }
                }
                res.Add(new Region(runs));
            }
            region = HObject.FromRegions(res);
        }

        /// <summary>The 8-connected components of all input regions, in order.</summary>
        public static void Connection(HObject region, out HObject connectedRegions)
        {
            BasicArgs.Check(region, "Connection");
            List<Region> res = new List<Region>();
            // Components are always 8-connected here; the library follows its system setting for
            // the neighbourhood, which is 8 only by default.
            foreach (Region r in region.Regions()) res.AddRange(r.Components(true));
            connectedRegions = HObject.FromRegions(res);
        }

        /// <summary>Per region (an image gives its domain): area, row and column of the centre; an empty region
        /// gives 0, 0, 0.</summary>
        public static void AreaCenter(HObject regions, out HTuple area, out HTuple row, out HTuple column)
        {
            BasicArgs.Check(regions, "AreaCenter");
            List<long> a = new List<long>();
            List<double> r = new List<double>(), c = new List<double>();
            foreach (Region reg in regions.Regions())
            {
                double rr, cc;
                reg.Center(out rr, out cc);
                a.Add(reg.Area); r.Add(rr); c.Add(cc);
            }
            area = BasicArgs.Tuple(a); row = BasicArgs.Tuple(r); column = BasicArgs.Tuple(c);
        }

        public static void SmallestRectangle1(HObject regions, out HTuple row1, out HTuple column1, out HTuple row2, out HTuple column2)
        {
            BasicArgs.Check(regions, "SmallestRectangle1");
            List<long> r1 = new List<long>(), c1 = new List<long>(), r2 = new List<long>(), c2 = new List<long>();
            foreach (Region reg in regions.Regions())
            {
                int a, b, c, d;
                reg.Box(out a, out b, out c, out d);
                r1.Add(a); c1.Add(b); r2.Add(c); c2.Add(d);
            }
            row1 = BasicArgs.Tuple(r1); column1 = BasicArgs.Tuple(c1); row2 = BasicArgs.Tuple(r2); column2 = BasicArgs.Tuple(c2);
        }

        /// <summary>Keeps the regions whose features lie in [min, max]: all of them ("and") or at least one ("or").</summary>
        public static void SelectShape(HObject regions, out HObject selectedRegions, HTuple features, HTuple operation,
            HTuple min, HTuple max)
        {
            const string op = "SelectShape";
            BasicArgs.Check(regions, op);
            string[] f = BasicArgs.Strings(features, op);
            string oper = BasicArgs.Str(operation, op);
            double[] lo = BasicArgs.Doubles(min), hi = BasicArgs.Doubles(max);
            if (f.Length == 0) throw new CalculatorException(op + ": no feature given");
            if ((lo.Length != 1 && lo.Length != f.Length) || (hi.Length != 1 && hi.Length != f.Length))
                throw new CalculatorException(op + ": Min and Max must have one value per feature");
            if (oper != "and" && oper != "or") throw new CalculatorException(op + ": Operation must be 'and' or 'or'");
            List<Region> res = new List<Region>();
            foreach (Region r in regions.Regions())
            {
                bool all = true, any = false;
                for (int k = 0; k < f.Length; k++)
                {
                    double v = BasicFeatures.Get(r, f[k]);
                    bool inn = v >= (lo.Length == 1 ? lo[0] : lo[k]) && v <= (hi.Length == 1 ? hi[0] : hi[k]);
                    all &= inn; any |= inn;
                }
                if (oper == "and" ? all : any) res.Add(r);
            }
            selectedRegions = HObject.FromRegions(res);
        }

        // ------------------------------------------------------------------ 2D homogeneous matrices

        public static void HomMat2dIdentity(out HTuple homMat2DIdentity)
        {
            homMat2DIdentity = BasicArgs.Tuple(new double[] { 1, 0, 0, 0, 1, 0 });
        }

        /// <summary>Adds a rotation by Phi about (Px, Py), applied after HomMat2D.</summary>
        public static void HomMat2dRotate(HTuple homMat2D, HTuple phi, HTuple px, HTuple py, out HTuple homMat2DRotate)
        {
            const string op = "HomMat2dRotate";
            double[] m = BasicAffine.Matrix(homMat2D, op);
            double p = BasicArgs.Dbl(phi, op), x = BasicArgs.Dbl(px, op), y = BasicArgs.Dbl(py, op);
            double cos = Math.Cos(p), sin = Math.Sin(p);
            double[] rot = { cos, -sin, x - cos * x + sin * y, sin, cos, y - sin * x - cos * y };
            homMat2DRotate = BasicArgs.Tuple(BasicAffine.Compose(rot, m));
        }

        public static void HomMat2dInvert(HTuple homMat2D, out HTuple homMat2DInvert)
        {
            homMat2DInvert = BasicArgs.Tuple(BasicAffine.Invert(BasicAffine.Matrix(homMat2D, "HomMat2dInvert"), "HomMat2dInvert"));
        }

        /// <summary>The rigid transformation that rotates by Angle2 - Angle1 about (Row1, Column1) and moves that
        /// point onto (Row2, Column2).</summary>
        public static void VectorAngleToRigid(HTuple row1, HTuple column1, HTuple angle1, HTuple row2, HTuple column2,
            HTuple angle2, out HTuple homMat2D)
        {
            const string op = "VectorAngleToRigid";
            double r1 = BasicArgs.Dbl(row1, op), c1 = BasicArgs.Dbl(column1, op), a1 = BasicArgs.Dbl(angle1, op);
            double r2 = BasicArgs.Dbl(row2, op), c2 = BasicArgs.Dbl(column2, op), a2 = BasicArgs.Dbl(angle2, op);
            double cos = Math.Cos(a2 - a1), sin = Math.Sin(a2 - a1);
            homMat2D = BasicArgs.Tuple(new[] { cos, -sin, r2 - (cos * r1 - sin * c1), sin, cos, c2 - (sin * r1 + cos * c1) });
        }

        /// <summary>(Qx, Qy) = HomMat2D * (Px, Py, 1), point by point.</summary>
        public static void AffineTransPoint2d(HTuple homMat2D, HTuple px, HTuple py, out HTuple qx, out HTuple qy)
        {
            const string op = "AffineTransPoint2d";
            double[] m = BasicAffine.Matrix(homMat2D, op);
            double[][] a = BasicArgs.Broadcast(op, px, py);
            double[] x = new double[a[0].Length], y = new double[a[0].Length];
            for (int i = 0; i < x.Length; i++)
                BasicAffine.Apply(m, a[0][i], a[1][i], out x[i], out y[i]);
            qx = BasicArgs.Tuple(x); qy = BasicArgs.Tuple(y);
        }

        public static void AffineTransRegion(HObject region, out HObject regionAffineTrans, HTuple homMat2D, HTuple interpolate)
        {
            const string op = "AffineTransRegion";
            BasicArgs.Check(region, op);
            double[] m = BasicAffine.Matrix(homMat2D, op);
            string interp = BasicArgs.Str(interpolate, op);
            if (interp != "nearest_neighbor" && interp != "constant" && interp != "false" && interp != "true")
                throw new CalculatorException(op + ": unknown interpolation '" + interp + "'");
            // The interpolation value is only checked: every accepted mode maps pixel centres by
            // nearest neighbour in this stub, while in the library 'constant' and
            // 'nearest_neighbor' can give different regions.
            regionAffineTrans = HObject.FromRegions(region.Regions().Select(r => BasicAffine.TransRegion(r, m, op)).ToList());
        }

        public static void AffineTransImage(HObject image, out HObject imageAffineTrans, HTuple homMat2D, HTuple interpolation,
            HTuple adaptImageSize)
        {
            const string op = "AffineTransImage";
            BasicArgs.Check(image, op);
            double[] m = BasicAffine.Matrix(homMat2D, op);
            string interp = BasicArgs.Str(interpolation, op);
            bool nearest;
            // 'constant' and 'weighted' are sampled bilinearly here, unlike the library, which
            // uses its own smoothing interpolations for these modes.
            if (interp == "nearest_neighbor") nearest = true;
            else if (interp == "bilinear" || interp == "constant" || interp == "weighted") nearest = false;
            else throw new CalculatorException(op + ": unknown interpolation '" + interp + "'");
            string adapt = BasicArgs.Str(adaptImageSize, op);
            if (adapt != "true" && adapt != "false") throw new CalculatorException(op + ": AdaptImageSize must be 'true' or 'false'");
            List<Img> res = new List<Img>();
            foreach (Img img in image.Images())
                res.Add(ImageFrame.Note(BasicAffine.TransImage(ImageFrame.Note(img), m, nearest, adapt == "true", op)));
            imageAffineTrans = HObject.FromImages(res);
        }

        // ------------------------------------------------------------------ points, grey values, tuples

        public static void DistancePp(HTuple row1, HTuple column1, HTuple row2, HTuple column2, out HTuple distance)
        {
            double[][] a = BasicArgs.Broadcast("DistancePp", row1, column1, row2, column2);
            double[] d = new double[a[0].Length];
            for (int i = 0; i < d.Length; i++)
            {
                double dr = a[2][i] - a[0][i], dc = a[3][i] - a[1][i];
                d[i] = Math.Sqrt(dr * dr + dc * dc);
            }
            distance = BasicArgs.Tuple(d);
        }

        /// <summary>For each point the values of all channels of the image, in channel order.</summary>
        public static void GetGrayval(HObject image, HTuple row, HTuple column, out HTuple grayval)
        {
            const string op = "GetGrayval";
            BasicArgs.Check(image, op);
            if (image.CountObj() != 1) throw new CalculatorException(op + ": exactly one image expected");
            Img img = image.Image(0);
            double[][] a = BasicArgs.Broadcast(op, row, column);
            List<double> vals = new List<double>();
            for (int i = 0; i < a[0].Length; i++)
            {
                int r = BasicArgs.Round(a[0][i]), c = BasicArgs.Round(a[1][i]);
                if (r < 0 || c < 0 || r >= img.Height || c >= img.Width)
                    throw new CalculatorException(op + ": coordinates (" + r + ", " + c + ") outside the image");
                foreach (double[] ch in img.Channels) vals.Add(ch[r * img.Width + c]);
            }
            if (img.Type == "real") grayval = BasicArgs.Tuple(vals);
            else grayval = BasicArgs.Tuple(vals.Select(v => (long)Math.Round(v)));
        }

        public static void TupleRad(HTuple deg, out HTuple rad)
        {
            rad = BasicArgs.Tuple(BasicArgs.Doubles(deg).Select(d => d * Math.PI / 180.0));
        }

        public static void TupleDeg(HTuple rad, out HTuple deg)
        {
            deg = BasicArgs.Tuple(BasicArgs.Doubles(rad).Select(r => r * 180.0 / Math.PI));
        }

        public static void TupleMax(HTuple tuple, out HTuple max)
        {
            max = BasicArgs.Max(tuple);
        }
    }

    /// <summary>Argument conversions for the basic operators.</summary>
    internal static class BasicArgs
    {
        public static void Check(HObject o, string op)
        {
            if (o == null) throw new CalculatorException(op + ": iconic object not initialized");
        }

        public static double[] Doubles(HTuple t)
        {
            return t == null ? new double[0] : t.ToDArr();
        }

        public static string[] Strings(HTuple t, string op)
        {
            if (t == null || t.Length == 0) throw new CalculatorException(op + ": a string value is expected");
            return t.ToSArr();
        }

        public static string Str(HTuple t, string op)
        {
            if (t == null || t.Length == 0) throw new CalculatorException(op + ": a string value is expected");
            return t[0].S;
        }

        public static double Dbl(HTuple t, string op)
        {
            if (t == null || t.Length == 0) throw new CalculatorException(op + ": a number is expected");
            return t[0].D;
        }

        public static int Int(HTuple t, string op)
        {
            return Round(Dbl(t, op));
        }

        public static int Round(double v)
        {
            return (int)Math.Floor(v + 0.5);
        }

        public static IntPtr Pointer(HTuple t, string op)
        {
            if (t == null || t.Length == 0) throw new CalculatorException(op + ": a pixel pointer is expected");
            object raw = t.Raw(0);
            IntPtr p;
            if (raw is IntPtr) p = (IntPtr)raw;
            else if (raw is long) p = new IntPtr((long)raw);
            else throw new CalculatorException(op + ": a pixel pointer is expected");
            if (p == IntPtr.Zero) throw new CalculatorException(op + ": null pixel pointer");
            return p;
        }

        /// <summary>The tuples as arrays of one common length; one-element tuples are repeated.</summary>
        public static double[][] Broadcast(string op, params HTuple[] ts)
        {
            double[][] a = ts.Select(Doubles).ToArray();
            int n = a.Any(x => x.Length == 0) ? 0 : a.Max(x => x.Length);
            for (int k = 0; k < a.Length; k++)
            {
                if (a[k].Length == n) continue;
                if (a[k].Length != 1 && n != 0)
                    throw new CalculatorException(op + ": the parameters have different numbers of values");
                double v = a[k].Length == 1 ? a[k][0] : 0;
                a[k] = Enumerable.Repeat(v, n).ToArray();
            }
            return a;
        }

        public static HTuple Tuple(IEnumerable<double> v)
        {
            return new HTuple(v.ToArray());
        }

        public static HTuple Tuple(IEnumerable<long> v)
        {
            return new HTuple(v.ToArray());
        }

        public static HTuple Tuple(IEnumerable<string> v)
        {
            return new HTuple(v.ToArray());
        }

        /// <summary>Largest value; an integer tuple gives an integer.</summary>
        public static HTuple Max(HTuple t)
        {
            if (t == null) throw new CalculatorException("TupleMax: tuple not initialized");
            return t.TupleMax();
        }
    }

    /// <summary>The largest image processed so far (the frame of Complement).</summary>
    internal static class ImageFrame
    {
        static int width = 0, height = 0;
        static readonly object sync = new object();

        public static Img Note(Img img)
        {
            lock (sync)
            {
                if (img.Width > width) width = img.Width;
                if (img.Height > height) height = img.Height;
            }
            return img;
        }

        public static Region Rect()
        {
            lock (sync)
            {
                int w = width > 0 ? width : 512, h = height > 0 ? height : 512;
                return Region.Rect(0, 0, h - 1, w - 1);
            }
        }
    }

    /// <summary>Region features by name, for SelectShape.</summary>
    internal static class BasicFeatures
    {
        public static double Get(Region r, string feature)
        {
            int r1, c1, r2, c2;
            double row, col;
            switch (feature)
            {
                case "area":
                    return r.Area;
                case "row":
                    r.Center(out row, out col); return row;
                case "column":
                    r.Center(out row, out col); return col;
                case "width":
                    if (r.IsEmpty) return 0;
                    r.Box(out r1, out c1, out r2, out c2); return c2 - c1 + 1;
                case "height":
                    if (r.IsEmpty) return 0;
                    r.Box(out r1, out c1, out r2, out c2); return r2 - r1 + 1;
                case "row1":
                    r.Box(out r1, out c1, out r2, out c2); return r1;
                case "column1":
                    r.Box(out r1, out c1, out r2, out c2); return c1;
                case "row2":
                    r.Box(out r1, out c1, out r2, out c2); return r2;
                case "column2":
                    r.Box(out r1, out c1, out r2, out c2); return c2;
                case "circularity":
                    return RegionKit.Circularity(r);
                case "rectangularity":
                    return RegionKit.Rectangularity(r);
                case "convexity":
                    return RegionKit.Convexity(r);
                case "outer_radius":
                    return RegionKit.OuterRadius(r);
                case "roundness":
                    return RegionKit.Roundness(r);
                case "compactness":
                    return RegionKit.Compactness(r);
                case "bulkiness":
                    return RegionKit.Bulkiness(r);
                default:
                    throw CalculatorException.NotYet("SelectShape feature '" + feature + "'");
            }
        }
    }

    /// <summary>Region and polygon geometry for the basic operators.</summary>
    internal static class BasicGeometry
    {
        public static Region UnionAll(IEnumerable<Region> regions)
        {
            List<Run> runs = new List<Run>();
            foreach (Region r in regions) runs.AddRange(r.Runs);
            return new Region(runs);
        }

        static readonly int[] DR = { 0, 1, 1, 1, 0, -1, -1, -1 };
        static readonly int[] DC = { 1, 1, 0, -1, -1, -1, 0, 1 };

        /// <summary>The outer boundary of a connected region, traced clockwise (on screen) through the centres of
        /// its boundary pixels, closed (the last point repeats the first).</summary>
        public static Xld OuterBorder(Region region)
        {
            if (region.IsEmpty) return new Xld(new double[0], new double[0]);
            int r0, c0, w, h;
            bool[] m = region.ToMask(1, out r0, out c0, out w, out h);
            Func<int, int, bool> at = (y, x) => y >= 0 && x >= 0 && y < h && x < w && m[y * w + x];
            int sy = region.Runs[0].Row - r0, sx = region.Runs[0].C1 - c0;
            List<double> rows = new List<double>(), cols = new List<double>();
            rows.Add(sy + r0); cols.Add(sx + c0);
            const int startBack = 4;
            int py = sy, px = sx, back = startBack; // the pixel to the west of the start is background
            long limit = 4 * region.Area + 16;
            for (long step = 0; step < limit; step++)
            {
                // the first foreground neighbour clockwise after the backtrack pixel
                int found = -1;
                for (int i = 1; i <= 8; i++)
                {
                    int d = (back + i) % 8;
                    if (at(py + DR[d], px + DC[d])) { found = d; break; }
                }
                if (found < 0) break; // a single pixel
                // the neighbour examined just before the found one is background: the new backtrack
                int prev = (found + 7) % 8;
                int by = py + DR[prev], bx = px + DC[prev];
                py += DR[found]; px += DC[found];
                back = DirectionOf(by - py, bx - px);
                // back at the start, entered the way the trace began: the boundary is complete
                if (py == sy && px == sx && back == startBack) break;
                rows.Add(py + r0); cols.Add(px + c0);
            }
            if (rows.Count > 1 && (rows[rows.Count - 1] != rows[0] || cols[cols.Count - 1] != cols[0]))
            {
                rows.Add(rows[0]); cols.Add(cols[0]);
            }
            return new Xld(rows.ToArray(), cols.ToArray());
        }

        static int DirectionOf(int dr, int dc)
        {
            for (int d = 0; d < 8; d++) if (DR[d] == dr && DC[d] == dc) return d;
            throw new InvalidOperationException("not a neighbour");
        }

        /// <summary>Area and centre of gravity of the polygon (closed implicitly); positive = counterclockwise on
        /// screen (rows pointing down).</summary>
        public static void PolygonAreaCenter(double[] rows, double[] cols, out double area, out double row, out double col,
            out bool positive)
        {
            int n = rows.Length;
            double a2 = 0, sr = 0, sc = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // x = column, y = -row: counterclockwise on screen gives a positive cross sum
                double cross = cols[i] * (-rows[j]) - cols[j] * (-rows[i]);
                a2 += cross;
                sr += (rows[i] + rows[j]) * cross;
                sc += (cols[i] + cols[j]) * cross;
            }
            positive = a2 > 0;
            area = Math.Abs(a2) / 2;
            if (Math.Abs(a2) < 1e-12)
            {
                row = n > 0 ? rows.Average() : 0; col = n > 0 ? cols.Average() : 0;
            }
            else
            {
                row = sr / (3 * a2); col = sc / (3 * a2);
            }
        }
    }

    /// <summary>2D homogeneous matrices [a b c d e f]: x' = a x + b y + c, y' = d x + e y + f, with x = row and
    /// y = column for pixel coordinates.</summary>
    internal static class BasicAffine
    {
        public static double[] Matrix(HTuple t, string op)
        {
            double[] m = BasicArgs.Doubles(t);
            if (m.Length != 6) throw new CalculatorException(op + ": a 2D homogeneous matrix has 6 values, got " + m.Length);
            return m;
        }

        /// <summary>a applied after b.</summary>
        public static double[] Compose(double[] a, double[] b)
        {
            return new[]
            {
                a[0] * b[0] + a[1] * b[3], a[0] * b[1] + a[1] * b[4], a[0] * b[2] + a[1] * b[5] + a[2],
                a[3] * b[0] + a[4] * b[3], a[3] * b[1] + a[4] * b[4], a[3] * b[2] + a[4] * b[5] + a[5]
            };
        }

        public static double[] Invert(double[] m, string op)
        {
            double det = m[0] * m[4] - m[1] * m[3];
            if (Math.Abs(det) < 1e-15) throw new CalculatorException(op + ": the matrix is singular");
            double a = m[4] / det, b = -m[1] / det, d = -m[3] / det, e = m[0] / det;
            return new[] { a, b, -(a * m[2] + b * m[5]), d, e, -(d * m[2] + e * m[5]) };
        }

        public static void Apply(double[] m, double x, double y, out double qx, out double qy)
        {
            qx = m[0] * x + m[1] * y + m[2];
            qy = m[3] * x + m[4] * y + m[5];
        }

        /// <summary>Maps pixel centres with the region/image convention (origin at the upper left pixel corner).</summary>
        static void ApplyPixel(double[] m, double r, double c, out double qr, out double qc)
        {
            Apply(m, r + 0.5, c + 0.5, out qr, out qc);
            qr -= 0.5; qc -= 0.5;
        }

        static bool IsIntegerShift(double[] m, out int dr, out int dc)
        {
            dr = (int)Math.Round(m[2]); dc = (int)Math.Round(m[5]);
            return Math.Abs(m[0] - 1) < 1e-12 && Math.Abs(m[1]) < 1e-12 && Math.Abs(m[3]) < 1e-12 &&
                   Math.Abs(m[4] - 1) < 1e-12 && Math.Abs(m[2] - dr) < 1e-9 && Math.Abs(m[5] - dc) < 1e-9;
        }

        /// <summary>The target bounding box of a source box.</summary>
        static void TargetBox(double[] m, int r1, int c1, int r2, int c2, out int tr1, out int tc1, out int tr2, out int tc2)
        {
            double[] rs = new double[4], cs = new double[4];
            ApplyPixel(m, r1 - 0.5, c1 - 0.5, out rs[0], out cs[0]);
            ApplyPixel(m, r1 - 0.5, c2 + 0.5, out rs[1], out cs[1]);
            ApplyPixel(m, r2 + 0.5, c1 - 0.5, out rs[2], out cs[2]);
            ApplyPixel(m, r2 + 0.5, c2 + 0.5, out rs[3], out cs[3]);
            tr1 = (int)Math.Floor(rs.Min()); tr2 = (int)Math.Ceiling(rs.Max());
            tc1 = (int)Math.Floor(cs.Min()); tc2 = (int)Math.Ceiling(cs.Max());
        }

        /// <summary>Each target pixel whose centre maps back (nearest neighbour) into the region.</summary>
        public static Region TransRegion(Region r, double[] m, string op)
        {
            if (r.IsEmpty) return r;
            int dr, dc;
            if (IsIntegerShift(m, out dr, out dc)) return r.Translate(dr, dc);
            double[] inv = Invert(m, op);
            int r1, c1, r2, c2, tr1, tc1, tr2, tc2;
            r.Box(out r1, out c1, out r2, out c2);
            TargetBox(m, r1, c1, r2, c2, out tr1, out tc1, out tr2, out tc2);
            bool rect = r.Area == (long)(r2 - r1 + 1) * (c2 - c1 + 1);
            List<Run> runs = new List<Run>();
            for (int y = tr1; y <= tr2; y++)
            {
                int start = int.MinValue;
                for (int x = tc1; x <= tc2 + 1; x++)
                {
                    bool inn = false;
                    if (x <= tc2)
                    {
                        double sr, sc;
                        ApplyPixel(inv, y, x, out sr, out sc);
                        int ir = BasicArgs.Round(sr), ic = BasicArgs.Round(sc);
                        inn = rect ? ir >= r1 && ir <= r2 && ic >= c1 && ic <= c2 : r.Contains(ir, ic);
                    }
                    if (inn && start == int.MinValue) start = x;
                    else if (!inn && start != int.MinValue) { runs.Add(new Run(y, start, x - 1)); start = int.MinValue; }
                }
            }
            return new Region(runs);
        }

        /// <summary>The image resampled at the inverse-mapped pixel centres; the domain is transformed like a
        /// region and clipped to the output image; pixels outside the new domain are 0.</summary>
        public static Img TransImage(Img img, double[] m, bool nearest, bool adapt, string op)
        {
            double[] inv = Invert(m, op);
            int w = img.Width, h = img.Height;
            if (adapt)
            {
                int tr1, tc1, tr2, tc2;
                TargetBox(m, 0, 0, h - 1, w - 1, out tr1, out tc1, out tr2, out tc2);
                w = Math.Max(1, tc2 + 1); h = Math.Max(1, tr2 + 1);
            }
            Region domain = TransRegion(img.Domain, m, op).Intersect(Region.Rect(0, 0, h - 1, w - 1));
            int nch = img.Channels.Length;
            Img res = new Img(w, h, nch, img.Type);
            res.Domain = domain;
            foreach (Run run in domain.Runs)
            {
                for (int x = run.C1; x <= run.C2; x++)
                {
                    double sr, sc;
                    ApplyPixel(inv, run.Row, x, out sr, out sc);
                    int idx = run.Row * w + x;
                    for (int k = 0; k < nch; k++)
                        res.Channels[k][idx] = res.Fit(nearest ? Nearest(img, k, sr, sc) : Bilinear(img, k, sr, sc));
                }
            }
            return res;
        }

        static double Nearest(Img img, int ch, double r, double c)
        {
            int ir = BasicArgs.Round(r), ic = BasicArgs.Round(c);
            if (ir < 0 || ic < 0 || ir >= img.Height || ic >= img.Width) return 0;
            return img.Channels[ch][ir * img.Width + ic];
        }

        static double Bilinear(Img img, int ch, double r, double c)
        {
            if (r < -0.5 || c < -0.5 || r > img.Height - 0.5 || c > img.Width - 0.5) return 0;
            int r0 = (int)Math.Floor(r), c0 = (int)Math.Floor(c);
            double fr = r - r0, fc = c - c0;
            double v00 = img.Get(ch, r0, c0), v01 = img.Get(ch, r0, c0 + 1);
            double v10 = img.Get(ch, r0 + 1, c0), v11 = img.Get(ch, r0 + 1, c0 + 1);
            return (1 - fr) * ((1 - fc) * v00 + fc * v01) + fr * ((1 - fc) * v10 + fc * v11);
        }
    }

    /// <summary>Reading and writing image files through System.Drawing.</summary>
    internal static class BasicImageFiles
    {
        static readonly string[] Extensions = { ".png", ".bmp", ".jpg", ".jpeg", ".tif", ".tiff", ".gif" };

        static string Resolve(string name)
        {
            // Only the given name, its slash form and the name with one of the listed extensions
            // are tried, relative to the current directory; the library also searches its
            // configured image directories.
            List<string> cands = new List<string> { name };
            if (Path.DirectorySeparatorChar == '/' && name.IndexOf('\\') >= 0) cands.Add(name.Replace('\\', '/'));
            foreach (string c in cands.ToList())
                if (Path.GetExtension(c) == "")
                    foreach (string e in Extensions) cands.Add(c + e);
            return cands.FirstOrDefault(File.Exists);
        }

        /// <summary>A grey file gives one channel, a colour file three (R, G, B).</summary>
        public static Img Read(string name)
        {
            string path = Resolve(name);
            if (path == null) throw new CalculatorException("ReadImage: could not find image file '" + name + "'");
            byte[] bytes;
            Bitmap bmp;
            try
            {
                bytes = File.ReadAllBytes(path);
                bmp = new Bitmap(new MemoryStream(bytes));
            }
            catch (Exception e)
            {
                throw new CalculatorException("ReadImage: could not read image file '" + name + "': " + e.Message);
            }
            using (bmp)
            {
                bool grey = IsGrey(bmp, bytes);
                int w = bmp.Width, h = bmp.Height;
                // Every file becomes a byte image with one or three channels, because the pixels
                // are read through a 32-bit ARGB copy: an alpha channel is dropped and 16-bit
                // samples are cut to 8 bits, whereas the library reads alpha as a further channel
                // and 16-bit PNG or TIFF files as uint2 images.
                Img img = new Img(w, h, grey ? 1 : 3, "byte");
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] line = new byte[w * 4];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(IntPtr.Add(bd.Scan0, y * bd.Stride), line, 0, line.Length);
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x, o = x * 4;
                            if (grey) img.Channels[0][i] = line[o + 2];
                            else
                            {
                                img.Channels[0][i] = line[o + 2];
                                img.Channels[1][i] = line[o + 1];
                                img.Channels[2][i] = line[o];
                            }
                        }
                    }
                }
                finally { bmp.UnlockBits(bd); }
                return img;
            }
        }

        static bool IsGrey(Bitmap bmp, byte[] file)
        {
            PixelFormat pf = bmp.PixelFormat;
            if (pf == PixelFormat.Format16bppGrayScale) return true;
            if ((bmp.Flags & (int)ImageFlags.ColorSpaceGray) != 0) return true;
            if ((pf & PixelFormat.Indexed) != 0)
            {
                Color[] pal = bmp.Palette.Entries;
                if (pal.Length > 0 && pal.All(c => c.R == c.G && c.G == c.B)) return true;
            }
            return HeaderSaysGrey(file);
        }

        /// <summary>The colour type recorded in a PNG, JPEG or TIFF header.</summary>
        static bool HeaderSaysGrey(byte[] f)
        {
            if (f.Length > 26 && f[0] == 0x89 && f[1] == 'P' && f[2] == 'N' && f[3] == 'G')
                return f[25] == 0 || f[25] == 4;
            if (f.Length > 4 && f[0] == 0xFF && f[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < f.Length)
                {
                    if (f[i] != 0xFF) { i++; continue; }
                    int mk = f[i + 1];
                    if (mk == 0xFF) { i++; continue; }
                    if (mk == 0xD8 || (mk >= 0xD0 && mk <= 0xD7) || mk == 0x01) { i += 2; continue; }
                    if (mk >= 0xC0 && mk <= 0xCF && mk != 0xC4 && mk != 0xC8 && mk != 0xCC) return f[i + 9] == 1;
                    if (mk == 0xDA) break;
                    i += 2 + ((f[i + 2] << 8) | f[i + 3]);
                }
                return false;
            }
            if (f.Length > 8 && ((f[0] == 'I' && f[1] == 'I') || (f[0] == 'M' && f[1] == 'M')))
            {
                bool le = f[0] == 'I';
                Func<int, int> u16 = p => le ? f[p] | (f[p + 1] << 8) : (f[p] << 8) | f[p + 1];
                Func<int, long> u32 = p => le ? (long)(f[p] | (f[p + 1] << 8) | (f[p + 2] << 16)) | ((long)f[p + 3] << 24)
                                               : ((long)f[p] << 24) | (long)((f[p + 1] << 16) | (f[p + 2] << 8) | f[p + 3]);
                long ifd = u32(4);
                if (ifd <= 0 || ifd + 2 > f.Length) return false;
                int n = u16((int)ifd), photometric = -1, samples = 1;
                for (int k = 0; k < n; k++)
                {
                    int e = (int)ifd + 2 + 12 * k;
                    if (e + 12 > f.Length) break;
                    int tag = u16(e), typ = u16(e + 2);
                    int val = typ == 3 ? u16(e + 8) : (int)u32(e + 8);
                    if (tag == 262) photometric = val;
                    if (tag == 277) samples = val;
                }
                return (photometric == 0 || photometric == 1) && samples == 1;
            }
            return false;
        }

        /// <summary>Formats: bmp, png, jpeg (jpg; "jpeg N" sets the quality), tiff (tif). A file name without
        /// extension gets the format's extension.</summary>
        public static void Write(Img img, string format, string fileName)
        {
            string[] parts = format.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string fmt = parts.Length > 0 ? parts[0] : "";
            ImageFormat imf; string ext;
            switch (fmt)
            {
                case "bmp": imf = ImageFormat.Bmp; ext = ".bmp"; break;
                case "png": imf = ImageFormat.Png; ext = ".png"; break;
                case "jpeg": case "jpg": imf = ImageFormat.Jpeg; ext = ".jpg"; break;
                case "tiff": case "tif": imf = ImageFormat.Tiff; ext = ".tif"; break;
                default: throw new CalculatorException("WriteImage: image format '" + format + "' is not supported");
            }
            if (Path.GetExtension(fileName) == "") fileName += ext;
            int nch = img.Channels.Length;
            // Each value is clamped to 0..255 and rounded to a byte whatever the image type, so
            // uint2 and real images lose their range; the library writes uint2 images to PNG or
            // TIFF with 16 bits.
            if (nch != 1 && nch != 3) throw new CalculatorException("WriteImage: only 1- and 3-channel images can be written");
            int w = img.Width, h = img.Height;
            bool grey = nch == 1;
            if (grey && imf.Equals(ImageFormat.Tiff))
            {
                // System.Drawing on Mono cannot encode 8-bit indexed TIFF; grey TIFF is written directly.
                WriteGreyTiff(img, fileName);
                return;
            }
            if (grey && imf.Equals(ImageFormat.Jpeg))
            {
                // System.Drawing writes a grey bitmap as a three-component JPEG; a grey JPEG is written directly.
                int q;
                WriteGreyJpeg(img, fileName, parts.Length > 1 && int.TryParse(parts[1], out q) ? q : 90);
                return;
            }
            using (Bitmap bmp = new Bitmap(w, h, grey ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb))
            {
                if (grey)
                {
                    ColorPalette pal = bmp.Palette;
                    for (int i = 0; i < 256; i++) pal.Entries[i] = Color.FromArgb(255, i, i, i);
                    bmp.Palette = pal;
                }
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
                try
                {
                    int bpp = grey ? 1 : 3;
                    byte[] line = new byte[Math.Abs(bd.Stride)];
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            if (grey) line[x] = ToByte(img.Channels[0][i]);
                            else
                            {
                                line[x * bpp] = ToByte(img.Channels[2][i]);
                                line[x * bpp + 1] = ToByte(img.Channels[1][i]);
                                line[x * bpp + 2] = ToByte(img.Channels[0][i]);
                            }
                        }
                        Marshal.Copy(line, 0, IntPtr.Add(bd.Scan0, y * bd.Stride), w * bpp);
                    }
                }
                finally { bmp.UnlockBits(bd); }
                try
                {
                    Save(bmp, fileName, imf, parts);
                }
                catch (Exception e)
                {
                    throw new CalculatorException("WriteImage: could not write '" + fileName + "': " + e.Message);
                }
            }
        }

        /// <summary>Saves a bitmap in the format; for JPEG a number after the format name ("jpeg 80") is the quality.</summary>
        internal static void Save(Bitmap bmp, string fileName, ImageFormat format, string[] parts)
        {
            int quality;
            if (format.Equals(ImageFormat.Jpeg) && parts.Length > 1 && int.TryParse(parts[1], out quality))
            {
                ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (EncoderParameters ps = new EncoderParameters(1))
                {
                    ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                    bmp.Save(fileName, codec, ps);
                }
            }
            else bmp.Save(fileName, format);
        }

        /// <summary>An uncompressed 8-bit grey TIFF (one strip, BlackIsZero).</summary>
        static void WriteGreyTiff(Img img, string fileName)
        {
            int w = img.Width, h = img.Height;
            const int entries = 9;
            int ifdOffset = 8, dataOffset = ifdOffset + 2 + entries * 12 + 4;
            byte[] f = new byte[dataOffset + w * h];
            f[0] = (byte)'I'; f[1] = (byte)'I'; f[2] = 42; f[4] = (byte)ifdOffset;
            Action<int, int> put16 = (p, v) => { f[p] = (byte)v; f[p + 1] = (byte)(v >> 8); };
            Action<int, int> put32 = (p, v) => { put16(p, v & 0xFFFF); put16(p + 2, (v >> 16) & 0xFFFF); };
            put16(ifdOffset, entries);
            int[,] tags =
            {
                { 256, 4, w }, { 257, 4, h }, { 258, 3, 8 }, { 259, 3, 1 }, { 262, 3, 1 },
                { 273, 4, dataOffset }, { 277, 3, 1 }, { 278, 4, h }, { 279, 4, w * h }
            };
            for (int k = 0; k < entries; k++)
            {
                int e = ifdOffset + 2 + 12 * k;
                put16(e, tags[k, 0]); put16(e + 2, tags[k, 1]); put32(e + 4, 1);
                if (tags[k, 1] == 3) put16(e + 8, tags[k, 2]); else put32(e + 8, tags[k, 2]);
            }
            double[] ch = img.Channels[0];
            for (int i = 0; i < w * h; i++) f[dataOffset + i] = ToByte(ch[i]);
            try { File.WriteAllBytes(fileName, f); }
            catch (Exception e) { throw new CalculatorException("WriteImage: could not write '" + fileName + "': " + e.Message); }
        }

        /// <summary>A baseline single-component JPEG: flat quantisation from the quality, fixed-length Huffman
        /// codes (8 bits for AC symbols, 4 bits for DC sizes) declared in the file.</summary>
        static void WriteGreyJpeg(Img img, string fileName, int quality)
        {
            int w = img.Width, h = img.Height;
            if (w > 65535 || h > 65535) throw new CalculatorException("WriteImage: image too large for JPEG");
            int qv = quality >= 100 ? 1 : Math.Max(1, Math.Min(255, (100 - Math.Max(1, quality)) / 8 + 1));
            // zigzag order of the 8x8 coefficients
            int[] zig = new int[64];
            for (int k = 0, d = 0; d < 15; d++)
                for (int i = 0; i <= d; i++)
                {
                    int a = d % 2 == 0 ? d - i : i, b = d - a; // a = row, b = column
                    if (a < 8 && b < 8) zig[k++] = a * 8 + b;
                }
            double[,] cos = new double[8, 8];
            for (int x = 0; x < 8; x++)
                for (int u = 0; u < 8; u++) cos[x, u] = Math.Cos((2 * x + 1) * u * Math.PI / 16);

            MemoryStream ms = new MemoryStream();
            Action<int> b1 = v => ms.WriteByte((byte)v);
            Action<int> b2 = v => { b1(v >> 8); b1(v & 0xFF); };
            b2(0xFFD8);
            b2(0xFFE0); b2(16); foreach (char c in "JFIF") b1(c); b1(0); b1(1); b1(1); b1(0); b2(1); b2(1); b1(0); b1(0);
            b2(0xFFDB); b2(67); b1(0); for (int i = 0; i < 64; i++) b1(qv);
            b2(0xFFC0); b2(11); b1(8); b2(h); b2(w); b1(1); b1(1); b1(0x11); b1(0);
            // DC table: 12 sizes with 4-bit codes; AC table: 162 run/size symbols with 8-bit codes
            List<int> acSyms = new List<int> { 0x00, 0xF0 };
            for (int r = 0; r < 16; r++) for (int sz = 1; sz <= 10; sz++) acSyms.Add((r << 4) | sz);
            b2(0xFFC4); b2(2 + 17 + 12); b1(0x00);
            for (int l = 1; l <= 16; l++) b1(l == 4 ? 12 : 0);
            for (int i = 0; i < 12; i++) b1(i);
            b2(0xFFC4); b2(2 + 17 + acSyms.Count); b1(0x10);
            for (int l = 1; l <= 16; l++) b1(l == 8 ? acSyms.Count : 0);
            foreach (int sym in acSyms) b1(sym);
            int[] acCode = new int[256];
            for (int i = 0; i < acSyms.Count; i++) acCode[acSyms[i]] = i;
            b2(0xFFDA); b2(8); b1(1); b1(1); b1(0x00); b1(0); b1(63); b1(0);

            int bitBuf = 0, bitCount = 0;
            Action<int, int> bits = (value, n) =>
            {
                for (int i = n - 1; i >= 0; i--)
                {
                    bitBuf = (bitBuf << 1) | ((value >> i) & 1);
                    if (++bitCount == 8) { b1(bitBuf); if (bitBuf == 0xFF) b1(0); bitBuf = 0; bitCount = 0; }
                }
            };
            Func<int, int> size = v => { int a = Math.Abs(v), n = 0; while (a > 0) { n++; a >>= 1; } return n; };
            Action<int, int> amp = (v, n) => bits(v >= 0 ? v : v + (1 << n) - 1, n);

            double[] ch = img.Channels[0];
            double[] blk = new double[64];
            int[] coef = new int[64];
            int prevDc = 0;
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                            blk[y * 8 + x] = ToByte(ch[Math.Min(by + y, h - 1) * w + Math.Min(bx + x, w - 1)]) - 128.0;
                    for (int u = 0; u < 8; u++)
                        for (int v = 0; v < 8; v++)
                        {
                            double sum = 0;
                            for (int y = 0; y < 8; y++)
                                for (int x = 0; x < 8; x++) sum += blk[y * 8 + x] * cos[y, u] * cos[x, v];
                            double cu = u == 0 ? Math.Sqrt(0.5) : 1, cv = v == 0 ? Math.Sqrt(0.5) : 1;
                            coef[u * 8 + v] = (int)Math.Round(0.25 * cu * cv * sum / qv);
                        }
                    int dc = coef[0], diff = dc - prevDc, ds = size(diff);
                    prevDc = dc;
                    bits(ds, 4); amp(diff, ds);
                    int run = 0;
                    for (int k = 1; k < 64; k++)
                    {
                        int c = coef[zig[k]];
                        if (c == 0) { run++; continue; }
                        while (run > 15) { bits(acCode[0xF0], 8); run -= 16; }
                        int cs = size(c);
                        bits(acCode[(run << 4) | cs], 8); amp(c, cs);
                        run = 0;
                    }
                    if (run > 0) bits(acCode[0x00], 8);
                }
            if (bitCount > 0) bits((1 << (8 - bitCount)) - 1, 8 - bitCount);
            b2(0xFFD9);
            try { File.WriteAllBytes(fileName, ms.ToArray()); }
            catch (Exception e) { throw new CalculatorException("WriteImage: could not write '" + fileName + "': " + e.Message); }
        }

        static byte ToByte(double v)
        {
            return (byte)(v < 0 ? 0 : v > 255 ? 255 : Math.Round(v));
        }
    }
}
