// Stand-in for the outside image library's measuring operators (subpixel thresholds, line extraction,
// 1D edge measuring), written for this project. Operators not computed yet throw CalculatorException.NotYet
// (TupleSortIndex is computed, by the tuple's own TupleSortIndex).
using System;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        public static void ThresholdSubPix(HObject image, out HObject border, HTuple threshold)
        {
            throw CalculatorException.NotYet("ThresholdSubPix");
        }

        public static void LinesGauss(HObject image, out HObject lines, HTuple sigma, HTuple low, HTuple high,
            HTuple lightDark, HTuple extractWidth, HTuple lineModel, HTuple completeJunctions)
        {
            throw CalculatorException.NotYet("LinesGauss");
        }

        public static void LengthXld(HObject xld, out HTuple length)
        {
            throw CalculatorException.NotYet("LengthXld");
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
            throw CalculatorException.NotYet("GenMeasureRectangle2");
        }

        public static void MeasurePos(HObject image, HObject measureHandle, HTuple sigma, HTuple threshold,
            HTuple transition, HTuple select, out HTuple rowEdge, out HTuple columnEdge, out HTuple amplitude,
            out HTuple distance)
        {
            throw CalculatorException.NotYet("MeasurePos");
        }

        public static void UnionAdjacentRegions(HObject regions, out HObject regionsUnion, HTuple maxRowDistance,
            HTuple maxColumnDistance, HTuple maxGap)
        {
            throw CalculatorException.NotYet("UnionAdjacentRegions");
        }
    }
}
