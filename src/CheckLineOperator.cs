/*
 * Finds line features in an image with Halcon and reports their total length. Calculate loads the
 * image and a region, limits the image to that region, keeps only pixels inside a gray band,
 * extracts lines with LinesGauss, then keeps up to minCount of the longest contours whose length
 * exceeds minArea and adds up their lengths. The eight settings are fields shared by
 * GetParameters, SetParameters and the UI handlers built in createParaGroup, so a value changed in
 * the UI is used by the next Calculate call.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using Calculators;
using Utils;

namespace Operators
{
    public class CheckLineOperator : EmptyOperator, ICalculator, ICloneable
    {
        public override string Type { get { return "缺陷检测"; } }
        public override string Mode { get { return "线段检测"; } }
        public override string Help
        {
            get
            {
                return "";
            }
        }
        public override bool ROI { get { return false; } }
        public override bool MODEL { get { return true; } }
        public override bool VALUE { get { return true; } }

        //1
        int grayStart;
        //2
        int grayEnd;
        //3
        double gauss;
        //4
        double low;
        //5
        double high;
        //6
        string errorLine = "dark";
        //7
        int minArea;
        //8
        int minCount;

        /// <summary>
        /// The order here must match the indices SetParameters reads, so a saved list restores each
        /// value into the same field.
        /// </summary>
        public override List<object> GetParameters()
        {
            List<Object> paravalue = new List<Object>();

            paravalue.Add(grayStart);
            paravalue.Add(grayEnd);
            paravalue.Add(gauss);
            paravalue.Add(low);
            paravalue.Add(high);
            paravalue.Add(errorLine);
            paravalue.Add(minArea);
            paravalue.Add(minCount);

            return paravalue;
        }

        public override void SetParameters(List<Object> para)
        {
            try
            {
                // Fewer than eight entries leaves every field unchanged, but the UI group is still
                // rebuilt from the current values.
                if (para.Count > 7)
                {
                    grayStart = Convert.ToInt32(para[0]);
                    grayEnd = Convert.ToInt32(para[1]);
                    gauss = Convert.ToDouble(para[2]);
                    low = Convert.ToDouble(para[3]);
                    high = Convert.ToDouble(para[4]);
                    errorLine = Convert.ToString(para[5]);
                    minArea = Convert.ToInt32(para[6]);
                    minCount = Convert.ToInt32(para[7]);
                }

                createParaGroup();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public CheckLineOperator()
        {
            grayStart = 0;
            grayEnd = 255;
            gauss = 1.5;
            low = 3;
            high = 8;
            errorLine = "dark";
            minArea = 20;
            minCount = 1;

            createParaGroup();
        }

        /// <summary>
        /// Clears the group and registers eight controls, each with a handler that writes the
        /// control's value straight back into its field. Each handler casts sender to a specific
        /// control type, so the control built for each entry must be that type. The registration
        /// order differs from the GetParameters order.
        /// </summary>
        private void createParaGroup()
        {
            paras.clear();

            paras.addParameter("黑/白线", errorLine, new string[] { "dark", "light" },
                (object sender, EventArgs e) =>
                {
                    var cb = (ComboBox)sender;
                    errorLine = (string)cb.SelectedItem;
                });

            paras.addParameter("高斯系数", gauss, 0, 5, 0.1,
                (object sender, EventArgs e) =>
                {
                    var nud = (NumericUpDown)sender;
                    // NumericUpDown.Value is a decimal, so it is converted to double for the
                    // field.
                    gauss = Convert.ToDouble(nud.Value);
                });

            paras.addParameter("低阈值", low, 0, 10, 0.1,
                (object sender, EventArgs e) =>
                {
                    var nud = (NumericUpDown)sender;
                    low = Convert.ToDouble(nud.Value);
                });

            paras.addParameter("高阈值", high, 0, 25, 0.1,
                (object sender, EventArgs e) =>
                {
                    var nud = (NumericUpDown)sender;
                    high = Convert.ToDouble(nud.Value);
                });

            paras.addParameter("灰度起始", grayStart, 0, 255, 1,
                (object sender, EventArgs e) =>
                {
                    var tb = (TrackBar)sender;
                    grayStart = tb.Value;
                });

            paras.addParameter("灰度结束", grayEnd, 0, 255, 1,
                (object sender, EventArgs e) =>
                {
                    var tb = (TrackBar)sender;
                    grayEnd = tb.Value;
                });

            paras.addParameter("测出最小面积", minArea, 0, 999, 1,
                (object sender, EventArgs e) =>
                {
                    var tb = (TrackBar)sender;
                    minArea = tb.Value;
                });

            paras.addParameter("测出数量", minCount, 1, 999, 1,
                (object sender, EventArgs e) =>
                {
                    var tb = (TrackBar)sender;
                    minCount = tb.Value;
                });
        }


        public override void Calculate(HWindowPlusControl window = null, int time = 0)
        {
            try
            {
                // The stopwatch restarts only when no window is given, while the finally block
                // always stops it.
                if (window == null)
                {
                    CalcTimeSW.Restart();
                }

                HObject image, shapeRegionTrans, shapeRegionErode, shapeRegionDilation;
                LoadAll(out image, out shapeRegionTrans);

                // The locals are reused for unrelated objects as the steps run, so each name does
                // not describe its current contents.
                HOperatorSet.CopyObj(shapeRegionTrans, out shapeRegionDilation, 1, 1);
                HOperatorSet.ReduceDomain(image, shapeRegionDilation, out shapeRegionTrans);

                HalconUtils.TraceDebug(window, shapeRegionTrans, time, false);

                // Keeps pixels whose gray value lies between grayStart and grayEnd, then limits
                // the image to that area, so lines are searched only there.
                HOperatorSet.Threshold(shapeRegionTrans, out shapeRegionErode, grayStart, grayEnd);
                HOperatorSet.ReduceDomain(image, shapeRegionErode, out shapeRegionTrans);

                HalconUtils.TraceDebug(window, shapeRegionErode, time, false);

                // Writing into the field changes the stored setting: low 5 and high 3 leave both
                // at 5 for this run and later ones.
                if (low > high) high = low;
                HOperatorSet.LinesGauss(shapeRegionTrans, out shapeRegionDilation,
                    new HTuple(gauss), new HTuple(low), new HTuple(high),
                    new HTuple(errorLine), new HTuple("true"), new HTuple("bar-shaped"), new HTuple("true"));
                
                HalconUtils.TraceDebug(window, image, 0, true);
                HalconUtils.TraceDebug(window, shapeRegionDilation, time, false);

                HTuple hv_length;
                HOperatorSet.LengthXld(shapeRegionDilation, out hv_length);

                HTuple sortIndex;
                // The indices sort the lengths in ascending order, so the last positions refer to
                // the longest contours.
                HOperatorSet.TupleSortIndex(hv_length, out sortIndex);

                HOperatorSet.GenEmptyObj(out shapeRegionErode);

                double hv_value = 0;
                int hv_count = shapeRegionDilation.CountObj();

                //根据最小数量选取：按长度排序，选择后面的元素创建新集合
                int hv_start = (hv_count - minCount) < 0 ? 0 : hv_count - minCount;
                for (int hv_i = hv_start; hv_i < hv_count; hv_i++)
                {
                    // minArea is compared with contour length, and a contour only counts when its
                    // length is strictly greater.
                    if (hv_length[sortIndex[hv_i].D].D > minArea)
                    {
                        hv_value += hv_length[sortIndex[hv_i].D].D;
                        // SelectObj numbers objects from 1 while the sort indices start at 0,
                        // hence the +1.
                        HOperatorSet.SelectObj(shapeRegionDilation, out shapeRegionTrans, sortIndex[hv_i] + 1);
                        HOperatorSet.ConcatObj(shapeRegionErode, shapeRegionTrans, out shapeRegionErode);
                    }
                }

                HalconUtils.TraceDebug(window, image, 0, true);
                HalconUtils.TraceDebug(window, shapeRegionErode, time, false);

                // The recorded value is the summed length of the kept contours, scaled by the
                // inherited field and transform values. If no contour qualifies, it is 0 times
                // field plus transform.
                RecordResult(hv_value * field + transform, shapeRegionErode);
            }
            catch (Exception e)
            {
                // A failure at any step records the message and the exception in place of a value.
                error = e.Message;
                RecordResult(e);
            }
            finally
            {
                CalcTimeSW.Stop();
                GC.Collect();
            }
        }

    }
}
