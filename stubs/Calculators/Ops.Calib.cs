// Stand-in for the outside image library's calibration and contour-geometry operators, written for this
// project. Operators not computed yet throw CalculatorException.NotYet.
using System;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        public static void VectorToHomMat2d(HTuple px, HTuple py, HTuple qx, HTuple qy, out HTuple homMat2D)
        {
            throw CalculatorException.NotYet("VectorToHomMat2d");
        }

        public static void ReadTuple(HTuple fileName, out HTuple tuple)
        {
            throw CalculatorException.NotYet("ReadTuple");
        }

        public static void WriteTuple(HTuple tuple, HTuple fileName)
        {
            throw CalculatorException.NotYet("WriteTuple");
        }

        public static void Skeleton(HObject region, out HObject skeleton)
        {
            throw CalculatorException.NotYet("Skeleton");
        }

        public static void GenContoursSkeletonXld(HObject skeleton, out HObject contours, HTuple length, HTuple mode)
        {
            throw CalculatorException.NotYet("GenContoursSkeletonXld");
        }

        public static void SplitSkeletonLines(HObject skeletonRegion, HTuple maxDistance, out HTuple beginRow,
            out HTuple beginCol, out HTuple endRow, out HTuple endCol)
        {
            throw CalculatorException.NotYet("SplitSkeletonLines");
        }

        public static void SegmentContoursXld(HObject contours, out HObject contoursSplit, HTuple mode,
            HTuple smoothCont, HTuple maxLineDist1, HTuple maxLineDist2)
        {
            throw CalculatorException.NotYet("SegmentContoursXld");
        }

        public static void SelectContoursXld(HObject contours, out HObject selectedContours, HTuple feature,
            HTuple min1, HTuple max1, HTuple min2, HTuple max2)
        {
            throw CalculatorException.NotYet("SelectContoursXld");
        }

        public static void FitLineContourXld(HObject contours, HTuple algorithm, HTuple maxNumPoints,
            HTuple clippingEndPoints, HTuple iterations, HTuple clippingFactor, out HTuple rowBegin,
            out HTuple colBegin, out HTuple rowEnd, out HTuple colEnd, out HTuple nr, out HTuple nc, out HTuple dist)
        {
            throw CalculatorException.NotYet("FitLineContourXld");
        }

        public static void AngleLl(HTuple rowA1, HTuple columnA1, HTuple rowA2, HTuple columnA2, HTuple rowB1,
            HTuple columnB1, HTuple rowB2, HTuple columnB2, out HTuple angle)
        {
            throw CalculatorException.NotYet("AngleLl");
        }

        public static void DistancePl(HTuple row, HTuple column, HTuple row1, HTuple column1, HTuple row2,
            HTuple column2, out HTuple distance)
        {
            throw CalculatorException.NotYet("DistancePl");
        }
    }
}
