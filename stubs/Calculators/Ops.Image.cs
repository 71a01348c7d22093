// Stand-in for the outside image library's image operators (grey-value arithmetic, filters, thresholds,
// colour channels), written for this project. Operators not computed yet throw CalculatorException.NotYet.
using System;

namespace Calculators
{
    public static partial class HOperatorSet
    {
        public static void ScaleImage(HObject image, out HObject imageScaled, HTuple mult, HTuple add)
        {
            throw CalculatorException.NotYet("ScaleImage");
        }

        public static void ScaleImageMax(HObject image, out HObject imageScaleMax)
        {
            throw CalculatorException.NotYet("ScaleImageMax");
        }

        public static void Emphasize(HObject image, out HObject imageEmphasize, HTuple maskWidth, HTuple maskHeight, HTuple factor)
        {
            throw CalculatorException.NotYet("Emphasize");
        }

        public static void Illuminate(HObject image, out HObject imageIlluminate, HTuple maskWidth, HTuple maskHeight, HTuple factor)
        {
            throw CalculatorException.NotYet("Illuminate");
        }

        public static void MeanImage(HObject image, out HObject imageMean, HTuple maskWidth, HTuple maskHeight)
        {
            throw CalculatorException.NotYet("MeanImage");
        }

        public static void DiffOfGauss(HObject image, out HObject diffOfGauss, HTuple sigma, HTuple sigFactor)
        {
            throw CalculatorException.NotYet("DiffOfGauss");
        }

        public static void SobelAmp(HObject image, out HObject edgeAmplitude, HTuple filterType, HTuple size)
        {
            throw CalculatorException.NotYet("SobelAmp");
        }

        public static void VarThreshold(HObject image, out HObject region, HTuple maskWidth, HTuple maskHeight,
            HTuple stdDevScale, HTuple absThreshold, HTuple lightDark)
        {
            throw CalculatorException.NotYet("VarThreshold");
        }

        public static void BinaryThreshold(HObject image, out HObject region, HTuple method, HTuple lightDark,
            out HTuple usedThreshold)
        {
            throw CalculatorException.NotYet("BinaryThreshold");
        }

        public static void FastThreshold(HObject image, out HObject region, HTuple minGray, HTuple maxGray, HTuple minSize)
        {
            throw CalculatorException.NotYet("FastThreshold");
        }

        public static void InvertImage(HObject image, out HObject imageInvert)
        {
            throw CalculatorException.NotYet("InvertImage");
        }

        public static void AddImage(HObject image1, HObject image2, out HObject imageResult, HTuple mult, HTuple add)
        {
            throw CalculatorException.NotYet("AddImage");
        }

        public static void SubImage(HObject imageMinuend, HObject imageSubtrahend, out HObject imageSub, HTuple mult, HTuple add)
        {
            throw CalculatorException.NotYet("SubImage");
        }

        public static void AbsDiffImage(HObject image1, HObject image2, out HObject imageAbsDiff, HTuple mult)
        {
            throw CalculatorException.NotYet("AbsDiffImage");
        }

        public static void CopyImage(HObject image, out HObject dupImage)
        {
            throw CalculatorException.NotYet("CopyImage");
        }

        public static void ChannelsToImage(HObject images, out HObject multiChannelImage)
        {
            throw CalculatorException.NotYet("ChannelsToImage");
        }

        public static void Rgb1ToGray(HObject rgbImage, out HObject grayImage)
        {
            throw CalculatorException.NotYet("Rgb1ToGray");
        }

        public static void Decompose3(HObject multiChannelImage, out HObject image1, out HObject image2, out HObject image3)
        {
            throw CalculatorException.NotYet("Decompose3");
        }

        public static void Compose3(HObject image1, HObject image2, HObject image3, out HObject multiChannelImage)
        {
            throw CalculatorException.NotYet("Compose3");
        }

        public static void TransFromRgb(HObject imageRed, HObject imageGreen, HObject imageBlue,
            out HObject imageResult1, out HObject imageResult2, out HObject imageResult3, HTuple colorSpace)
        {
            throw CalculatorException.NotYet("TransFromRgb");
        }

        public static void CropRectangle1(HObject image, out HObject imagePart, HTuple row1, HTuple column1,
            HTuple row2, HTuple column2)
        {
            throw CalculatorException.NotYet("CropRectangle1");
        }

        public static void RotateImage(HObject image, out HObject imageRotate, HTuple phi, HTuple interpolation)
        {
            throw CalculatorException.NotYet("RotateImage");
        }
    }
}
