// Stand-in for the outside image library's shape-model and variation-model operators, written for this
// project. Operators not computed yet throw CalculatorException.NotYet.
using System;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        public static void CreateShapeModel(HObject template, HTuple numLevels, HTuple angleStart, HTuple angleExtent,
            HTuple angleStep, HTuple optimization, HTuple metric, HTuple contrast, HTuple minContrast, out HTuple modelID)
        {
            throw CalculatorException.NotYet("CreateShapeModel");
        }

        public static void FindShapeModel(HObject image, HTuple modelID, HTuple angleStart, HTuple angleExtent,
            HTuple minScore, HTuple numMatches, HTuple maxOverlap, HTuple subPixel, HTuple numLevels, HTuple greediness,
            out HTuple row, out HTuple column, out HTuple angle, out HTuple score)
        {
            throw CalculatorException.NotYet("FindShapeModel");
        }

        public static void GetShapeModelContours(out HObject modelContours, HTuple modelID, HTuple level)
        {
            throw CalculatorException.NotYet("GetShapeModelContours");
        }

        public static void WriteShapeModel(HTuple modelID, HTuple fileName)
        {
            throw CalculatorException.NotYet("WriteShapeModel");
        }

        public static void ReadShapeModel(HTuple fileName, out HTuple modelID)
        {
            throw CalculatorException.NotYet("ReadShapeModel");
        }

        public static void ClearShapeModel(HTuple modelID)
        {
            throw CalculatorException.NotYet("ClearShapeModel");
        }

        public static void AffineTransContourXld(HObject contours, out HObject contoursAffineTrans, HTuple homMat2D)
        {
            throw CalculatorException.NotYet("AffineTransContourXld");
        }

        public static void CreateVariationModel(HTuple width, HTuple height, HTuple type, HTuple mode, out HTuple modelID)
        {
            throw CalculatorException.NotYet("CreateVariationModel");
        }

        public static void TrainVariationModel(HObject images, HTuple modelID)
        {
            throw CalculatorException.NotYet("TrainVariationModel");
        }

        public static void GetVariationModel(out HObject image, out HObject varImage, HTuple modelID)
        {
            throw CalculatorException.NotYet("GetVariationModel");
        }

        public static void PrepareVariationModel(HTuple modelID, HTuple absThreshold, HTuple varThreshold)
        {
            throw CalculatorException.NotYet("PrepareVariationModel");
        }

        public static void WriteVariationModel(HTuple modelID, HTuple fileName)
        {
            throw CalculatorException.NotYet("WriteVariationModel");
        }

        public static void ReadVariationModel(HTuple fileName, out HTuple modelID)
        {
            throw CalculatorException.NotYet("ReadVariationModel");
        }

        public static void CompareVariationModel(HObject image, out HObject region, HTuple modelID)
        {
            throw CalculatorException.NotYet("CompareVariationModel");
        }

        public static void ClearTrainDataVariationModel(HTuple modelID)
        {
            throw CalculatorException.NotYet("ClearTrainDataVariationModel");
        }

        public static void ClearVariationModel(HTuple modelID)
        {
            throw CalculatorException.NotYet("ClearVariationModel");
        }
    }
}
