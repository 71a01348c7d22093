// Stand-in for the outside image library's code-reading and OCR operators, written for this project.
// Operators not computed yet throw CalculatorException.NotYet.
using System;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        public static void CreateDataCode2dModel(HTuple symbolType, HTuple genParamNames, HTuple genParamValues,
            out HTuple dataCodeHandle)
        {
            throw CalculatorException.NotYet("CreateDataCode2dModel");
        }

        public static void SetDataCode2dParam(HTuple dataCodeHandle, HTuple genParamNames, HTuple genParamValues)
        {
            throw CalculatorException.NotYet("SetDataCode2dParam");
        }

        public static void FindDataCode2d(HObject image, out HObject symbolXLDs, HTuple dataCodeHandle,
            HTuple genParamNames, HTuple genParamValues, out HTuple resultHandles, out HTuple decodedDataStrings)
        {
            throw CalculatorException.NotYet("FindDataCode2d");
        }

        public static void CreateBarCodeModel(HTuple genParamNames, HTuple genParamValues, out HTuple barCodeHandle)
        {
            throw CalculatorException.NotYet("CreateBarCodeModel");
        }

        public static void SetBarCodeParam(HTuple barCodeHandle, HTuple genParamNames, HTuple genParamValues)
        {
            throw CalculatorException.NotYet("SetBarCodeParam");
        }

        public static void FindBarCode(HObject image, out HObject symbolRegions, HTuple barCodeHandle, HTuple codeType,
            out HTuple decodedDataStrings)
        {
            throw CalculatorException.NotYet("FindBarCode");
        }

        public static void ReadOcrClassMlp(HTuple fileName, out HTuple ocrHandle)
        {
            throw CalculatorException.NotYet("ReadOcrClassMlp");
        }

        public static void DoOcrMultiClassMlp(HObject character, HObject image, HTuple ocrHandle, out HTuple @class,
            out HTuple confidence)
        {
            throw CalculatorException.NotYet("DoOcrMultiClassMlp");
        }

        public static void ClearOcrClassMlp(HTuple ocrHandle)
        {
            throw CalculatorException.NotYet("ClearOcrClassMlp");
        }

        public static void TextLineOrientation(HObject region, HObject image, HTuple charHeight, HTuple orientationFrom,
            HTuple orientationTo, out HTuple orientationAngle)
        {
            throw CalculatorException.NotYet("TextLineOrientation");
        }

        public static void DotsImage(HObject image, out HObject dotImage, HTuple diameter, HTuple filterType,
            HTuple pixelShift)
        {
            throw CalculatorException.NotYet("DotsImage");
        }
    }
}
