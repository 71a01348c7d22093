// Stand-in for the outside image library's control tuple (HTuple), written for this project.
// It is our own code, written from the callers in src/ and from the library's public documented
// behaviour of control tuples and of the tuple_* operators; it is not the library's code.
//
// An HTuple is an ordered list of values. Each value is one of:
//   - an integer, stored as long,
//   - a real, stored as double,
//   - a string,
//   - a handle: any other object (an IntPtr, a window or model object of the other stand-ins).
// Arithmetic works element by element; a one-element tuple is paired with every element of the
// other tuple, and an empty operand gives an empty result. Integer with integer stays integer
// (division truncates toward zero), any real makes the result real, and "+" with a string on
// either side joins the values as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Calculators
{
    public class HTuple
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly List<object> values;

        #region Construction

        public HTuple()
        {
            values = new List<object>();
        }

        /// <summary>true is stored as the integer 1, false as 0.</summary>
        public HTuple(bool value) : this()
        {
            values.Add(value ? 1L : 0L);
        }

        public HTuple(int value) : this()
        {
            values.Add((long)value);
        }

        public HTuple(long value) : this()
        {
            values.Add(value);
        }

        public HTuple(double value) : this()
        {
            values.Add(value);
        }

        /// <summary>A null string is stored as the empty string.</summary>
        public HTuple(string value) : this()
        {
            values.Add(value ?? "");
        }

        /// <summary>A handle value.</summary>
        public HTuple(IntPtr handle) : this()
        {
            values.Add(handle);
        }

        /// <summary>
        /// Numbers become integers or reals, strings stay strings, arrays and tuples add each of
        /// their elements, null adds nothing, anything else is kept as a handle.
        /// </summary>
        public HTuple(object value) : this()
        {
            AddNormalized(values, value);
        }

        /// <summary>Copy; null gives an empty tuple.</summary>
        public HTuple(HTuple tuple) : this()
        {
            if (!ReferenceEquals(tuple, null))
                values.AddRange(tuple.values);
        }

        /// <summary>Concatenation of the given tuples in order (null ones are skipped).</summary>
        public HTuple(params HTuple[] tuples) : this()
        {
            if (tuples == null)
                return;
            foreach (HTuple t in tuples)
                if (!ReferenceEquals(t, null))
                    values.AddRange(t.values);
        }

        public HTuple(int[] array) : this()
        {
            if (array != null)
                foreach (int v in array)
                    values.Add((long)v);
        }

        public HTuple(long[] array) : this()
        {
            if (array != null)
                foreach (long v in array)
                    values.Add(v);
        }

        public HTuple(double[] array) : this()
        {
            if (array != null)
                foreach (double v in array)
                    values.Add(v);
        }

        public HTuple(string[] array) : this()
        {
            if (array != null)
                foreach (string v in array)
                    values.Add(v ?? "");
        }

        private HTuple(List<object> list, bool takeOwnership)
        {
            values = takeOwnership ? list : new List<object>(list);
        }

        private static HTuple Own(List<object> list)
        {
            return new HTuple(list, true);
        }

        private static HTuple Single(object raw)
        {
            return Own(new List<object> { raw });
        }

        #endregion

        #region Conversions

        public static implicit operator HTuple(int value) { return new HTuple(value); }
        public static implicit operator HTuple(long value) { return new HTuple(value); }
        public static implicit operator HTuple(double value) { return new HTuple(value); }
        public static implicit operator HTuple(string value) { return new HTuple(value); }
        public static implicit operator HTuple(IntPtr value) { return new HTuple(value); }
        public static implicit operator HTuple(int[] value) { return new HTuple(value); }
        public static implicit operator HTuple(long[] value) { return new HTuple(value); }
        public static implicit operator HTuple(double[] value) { return new HTuple(value); }
        public static implicit operator HTuple(string[] value) { return new HTuple(value); }

        /// <summary>The first element as int (a real is truncated toward zero).</summary>
        public static implicit operator int(HTuple t) { return Need(t).I; }

        /// <summary>The first element as double.</summary>
        public static implicit operator double(HTuple t) { return Need(t).D; }

        /// <summary>The first element, which must be a string.</summary>
        public static explicit operator string(HTuple t) { return Need(t).S; }

        private static HTuple Need(HTuple t)
        {
            if (ReferenceEquals(t, null))
                throw Error("the tuple is null");
            return t;
        }

        #endregion

        #region Element access

        /// <summary>Number of elements.</summary>
        public int Length
        {
            get { return values.Count; }
        }

        /// <summary>The first element as int; a real is truncated toward zero.</summary>
        public int I
        {
            get { return unchecked((int)ToLong(First("I"), "I")); }
        }

        /// <summary>The first element as long; a real is truncated toward zero.</summary>
        public long L
        {
            get { return ToLong(First("L"), "L"); }
        }

        /// <summary>The first element as double; an integer is converted.</summary>
        public double D
        {
            get { return ToDouble(First("D"), "D"); }
        }

        /// <summary>The first element, which must be a string.</summary>
        public string S
        {
            get
            {
                object v = First("S");
                string s = v as string;
                if (s == null)
                    throw Error("element is " + KindName(v) + ", not a string");
                return s;
            }
        }

        private object First(string what)
        {
            if (values.Count == 0)
                throw Error("cannot read " + what + " of an empty tuple");
            return values[0];
        }

        /// <summary>
        /// Get: the element as a one-element tuple. Set: replaces the element; an index equal to
        /// Length appends, a larger index first pads with integer 0.
        /// </summary>
        public HTuple this[int index]
        {
            get
            {
                CheckIndex(index);
                return Single(values[index]);
            }
            set
            {
                SetAt(index, value);
            }
        }

        /// <summary>
        /// Get: the elements at the given indices. Set: every index gets the one value, or the
        /// values pairwise if there are as many values as indices.
        /// </summary>
        public HTuple this[HTuple index]
        {
            get
            {
                return TupleSelect(index);
            }
            set
            {
                List<int> idx = Indices(index);
                int nv = ReferenceEquals(value, null) ? 0 : value.Length;
                if (nv != 1 && nv != idx.Count)
                    throw Error("cannot assign " + nv + " values to " + idx.Count + " indices");
                for (int k = 0; k < idx.Count; k++)
                    SetAt(idx[k], nv == 1 ? value : Single(value.values[k]));
            }
        }

        private void SetAt(int index, HTuple value)
        {
            if (ReferenceEquals(value, null) || value.Length != 1)
                throw Error("an element must be assigned exactly one value");
            if (index < 0)
                throw Error("index " + index + " is negative");
            while (values.Count < index)
                values.Add(0L);
            if (index == values.Count)
                values.Add(value.values[0]);
            else
                values[index] = value.values[0];
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= values.Count)
                throw Error("index " + index + " is out of range for a tuple of length " + values.Count);
        }

        public double[] ToDArr()
        {
            return values.Select(v => ToDouble(v, "ToDArr")).ToArray();
        }

        public int[] ToIArr()
        {
            return values.Select(v => unchecked((int)ToLong(v, "ToIArr"))).ToArray();
        }

        public long[] ToLArr()
        {
            return values.Select(v => ToLong(v, "ToLArr")).ToArray();
        }

        /// <summary>All elements, which must be strings.</summary>
        public string[] ToSArr()
        {
            return values.Select(v =>
            {
                string s = v as string;
                if (s == null)
                    throw Error("ToSArr: element is " + KindName(v) + ", not a string");
                return s;
            }).ToArray();
        }

        public HTuple Clone()
        {
            return new HTuple(values, false);
        }

        /// <summary>
        /// Loop test of exported for-loops: true while this value has not passed finalValue,
        /// i.e. this &lt;= finalValue for a positive increment and this &gt;= finalValue otherwise.
        /// </summary>
        public bool Continue(HTuple finalValue, HTuple increment)
        {
            double step = Need(increment).D;
            double current = D;
            double end = Need(finalValue).D;
            return step > 0 ? current <= end : current >= end;
        }

        #endregion

        #region Raw access for the other stand-in types

        /// <summary>A tuple of the given raw values (numbers are normalized to long/double).</summary>
        internal static HTuple FromList(IEnumerable<object> items)
        {
            List<object> list = new List<object>();
            if (items != null)
                foreach (object o in items)
                    AddNormalized(list, o);
            return Own(list);
        }

        /// <summary>A one-element tuple holding the object itself as a handle.</summary>
        internal static HTuple FromHandle(object handle)
        {
            return Single(handle);
        }

        /// <summary>Copy of the raw values: long, double, string or a handle object.</summary>
        internal object[] Values
        {
            get { return values.ToArray(); }
        }

        internal object Raw(int i)
        {
            CheckIndex(i);
            return values[i];
        }

        internal void SetRaw(int i, object value)
        {
            List<object> one = new List<object>();
            AddNormalized(one, value);
            if (one.Count != 1)
                throw Error("SetRaw needs exactly one value");
            SetAt(i, Single(one[0]));
        }

        /// <summary>Appends a value (arrays and tuples add each element).</summary>
        internal void Append(object value)
        {
            AddNormalized(values, value);
        }

        internal bool IsInt(int i) { return Raw(i) is long; }
        internal bool IsReal(int i) { return Raw(i) is double; }
        internal bool IsNumber(int i) { return IsNum(Raw(i)); }
        internal bool IsString(int i) { return Raw(i) is string; }
        internal bool IsHandle(int i) { return IsHandleValue(Raw(i)); }

        internal double DoubleAt(int i) { return ToDouble(Raw(i), "element"); }
        internal long LongAt(int i) { return ToLong(Raw(i), "element"); }

        /// <summary>The element as text: strings as they are, numbers in default format.</summary>
        internal string TextAt(int i) { return Text(Raw(i)); }

        /// <summary>The default text of a raw value (integers plainly, reals like "%g").</summary>
        internal static string FormatValue(object raw) { return Text(raw); }

        #endregion

        #region Operators

        public static HTuple operator +(HTuple a, HTuple b)
        {
            return ElementWise(a, b, "add", AddElem);
        }

        public static HTuple operator -(HTuple a, HTuple b)
        {
            return ElementWise(a, b, "sub", (x, y) =>
                Arith(x, y, "sub", (p, q) => unchecked(p - q), (p, q) => p - q));
        }

        public static HTuple operator *(HTuple a, HTuple b)
        {
            return ElementWise(a, b, "mult", (x, y) =>
                Arith(x, y, "mult", (p, q) => unchecked(p * q), (p, q) => p * q));
        }

        public static HTuple operator /(HTuple a, HTuple b)
        {
            return ElementWise(a, b, "div", DivElem);
        }

        public static HTuple operator %(HTuple a, HTuple b)
        {
            return ElementWise(a, b, "mod", ModElem);
        }

        public static HTuple operator -(HTuple a)
        {
            return Map(a, "neg", v =>
            {
                if (v is long) return unchecked(-(long)v);
                if (v is double) return -(double)v;
                throw TypeError("neg", v);
            });
        }

        /// <summary>Whole tuples compared lexicographically, like TupleLess.</summary>
        public static bool operator <(HTuple a, HTuple b) { return Compare(a, b, "less") < 0; }
        public static bool operator >(HTuple a, HTuple b) { return Compare(a, b, "greater") > 0; }
        public static bool operator <=(HTuple a, HTuple b) { return Compare(a, b, "less_equal") <= 0; }
        public static bool operator >=(HTuple a, HTuple b) { return Compare(a, b, "greater_equal") >= 0; }

        /// <summary>Whole tuples compared by value, like TupleEqual; null equals only null.</summary>
        public static bool operator ==(HTuple a, HTuple b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return ReferenceEquals(a, null) && ReferenceEquals(b, null);
            return ValueEquals(a, b);
        }

        public static bool operator !=(HTuple a, HTuple b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            HTuple other = obj as HTuple;
            return !ReferenceEquals(other, null) && ValueEquals(this, other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int h = 17;
                foreach (object v in values)
                {
                    int e;
                    if (v is long) e = ((double)(long)v).GetHashCode();
                    else if (v is double) e = ((double)v).GetHashCode();
                    else e = v.GetHashCode();
                    h = h * 31 + e;
                }
                return h;
            }
        }

        /// <summary>One element: its text. Otherwise the elements in brackets, comma separated.</summary>
        public override string ToString()
        {
            if (values.Count == 1)
                return Text(values[0]);
            return "[" + string.Join(", ", values.Select(Text)) + "]";
        }

        #endregion

        #region Tuple operators

        public HTuple TupleConcat(HTuple t)
        {
            return new HTuple(this, t);
        }

        public HTuple TupleLength()
        {
            return new HTuple(values.Count);
        }

        /// <summary>The elements at the given indices (each must be in range).</summary>
        public HTuple TupleSelect(HTuple index)
        {
            List<object> result = new List<object>();
            foreach (int i in Indices(index))
            {
                CheckIndex(i);
                result.Add(values[i]);
            }
            return Own(result);
        }

        /// <summary>
        /// Elements left..right inclusive; right == left - 1 gives an empty tuple.
        /// </summary>
        public HTuple TupleSelectRange(HTuple leftIndex, HTuple rightIndex)
        {
            int l = SingleIndex(leftIndex, "select_range");
            int r = SingleIndex(rightIndex, "select_range");
            if (l < 0 || r >= values.Count || r < l - 1)
                throw Error("select_range: range " + l + ".." + r + " is invalid for a tuple of length " + values.Count);
            return Own(values.GetRange(l, r - l + 1));
        }

        public HTuple TupleAdd(HTuple s2)
        {
            return this + s2;
        }

        public HTuple TupleSum()
        {
            if (values.Count == 0)
                return new HTuple();
            if (values.All(v => v is string))
                return new HTuple(string.Concat(values.Cast<string>()));
            RequireNumbers("sum");
            if (values.All(v => v is long))
            {
                long s = 0;
                foreach (object v in values) s = unchecked(s + (long)v);
                return new HTuple(s);
            }
            double d = 0;
            foreach (object v in values) d += ToDouble(v, "sum");
            return new HTuple(d);
        }

        public HTuple TupleMax()
        {
            return Extreme("max", 1);
        }

        public HTuple TupleMin()
        {
            return Extreme("min", -1);
        }

        public HTuple TupleAbs()
        {
            return Map(this, "abs", v =>
            {
                if (v is long) return Math.Abs((long)v);
                if (v is double) return Math.Abs((double)v);
                throw TypeError("abs", v);
            });
        }

        /// <summary>Nearest integer (halves away from zero); the result is an integer.</summary>
        public HTuple TupleRound()
        {
            return Map(this, "round", v =>
            {
                if (v is long) return v;
                if (v is double) return (long)Math.Round((double)v, MidpointRounding.AwayFromZero);
                throw TypeError("round", v);
            });
        }

        /// <summary>Integer part (truncation toward zero); the result is an integer.</summary>
        public HTuple TupleInt()
        {
            return Map(this, "int", v =>
            {
                if (v is long) return v;
                if (v is double) return (long)Math.Truncate((double)v);
                throw TypeError("int", v);
            });
        }

        public HTuple TupleRad()
        {
            return Map(this, "rad", v => ToDouble(v, "rad") * Math.PI / 180.0);
        }

        public HTuple TupleDeg()
        {
            return Map(this, "deg", v => ToDouble(v, "deg") * 180.0 / Math.PI);
        }

        public HTuple TupleSin()
        {
            return Map(this, "sin", v => Math.Sin(ToDouble(v, "sin")));
        }

        public HTuple TupleCos()
        {
            return Map(this, "cos", v => Math.Cos(ToDouble(v, "cos")));
        }

        /// <summary>Element-wise logical and of integers; the result is 0 or 1.</summary>
        public HTuple TupleAnd(HTuple t)
        {
            return ElementWise(this, t, "and", (x, y) =>
            {
                if (!(x is long)) throw TypeError("and", x);
                if (!(y is long)) throw TypeError("and", y);
                return ((long)x != 0 && (long)y != 0) ? 1L : 0L;
            });
        }

        /// <summary>1 if both tuples have the same length and equal elements, else 0.</summary>
        public HTuple TupleEqual(HTuple t)
        {
            return new HTuple(ValueEquals(this, t ?? new HTuple()) ? 1 : 0);
        }

        public HTuple TupleNotEqual(HTuple t)
        {
            return new HTuple(ValueEquals(this, t ?? new HTuple()) ? 0 : 1);
        }

        /// <summary>1 if this tuple is lexicographically greater than t, else 0.</summary>
        public HTuple TupleGreater(HTuple t)
        {
            return new HTuple(Compare(this, t, "greater") > 0 ? 1 : 0);
        }

        public HTuple TupleGreaterEqual(HTuple t)
        {
            return new HTuple(Compare(this, t, "greater_equal") >= 0 ? 1 : 0);
        }

        /// <summary>1 if this tuple is lexicographically less than t, else 0.</summary>
        public HTuple TupleLess(HTuple t)
        {
            return new HTuple(Compare(this, t, "less") < 0 ? 1 : 0);
        }

        /// <summary>Indices that sort the tuple ascending (stable).</summary>
        public HTuple TupleSortIndex()
        {
            if (values.Count == 0)
                return new HTuple();
            bool strings = values.All(v => v is string);
            if (!strings)
                RequireNumbers("sort_index");
            List<int> order = Enumerable.Range(0, values.Count)
                .OrderBy(i => values[i], Comparer<object>.Create((x, y) => CompareElem(x, y, "sort_index")))
                .ToList();
            return Own(order.Select(i => (object)(long)i).ToList());
        }

        /// <summary>
        /// Splits strings at any of the separator characters. Runs of separators count as one, and
        /// separators at the start or end give no empty strings. One separator string applies to
        /// every string; one string is split by each separator string; otherwise pairwise.
        /// </summary>
        public HTuple TupleSplit(HTuple separator)
        {
            HTuple sep = separator ?? new HTuple();
            foreach (object v in values.Concat(sep.values))
                if (!(v is string))
                    throw TypeError("split", v);
            List<object> result = new List<object>();
            int ns = values.Count, np = sep.values.Count;
            if (ns == 0 || np == 0)
                return Own(result);
            if (np == 1)
                foreach (object s in values) SplitOne((string)s, (string)sep.values[0], result);
            else if (ns == 1)
                foreach (object p in sep.values) SplitOne((string)values[0], (string)p, result);
            else if (ns == np)
                for (int i = 0; i < ns; i++) SplitOne((string)values[i], (string)sep.values[i], result);
            else
                throw Error("split: " + ns + " strings and " + np + " separators do not match");
            return Own(result);
        }

        private static void SplitOne(string s, string separators, List<object> result)
        {
            if (separators.Length == 0)
            {
                if (s.Length > 0)
                    result.Add(s);
                return;
            }
            foreach (string part in s.Split(separators.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                result.Add(part);
        }

        /// <summary>
        /// Converts every element to a string with a printf-like format
        /// [flags][width][.precision][conversion]: flags '-', '+', ' ', '#', '0'; conversions
        /// d i o x X (integers; reals are truncated), f e E g G (reals; integers are converted),
        /// s (any value as text). Without a conversion character integers use d, reals f and
        /// strings s. One format applies to all elements, or one format per element.
        /// </summary>
        public HTuple TupleString(HTuple format)
        {
            HTuple fmt = format ?? new HTuple();
            int n = values.Count, nf = fmt.Length;
            List<object> result = new List<object>();
            if (n == 0 || nf == 0)
                return Own(result);
            if (nf != 1 && nf != n)
                throw Error("string: " + nf + " formats for " + n + " values");
            FormatSpec shared = nf == 1 ? FormatSpec.Parse(FormatText(fmt.values[0])) : null;
            for (int i = 0; i < n; i++)
            {
                FormatSpec spec = shared ?? FormatSpec.Parse(FormatText(fmt.values[i]));
                result.Add(spec.Apply(values[i]));
            }
            return Own(result);
        }

        private static string FormatText(object f)
        {
            string s = f as string;
            if (s == null)
                throw Error("string: the format must be a string, not " + KindName(f));
            return s;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Every error in this stub is thrown as a CalculatorException whose message starts with
        /// "HTuple: ". The library instead throws its own exception types: one for reading an
        /// element as the wrong type, and another when a tuple operator fails.
        /// </summary>
        private static CalculatorException Error(string message)
        {
            return new CalculatorException("HTuple: " + message);
        }

        private static CalculatorException TypeError(string op, object v)
        {
            return Error(op + ": wrong type of element (" + KindName(v) + ")");
        }

        private static string KindName(object v)
        {
            if (v is long) return "integer";
            if (v is double) return "real";
            if (v is string) return "string";
            return "handle";
        }

        private static bool IsNum(object v)
        {
            return v is long || v is double;
        }

        private static bool IsHandleValue(object v)
        {
            return !(v is long || v is double || v is string);
        }

        private static long ToLong(object v, string what)
        {
            if (v is long) return (long)v;
            if (v is double)
            {
                double d = (double)v;
                if (double.IsNaN(d) || double.IsInfinity(d))
                    throw Error(what + ": " + Text(v) + " is not a finite number");
                return (long)Math.Truncate(d);
            }
            throw Error(what + ": element is " + KindName(v) + ", not a number");
        }

        private static double ToDouble(object v, string what)
        {
            if (v is double) return (double)v;
            if (v is long) return (long)v;
            throw Error(what + ": element is " + KindName(v) + ", not a number");
        }

        private static int ToIndex(object v, string what)
        {
            long l;
            if (v is long)
                l = (long)v;
            else if (v is double && Math.Floor((double)v) == (double)v && !double.IsInfinity((double)v))
                l = (long)(double)v;
            else
                throw Error(what + ": index " + Text(v) + " is not an integer");
            if (l < int.MinValue || l > int.MaxValue)
                throw Error(what + ": index " + l + " is out of range");
            return (int)l;
        }

        private static List<int> Indices(HTuple index)
        {
            List<int> list = new List<int>();
            if (!ReferenceEquals(index, null))
                foreach (object v in index.values)
                    list.Add(ToIndex(v, "index"));
            return list;
        }

        private static int SingleIndex(HTuple t, string what)
        {
            if (ReferenceEquals(t, null) || t.Length != 1)
                throw Error(what + ": an index must be a single value");
            return ToIndex(t.values[0], what);
        }

        private void RequireNumbers(string op)
        {
            foreach (object v in values)
                if (!IsNum(v))
                    throw Error(op + ": strings, numbers and handles cannot be mixed (" + KindName(v) + ")");
        }

        private static void AddNormalized(List<object> dst, object v)
        {
            if (v == null)
                return;
            HTuple t = v as HTuple;
            if (!ReferenceEquals(t, null))
            {
                dst.AddRange(t.values);
                return;
            }
            if (v is string) { dst.Add(v); return; }
            Array arr = v as Array;
            if (arr != null)
            {
                foreach (object e in arr)
                    AddNormalized(dst, e);
                return;
            }
            if (v is long || v is double) { dst.Add(v); return; }
            if (v is bool) { dst.Add((bool)v ? 1L : 0L); return; }
            if (v is char) { dst.Add(v.ToString()); return; }
            if (v is int) { dst.Add((long)(int)v); return; }
            if (v is short) { dst.Add((long)(short)v); return; }
            if (v is sbyte) { dst.Add((long)(sbyte)v); return; }
            if (v is byte) { dst.Add((long)(byte)v); return; }
            if (v is ushort) { dst.Add((long)(ushort)v); return; }
            if (v is uint) { dst.Add((long)(uint)v); return; }
            if (v is ulong) { dst.Add(unchecked((long)(ulong)v)); return; }
            if (v is float) { dst.Add((double)(float)v); return; }
            if (v is decimal) { dst.Add((double)(decimal)v); return; }
            dst.Add(v);
        }

        private static List<object> Vals(HTuple t)
        {
            return ReferenceEquals(t, null) ? new List<object>() : t.values;
        }

        private static HTuple ElementWise(HTuple a, HTuple b, string op, Func<object, object, object> f)
        {
            List<object> va = Vals(a), vb = Vals(b);
            int na = va.Count, nb = vb.Count;
            List<object> result = new List<object>();
            if (na == 0 || nb == 0)
                return Own(result);
            if (na != nb && na != 1 && nb != 1)
                throw Error(op + ": tuples of different lengths (" + na + " and " + nb + ")");
            int n = Math.Max(na, nb);
            for (int i = 0; i < n; i++)
                result.Add(f(va[na == 1 ? 0 : i], vb[nb == 1 ? 0 : i]));
            return Own(result);
        }

        private static HTuple Map(HTuple t, string op, Func<object, object> f)
        {
            return Own(Vals(t).Select(f).ToList());
        }

        private static object Arith(object x, object y, string op, Func<long, long, long> fi, Func<double, double, double> fd)
        {
            if (!IsNum(x)) throw TypeError(op, x);
            if (!IsNum(y)) throw TypeError(op, y);
            if (x is long && y is long)
                return fi((long)x, (long)y);
            return fd(ToDouble(x, op), ToDouble(y, op));
        }

        private static object AddElem(object x, object y)
        {
            if (x is string || y is string)
            {
                if (IsHandleValue(x) && !(x is string)) throw TypeError("add", x);
                if (IsHandleValue(y) && !(y is string)) throw TypeError("add", y);
                return Text(x) + Text(y);
            }
            return Arith(x, y, "add", (p, q) => unchecked(p + q), (p, q) => p + q);
        }

        private static object DivElem(object x, object y)
        {
            if (!IsNum(x)) throw TypeError("div", x);
            if (!IsNum(y)) throw TypeError("div", y);
            if (x is long && y is long)
            {
                long q = (long)y;
                if (q == 0) throw Error("div: division by zero");
                if (q == -1) return unchecked(-(long)x);
                return (long)x / q;
            }
            double d = ToDouble(y, "div");
            if (d == 0.0) throw Error("div: division by zero");
            return ToDouble(x, "div") / d;
        }

        private static object ModElem(object x, object y)
        {
            if (!(x is long)) throw TypeError("mod", x);
            if (!(y is long)) throw TypeError("mod", y);
            long q = (long)y;
            if (q == 0) throw Error("mod: division by zero");
            if (q == -1) return 0L;
            return (long)x % q;
        }

        private static bool ElemEquals(object x, object y)
        {
            if (x is long && y is long) return (long)x == (long)y;
            if (IsNum(x) && IsNum(y)) return ToDouble(x, "equal") == ToDouble(y, "equal");
            if (x is string && y is string) return string.Equals((string)x, (string)y, StringComparison.Ordinal);
            if (IsHandleValue(x) && IsHandleValue(y)) return Equals(x, y);
            return false;
        }

        private static bool ValueEquals(HTuple a, HTuple b)
        {
            List<object> va = Vals(a), vb = Vals(b);
            if (va.Count != vb.Count)
                return false;
            for (int i = 0; i < va.Count; i++)
                if (!ElemEquals(va[i], vb[i]))
                    return false;
            return true;
        }

        private static int CompareElem(object x, object y, string op)
        {
            if (x is long && y is long) return ((long)x).CompareTo((long)y);
            if (IsNum(x) && IsNum(y)) return ToDouble(x, op).CompareTo(ToDouble(y, op));
            if (x is string && y is string) return Math.Sign(string.CompareOrdinal((string)x, (string)y));
            throw Error(op + ": cannot compare " + KindName(x) + " with " + KindName(y));
        }

        /// <summary>
        /// Lexicographic comparison: the first unequal pair decides; if one tuple is a prefix of
        /// the other, the shorter one is less.
        /// </summary>
        private static int Compare(HTuple a, HTuple b, string op)
        {
            List<object> va = Vals(a), vb = Vals(b);
            int n = Math.Min(va.Count, vb.Count);
            for (int i = 0; i < n; i++)
            {
                int c = CompareElem(va[i], vb[i], op);
                if (c != 0)
                    return c;
            }
            return va.Count.CompareTo(vb.Count);
        }

        private HTuple Extreme(string op, int sign)
        {
            if (values.Count == 0)
                throw Error(op + ": the tuple is empty");
            bool strings = values.All(v => v is string);
            if (!strings)
                RequireNumbers(op);
            object best = values[0];
            foreach (object v in values.Skip(1))
                if (sign * CompareElem(v, best, op) > 0)
                    best = v;
            if (!strings && values.Any(v => v is double))
                best = ToDouble(best, op);
            return Single(best);
        }

        /// <summary>Default text of a value: strings as they are, integers plainly, reals as "%g".</summary>
        private static string Text(object v)
        {
            if (v is string) return (string)v;
            if (v is long) return ((long)v).ToString(Inv);
            if (v is double) return FormatSpec.DefaultReal.Apply(v);
            return v == null ? "" : v.ToString();
        }

        #endregion

        #region printf-like formatting

        private sealed class FormatSpec
        {
            public static readonly FormatSpec DefaultReal = new FormatSpec { Conv = 'g' };

            public bool Left, Plus, Space, Alt, Zero;
            public int Width = -1;
            public int Precision = -1;
            public char Conv;

            public static FormatSpec Parse(string f)
            {
                FormatSpec s = new FormatSpec();
                int i = 0;
                if (f.StartsWith("%"))
                    i = 1;
                for (; i < f.Length; i++)
                {
                    char c = f[i];
                    if (c == '-') s.Left = true;
                    else if (c == '+') s.Plus = true;
                    else if (c == ' ') s.Space = true;
                    else if (c == '#') s.Alt = true;
                    else if (c == '0') s.Zero = true;
                    else break;
                }
                int start = i;
                while (i < f.Length && char.IsDigit(f[i])) i++;
                if (i > start)
                    s.Width = int.Parse(f.Substring(start, i - start), Inv);
                if (i < f.Length && f[i] == '.')
                {
                    i++;
                    start = i;
                    while (i < f.Length && char.IsDigit(f[i])) i++;
                    s.Precision = i > start ? int.Parse(f.Substring(start, i - start), Inv) : 0;
                }
                if (i < f.Length)
                {
                    char c = f[i++];
                    if ("dioxXeEfgGs".IndexOf(c) < 0)
                        throw Error("string: unknown conversion '" + c + "' in format '" + f + "'");
                    s.Conv = c;
                }
                if (i != f.Length)
                    throw Error("string: invalid format '" + f + "'");
                return s;
            }

            public string Apply(object v)
            {
                char conv = Conv;
                if (conv == '\0')
                    conv = v is long ? 'd' : v is double ? 'f' : 's';
                switch (conv)
                {
                    case 's':
                        {
                            string text = Text(v);
                            if (Precision >= 0 && text.Length > Precision)
                                text = text.Substring(0, Precision);
                            return Pad(text);
                        }
                    case 'd':
                    case 'i':
                        return FormatInteger(ToLong(v, "string"));
                    case 'o':
                    case 'x':
                    case 'X':
                        return FormatUnsigned(ToLong(v, "string"), conv);
                    default:
                        return FormatReal(ToDouble(v, "string"), conv);
                }
            }

            private string Pad(string text)
            {
                if (Width <= text.Length)
                    return text;
                return Left ? text.PadRight(Width) : text.PadLeft(Width);
            }

            /// <summary>Pads with zeros between sign/prefix and digits when the '0' flag applies.</summary>
            private string Assemble(string prefix, string digits, bool zeroAllowed)
            {
                if (Zero && !Left && zeroAllowed && Width > prefix.Length + digits.Length)
                    digits = digits.PadLeft(Width - prefix.Length, '0');
                return Pad(prefix + digits);
            }

            private string Sign(bool negative)
            {
                return negative ? "-" : Plus ? "+" : Space ? " " : "";
            }

            private string FormatInteger(long n)
            {
                string digits = n == long.MinValue
                    ? "9223372036854775808"
                    : Math.Abs(n).ToString(Inv);
                if (Precision >= 0)
                    digits = (Precision == 0 && n == 0) ? "" : digits.PadLeft(Precision, '0');
                return Assemble(Sign(n < 0), digits, Precision < 0);
            }

            private string FormatUnsigned(long n, char conv)
            {
                ulong u = unchecked((ulong)n);
                string digits;
                if (conv == 'o')
                {
                    StringBuilder sb = new StringBuilder();
                    do { sb.Insert(0, (char)('0' + (int)(u % 8))); u /= 8; } while (u != 0);
                    digits = sb.ToString();
                }
                else
                {
                    digits = unchecked((ulong)n).ToString(conv == 'x' ? "x" : "X", Inv);
                }
                if (Precision >= 0)
                    digits = (Precision == 0 && n == 0) ? "" : digits.PadLeft(Precision, '0');
                string prefix = "";
                if (Alt)
                {
                    if (conv == 'o' && !digits.StartsWith("0")) digits = "0" + digits;
                    else if (conv != 'o' && n != 0) prefix = conv == 'x' ? "0x" : "0X";
                }
                return Assemble(prefix, digits, Precision < 0);
            }

            private string FormatReal(double d, char conv)
            {
                bool upper = conv == 'E' || conv == 'G';
                bool negative = d < 0 || (d == 0 && BitConverter.DoubleToInt64Bits(d) < 0);
                if (double.IsNaN(d))
                    return Pad((upper ? "NAN" : "nan"));
                if (double.IsInfinity(d))
                    return Pad(Sign(negative) + (upper ? "INF" : "inf"));
                double a = Math.Abs(d);
                int prec = Precision < 0 ? 6 : Precision;
                string body;
                switch (conv)
                {
                    case 'f':
                        body = Fixed(a, prec);
                        break;
                    case 'e':
                    case 'E':
                        body = Exponential(a, prec, upper);
                        break;
                    default:
                        {
                            int p = prec == 0 ? 1 : prec;
                            int x = a == 0 ? 0 : ExponentOf(a, p - 1);
                            if (p > x && x >= -4)
                            {
                                body = Fixed(a, p - 1 - x);
                                if (!Alt) body = TrimFraction(body);
                            }
                            else
                            {
                                body = Exponential(a, p - 1, upper);
                                if (!Alt)
                                {
                                    int e = body.IndexOf(upper ? 'E' : 'e');
                                    body = TrimFraction(body.Substring(0, e)) + body.Substring(e);
                                }
                            }
                            break;
                        }
                }
                return Assemble(Sign(negative), body, true);
            }

            private string Fixed(double a, int prec)
            {
                string s = a.ToString("F" + prec, Inv);
                if (prec == 0 && Alt) s += ".";
                return s;
            }

            private string Exponential(double a, int prec, bool upper)
            {
                string s = a.ToString("E" + prec, Inv);
                int e = s.IndexOf('E');
                string mantissa = s.Substring(0, e);
                int exp = int.Parse(s.Substring(e + 1), NumberStyles.AllowLeadingSign, Inv);
                if (prec == 0 && Alt) mantissa += ".";
                return mantissa + (upper ? "E" : "e") + (exp < 0 ? "-" : "+") + Math.Abs(exp).ToString("00", Inv);
            }

            /// <summary>Decimal exponent of a after rounding to prec digits after the point.</summary>
            private static int ExponentOf(double a, int prec)
            {
                string s = a.ToString("E" + prec, Inv);
                return int.Parse(s.Substring(s.IndexOf('E') + 1), NumberStyles.AllowLeadingSign, Inv);
            }

            private static string TrimFraction(string s)
            {
                if (s.IndexOf('.') < 0)
                    return s;
                s = s.TrimEnd('0');
                return s.EndsWith(".") ? s.Substring(0, s.Length - 1) : s;
            }
        }

        #endregion
    }
}
