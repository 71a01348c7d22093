// Stand-in for the outside image library's region operators (morphology, shape features, region I/O),
// written for this project. Operators not computed yet throw CalculatorException.NotYet.
using System;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        public static void OpeningCircle(HObject region, out HObject regionOpening, HTuple radius)
        {
            throw CalculatorException.NotYet("OpeningCircle");
        }

        public static void ClosingCircle(HObject region, out HObject regionClosing, HTuple radius)
        {
            throw CalculatorException.NotYet("ClosingCircle");
        }

        public static void OpeningRectangle1(HObject region, out HObject regionOpening, HTuple width, HTuple height)
        {
            throw CalculatorException.NotYet("OpeningRectangle1");
        }

        public static void ClosingRectangle1(HObject region, out HObject regionClosing, HTuple width, HTuple height)
        {
            throw CalculatorException.NotYet("ClosingRectangle1");
        }

        public static void ErosionCircle(HObject region, out HObject regionErosion, HTuple radius)
        {
            throw CalculatorException.NotYet("ErosionCircle");
        }

        public static void DilationCircle(HObject region, out HObject regionDilation, HTuple radius)
        {
            throw CalculatorException.NotYet("DilationCircle");
        }

        public static void ErosionRectangle1(HObject region, out HObject regionErosion, HTuple width, HTuple height)
        {
            throw CalculatorException.NotYet("ErosionRectangle1");
        }

        public static void DilationRectangle1(HObject region, out HObject regionDilation, HTuple width, HTuple height)
        {
            throw CalculatorException.NotYet("DilationRectangle1");
        }

        public static void Closing(HObject region, HObject structElement, out HObject regionClosing)
        {
            throw CalculatorException.NotYet("Closing");
        }

        public static void FillUp(HObject region, out HObject regionFillUp)
        {
            throw CalculatorException.NotYet("FillUp");
        }

        public static void ShapeTrans(HObject region, out HObject regionTrans, HTuple type)
        {
            throw CalculatorException.NotYet("ShapeTrans");
        }

        public static void SelectShapeStd(HObject regions, out HObject selectedRegions, HTuple shape, HTuple percent)
        {
            throw CalculatorException.NotYet("SelectShapeStd");
        }

        public static void SortRegion(HObject regions, out HObject sortedRegions, HTuple sortMode, HTuple order, HTuple rowOrCol)
        {
            throw CalculatorException.NotYet("SortRegion");
        }

        public static void Circularity(HObject regions, out HTuple circularity)
        {
            throw CalculatorException.NotYet("Circularity");
        }

        public static void Rectangularity(HObject regions, out HTuple rectangularity)
        {
            throw CalculatorException.NotYet("Rectangularity");
        }

        public static void OrientationRegion(HObject regions, out HTuple phi)
        {
            throw CalculatorException.NotYet("OrientationRegion");
        }

        public static void SmallestRectangle2(HObject regions, out HTuple row, out HTuple column, out HTuple phi,
            out HTuple length1, out HTuple length2)
        {
            throw CalculatorException.NotYet("SmallestRectangle2");
        }

        public static void SmallestCircle(HObject regions, out HTuple row, out HTuple column, out HTuple radius)
        {
            throw CalculatorException.NotYet("SmallestCircle");
        }

        public static void SymmDifference(HObject region1, HObject region2, out HObject regionDifference)
        {
            throw CalculatorException.NotYet("SymmDifference");
        }

        public static void Boundary(HObject region, out HObject regionBorder, HTuple boundaryType)
        {
            throw CalculatorException.NotYet("Boundary");
        }

        public static void MoveRegion(HObject region, out HObject regionMoved, HTuple row, HTuple column)
        {
            throw CalculatorException.NotYet("MoveRegion");
        }

        public static void PartitionDynamic(HObject region, out HObject partitioned, HTuple distance, HTuple percent)
        {
            throw CalculatorException.NotYet("PartitionDynamic");
        }

        public static void PartitionRectangle(HObject region, out HObject partitioned, HTuple width, HTuple height)
        {
            throw CalculatorException.NotYet("PartitionRectangle");
        }

        public static void RegionToBin(HObject region, out HObject binImage, HTuple foregroundGray, HTuple backgroundGray,
            HTuple width, HTuple height)
        {
            throw CalculatorException.NotYet("RegionToBin");
        }

        public static void PaintRegion(HObject region, HObject image, out HObject imageResult, HTuple grayval, HTuple type)
        {
            throw CalculatorException.NotYet("PaintRegion");
        }

        public static void OverpaintRegion(HObject image, HObject region, HTuple grayval, HTuple type)
        {
            throw CalculatorException.NotYet("OverpaintRegion");
        }

        public static void ReadRegion(out HObject region, HTuple fileName)
        {
            throw CalculatorException.NotYet("ReadRegion");
        }

        public static void WriteRegion(HObject region, HTuple fileName)
        {
            throw CalculatorException.NotYet("WriteRegion");
        }

        public static void MedianImage(HObject image, out HObject imageMedian, HTuple maskType, HTuple radius, HTuple margin)
        {
            throw CalculatorException.NotYet("MedianImage");
        }

        public static void DynThreshold(HObject origImage, HObject thresholdImage, out HObject regionDynThresh,
            HTuple offset, HTuple lightDark)
        {
            throw CalculatorException.NotYet("DynThreshold");
        }

        public static void DistancePr(HObject region, HTuple row, HTuple column, out HTuple distanceMin, out HTuple distanceMax)
        {
            throw CalculatorException.NotYet("DistancePr");
        }
    }
}
