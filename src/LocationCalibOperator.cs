/*
 * Finds the nine dark calibration marks in the operator region and fits an affine 2D transform
 * from their centers to nine entered real-world points. The constructor and SetParameters fill
 * realPoint and modelType, then createParaGroup builds the panel. The panel's button runs
 * check9Points on the current image, and only if that passes does it open FrmCalibrate to edit
 * realPoint. Calculate repeats the same segmentation and, when exactly nine marks remain, sorts
 * them, pairs them by index with realPoint, and stores the matrix in GlobalVars.calibList under
 * the operator's Name.
 */
using Calculators;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Operators
{
    /// <summary>
    /// 九点标定
    /// </summary>
    public class LocationCalibOperator : EmptyOperator,ICalculator
    {
        public override string Type { get { return "标定算法"; } }
        public override string Mode { get { return "九点标定"; } }
        public override string Help { get { return ""; } }
        public override bool ROI { get { return false; } }
        public override bool MODEL { get { return false; } }
        public override bool VALUE { get { return false; } }

        #region 私有参数
        /// <summary>
        /// Nine calibration points stored flat as X,Y pairs, as FrmCalibrate enters them: index 2i
        /// is the X and 2i+1 the Y of point i, 18 values in all.
        /// </summary>
        private double[] realPoint = new double[18];
        /// <summary>
        /// Either "圆形九点" or "方形九点"; the square type adds erosion and dilation to keep touching
        /// marks apart.
        /// </summary>
        private string modelType;
        #endregion
        /// <summary>
        /// 构造函数
        /// </summary>
        public LocationCalibOperator()
        {
            modelType = "圆形九点";
            for (int i = 0; i < 18; i++)
            {
                realPoint[i] = 0;
            }
            createParaGroup();
        }
        private void createParaGroup()
        {
            paras.clear();
            paras.addParameter("标定板类型", modelType, new string[] { "圆形九点", "方形九点" }, new EventHandler((sender, e) =>
            {
                ComboBox conbox = (ComboBox)sender;
                modelType = (string)conbox.SelectedItem;
            }));
            paras.addParameter("创建标定方案", new EventHandler((sender, e) =>
            {
                // LoadAll gives the whole image when no region is drawn, as the calculation does.
                LoadAll(out HObject src, out HObject roi);
                HOperatorSet.ReduceDomain(src, roi, out src);
                // Checking first keeps the dialog from opening when the region does not hold
                // exactly nine marks.
                if (check9Points())
                {
                    FrmCalibrate dlg = new FrmCalibrate(src,realPoint);
                    if(dlg.ShowDialog() == DialogResult.OK)
                    {
                        // Only an OK result replaces the points; realPoint then becomes the
                        // dialog's array.
                        realPoint = dlg.CalibPoint;
                    }
                    dlg.Dispose();
                }
                else
                {
                    MessageBox.Show("图片检测不等于9点，无法进行标定");
                }
            }));
        }

        /// <summary>
        /// 获取参数函数
        /// </summary>
        /// <returns>返回标定点的坐标</returns>
        public override List<object> GetParameters()
        {
            List<object> objs = new List<object>();
            objs.Add(modelType);
            // The layout is modelType at index 0, then the 18 coordinates, which SetParameters
            // reads back at i+1.
            for(int i = 0; i < 18; i++)
            {
                objs.Add(realPoint[i]);
            }
            return objs;
        }
        /// <summary>
        /// 设置参数函数
        /// </summary>
        /// <param name="para">参数集合</param>
        public override void SetParameters(List<object> para)
        {
            try
            {
                // At least 19 entries are needed; a shorter list keeps the current values but
                // still rebuilds the panel.
                if (para.Count > 18)
                {
                    modelType = Convert.ToString(para[0]);
                    for (int i = 0; i < 18; i++)
                    {
                        realPoint[i] = Convert.ToDouble(para[i + 1]);
                    }
                }
                createParaGroup();
            }
            catch (Exception)
            {

                throw;
            }

        }
        /// <summary>
        /// 标定运算函数
        /// </summary>
        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            HObject eroRect, connRect, dilaRect, rectSub, select, calRects;

            HTuple area, hom_mat2d, poX, poY, poCenRow, poCenCol;

            double[] xArr = new double[9];
            double[] yArr = new double[9];
            HObject imgSelect, roi;
            try
            {
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }
                LoadAll(out imgSelect, out roi);
                for (int i = 0; i < 9; i++)
                {
                    // Splits the flat array into nine X and nine Y values; point i comes from
                    // indexes 2i and 2i+1.
                    xArr[i] = realPoint[i * 2];
                    yArr[i] = realPoint[i * 2 + 1];
                }
                poX = new HTuple(xArr);
                poY = new HTuple(yArr);
                HOperatorSet.CopyObj(roi, out rectSub, 1, 1);
                HOperatorSet.ReduceDomain(imgSelect, rectSub, out rectSub);
                // Gray values 0 to 150 are taken as the dark marks.
                HOperatorSet.Threshold(rectSub, out imgSelect, 0, 150);
                // Square marks may be joined by thin links. Eroding by 10 breaks those links,
                // dilating each piece by 15 regrows it, and intersecting with the threshold
                // restores the true outlines while the pieces stay separate.
                if (modelType == "方形九点")
                {
                    HOperatorSet.ErosionCircle(imgSelect, out eroRect, 10);
                    HOperatorSet.Connection(eroRect, out connRect);
                    HOperatorSet.DilationCircle(connRect, out dilaRect, 15);
                    HOperatorSet.Intersection(dilaRect, imgSelect, out rectSub);
                }
                else
                {
                    HOperatorSet.Connection(imgSelect, out rectSub);
                }

                // Regions under 250 pixels are dropped as noise.
                HOperatorSet.SelectShape(rectSub, out select, "area", "and", 250, 999999);
                HalconUtils.TraceDebug(window, select, time, false);
                // Any count other than nine records a failure together with the remaining regions,
                // so they can be inspected.
                if (select.CountObj() == 9)
                {
                    // Sorting row by row in reading order makes center i match real point i, so
                    // the entered points must follow the same order.
                    HOperatorSet.SortRegion(select, out calRects, "character", "true", "row");
                    HOperatorSet.AreaCenter(calRects, out area, out poCenRow, out poCenCol);

                    if (window != null)
                    {
                        // Crosses of size 6, turned 45 degrees, mark each found center on the
                        // display.
                        HOperatorSet.GenCrossContourXld(out eroRect, poCenRow, poCenCol, 6, 0.785398);
                        HalconUtils.TraceDebug(window, eroRect, time, false);
                    }
                    // Image columns are mapped to the entered X values and image rows to the entered
                    // Y values, as the calibrated measures pass columns as x and rows as y; each image
                    // dot is paired with the real point at the same index.
                    HOperatorSet.VectorToHomMat2d(poCenCol, poCenRow, poX, poY, out hom_mat2d);
                    GlobalVars.calibList[Name] = hom_mat2d;
                    RecordResult(true, "", calRects);
                }
                else
                {
                    error = "无法正确找到9点";
                    RecordResult(false, "无法正确找到9点", select);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                GlobalVars.ModelList[Name] = new HTuple[] { 300, 300, 0 };
                RecordResult(ex);
            }
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }


        /// <summary>
        /// Repeats Calculate's segmentation without copying the region or drawing anything. A
        /// change to the thresholds, the morphology or the area filter must be made in both
        /// methods, or the button and the run will disagree about the count.
        /// </summary>
        private bool check9Points()
        {
            HObject eroRect, connRect, dilaRect, rectSub, select, roi, imgSelect;
            LoadAll(out imgSelect, out roi);
            HOperatorSet.ReduceDomain(imgSelect, roi, out eroRect);
            HOperatorSet.Threshold(eroRect, out imgSelect, 0, 150);
            if (modelType == "方形九点")
            {
                HOperatorSet.ErosionCircle(imgSelect, out eroRect, 10);
                HOperatorSet.Connection(eroRect, out connRect);
                HOperatorSet.DilationCircle(connRect, out dilaRect, 15);
                HOperatorSet.Intersection(dilaRect, imgSelect, out rectSub);
            }
            else
            {
                HOperatorSet.Connection(imgSelect, out rectSub);
            }

            HOperatorSet.SelectShape(rectSub, out select, "area", "and", 250, 999999);
            if (select.CountObj() == 9)
            {
                return true;
            }
            return false;
        }
    }

}
