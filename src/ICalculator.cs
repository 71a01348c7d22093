using Calculators;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Operators
{
    /// <summary>
    /// Contract for every operator: identity text, parameter save and restore, and Calculate.
    /// </summary>
    public interface ICalculator : ICloneable
    {
        /// <summary>
        /// 类型
        /// </summary>
        string Type { get; }

        /// <summary>
        /// 模式
        /// </summary>
        string Mode { get; }

        /// <summary>
        /// 名称
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// 图像
        /// </summary>
        string selectImage { get; set; }

        /// <summary>
        /// 图像路径
        /// </summary>
        string ImagePath { get; set; }

        /// <summary>
        /// 选择区域
        /// </summary>
        string selectReg { get; set; }

        /// <summary>
        /// 选择模型
        /// </summary>
        string selectModel { get; set; }

        /// <summary>
        /// 标定模型
        /// </summary>
        string selectCalib { get; set; }

        /// <summary>
        /// 绘制区域
        /// </summary>
        BaseRegion drawReg { get; set; }

        /// <summary>
        /// Range limits used for measurement.
        /// </summary>
        double MeasureMax { get; set; }
        double MeasureMin { get; set; }

        /// <summary>
        /// 视野
        /// </summary>
        double Field { get; set; }

        /// <summary>
        /// 变换
        /// </summary>
        double Transform { get; set; }

        /// <summary>
        /// OCR图像
        /// </summary>
        string OcrStd { get; set; }

        /// <summary>
        /// 结果
        /// </summary>
        BaseResult Result { get; }

        /// <summary>
        /// 计算时间
        /// </summary>
        long CalTime { get; }

        /// <summary>
        /// 帮助
        /// </summary>
        string Help { get; }

        /// <summary>
        /// 错误
        /// </summary>
        string Error { get; }

        /// <summary>
        /// 是否包含ROI
        /// </summary>
        bool ROI { get; }

        /// <summary>
        /// 是否包含MODEL
        /// </summary>
        bool MODEL { get; }

        /// <summary>
        /// 是否包含VALUE
        /// </summary>
        bool VALUE { get; }

        /// <summary>
        /// 参数列表
        /// </summary>
        CtrlParameters Paras { get; }

        /// <summary>
        /// 获取相关的参数
        /// </summary>
        /// <returns>相关的参数</returns>
        List<object> GetParameters();

        /// <summary>
        /// 设置相关的参数
        /// </summary>
        /// <param name="paras">相关的参数</param>
        void SetParameters(List<object> paras);

        /// <summary>
        /// 清除错误
        /// </summary>
        void ClearError();

        /// <summary>
        /// 计算
        /// </summary>
        void Calculate(HWindowPlusControl window = null, int time = 0);
    }
}
