/*
 * Reshapes chart JSON payloads made of a series grid (rows of string cells under column labels), a
 * parallel matrix of row dimensions and summary result rows. sortMeasureAndCalcTop is the main
 * path: it deserializes the payload, optionally sorts the measure columns, hands the grid to
 * calcTop to keep only the top rows, computes the summary rows over what remains, then writes the
 * changed keys back into a loosely typed copy so unknown keys survive. transpose works on that
 * loosely typed dictionary shape and swaps rows with columns. Settings come from
 * GetTableResult.getDetail for the chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using EDMs;

using System.Xml.Linq;
using System.CodeDom.Compiler;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Transactions;
using System.Xml.Serialization;

using System.Security.Principal;

using Microsoft.AnalysisServices.AdomdClient;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using BLL;


namespace BLL.Process.DataProvider
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Web.Script.Serialization;
    
    public class ProviderHelper
    {
        public static string sortMeasureAndCalcTop(ChartInfo info, string o, ResultRow[] resultRows)
        {
            List<string> logs = new List<string>();
            Stopwatch stopwatch = Stopwatch.StartNew();
            var userDetail = GetTableResult.getDetail(info);
            logs.Add("1=" + stopwatch.ElapsedMilliseconds);
            // The typed view is used only for computation; the output is built later from a
            // second, untyped parse of the same string.
            var unRawData = JsonConvert.DeserializeAnonymousType(o, new
            {
                matrix = new List<DimensionInfo>(),
                CurrentDimName = new List<string>(),
                series = new
                {
                    data = new List<List<string>>(),
                    labels = new List<string>()
                },
                seriesLablesCaptions = new List<string>(),
                resultRows = new List<ResultRow>()
            });
            logs.Add("2=" + stopwatch.ElapsedMilliseconds);

            List<string> labels = unRawData?.series?.labels;
            var labelsCaptions = unRawData?.seriesLablesCaptions;
            List<List<string>> data = unRawData?.series?.data;
            //if data has no labels, return
            if (labels == null)
            {
                // Without series labels nothing can be sorted or aggregated, so the input string
                // is returned unchanged.
                return o;
            }

            // Snapshot of the labels in their received order, written out later as unsortedLabels.
            List<string> tempSeriesLables = unRawData?.series?.labels?.Select(m => m).ToList();
          
            bool isSortMeasures = userDetail?.chartProp?.info?.sortMeasures == true;

            if (isSortMeasures)
            {
                // Pairs each label with its original column index and orders by the label with
                // "[measure]" removed. The saved indices then permute captions and every data row
                // the same way. A row shorter than a referenced index gets null in that cell.
                var temp = labels.Select((x, idx) => new KeyValuePair<string,int>(x,idx)).OrderBy(x => x.Key.Replace("[measure]","")).ToList();
                labelsCaptions = temp.Select(m => labelsCaptions[m.Value]).ToList();
                labels = temp.Select(m => m.Key).ToList();                
                data = data.Select((m,idx) => temp.Select(n => { if (n.Value < m.Count) return m[n.Value]; else return null; }).ToList()).ToList();
            }

            var m_ = unRawData?.matrix ?? new List<DimensionInfo>();

            string[] seriesLables = labels.ToArray();
            logs.Add("3=" + stopwatch.ElapsedMilliseconds);
            // calcTop may replace data and m_ with a reordered, truncated copy, so the aggregates
            // below cover only the kept rows.
            calcTop(ref data, ref m_, ref seriesLables, unRawData.CurrentDimName, userDetail);
            logs.Add("4=" + stopwatch.ElapsedMilliseconds);
            var seriesData = data?.Select(m => m?.ToArray()).ToArray();
            // Keeps caller rows with a nonzero Type whose name is not already in the payload's
            // resultRows. When the payload has no resultRows list, no caller rows are kept.
            IEnumerable<ResultRow> existingResultRows = resultRows?.Where(m => unRawData.resultRows!= null && !unRawData.resultRows.Any(r => r.Name.Equals(m.Name))).Where(m => m.Type != 0).ToList() ?? new List<ResultRow>();

            logs.Add("5=" + stopwatch.ElapsedMilliseconds);
            // Lazy query, run once by the ToList below.
            var calculatedResultRows = existingResultRows.Select(item => {
                // Captions were permuted together with the data columns, so this index addresses
                // the matching column in every row.
                int index = Array.FindIndex(labelsCaptions.ToArray(), r => r.Equals(item.Name));
                if ( index == -1)
                {
                    // A row whose name matches no caption gets Value "0" and Type 0.
                    return new ResultRow {Name=item.Name,Value = "0",Type = 0 };
                }
                string value = "";
                try
                {
                    switch (item.Type)
                    {
                        case (int)IndicatorType.Sum:
                         
                                // Null or empty cells count as 0 for sum, average, min and max.
                                // Example: cells "3", "" and "5" give sum 8, min 0, max 5, while
                                // Count gives 3 because it counts rows, empty or not.
                                value = data.ToList().Select(k => k.ToList()[index]).Select(k=> String.IsNullOrEmpty(k) ? 0 : (double)double.Parse(k)).Sum().ToString();
                            break;
                        case (int)IndicatorType.Average:

                                value = data.ToList().Select(k => k.ToList()[index]).Select(k => String.IsNullOrEmpty(k) ? 0 : (double)double.Parse(k)).Average().ToString();
                            break;
                        case (int)IndicatorType.Count:

                                value =  data.ToList().Select(k => k.ToList()[index]).Count().ToString();
                            break;
                        case (int)IndicatorType.Min:
                            value = data.ToList().Select(k => k.ToList()[index]).Select(k => String.IsNullOrEmpty(k) ? 0 : (double)double.Parse(k)).Min().ToString(); 
                            break;
                        case (int)IndicatorType.Max:

                                value = data.ToList().Select(k => k.ToList()[index]).Select(k => String.IsNullOrEmpty(k) ? 0 : (double)double.Parse(k)).Max().ToString();
                            break;
                        // An unknown Type leaves the value as an empty string.
                        default:
                            break;
                    }
                }
                catch (Exception ex) {
                    // A non-numeric cell, a row too short for the index, or Average, Min or Max on
                    // zero rows throws; all of these yield an empty value rather than failing the
                    // whole payload.
                    value = "";
                }
                return new ResultRow { Name = item.Name, Value = value, Type = item.Type };
            });


            logs.Add("6=" + stopwatch.ElapsedMilliseconds);
            var tempResultRows = calculatedResultRows.ToList();


                // Summary rows that came with the payload go after the computed ones.
                if (unRawData.resultRows != null)
                tempResultRows.AddRange(unRawData.resultRows);

            // MaxJsonLength is raised so large payloads do not exceed the serializer's default
            // limit.
            var resultRowsJavaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer()
            {
                MaxJsonLength = Int32.MaxValue
            };

            // Untyped parse, so keys not named in the typed view pass through to the output.
            var unRawDataFlag = (Dictionary<string, object>)resultRowsJavaScriptSerializer.DeserializeObject(o);

            if (unRawDataFlag.ContainsKey("series"))
            {
                // Each key is removed before Add because Dictionary.Add throws on an existing key;
                // Remove on a missing key just returns false.
                unRawDataFlag.Remove("series");
                unRawDataFlag.Remove("matrix");	
                unRawDataFlag.Remove("resultRows");
                unRawDataFlag.Add("resultRows", tempResultRows);
                unRawDataFlag.Add("matrix", m_);
                unRawDataFlag.Remove("seriesLablesCaptions");
                unRawDataFlag.Add("seriesLablesCaptions", labelsCaptions);
                if (unRawDataFlag.ContainsKey("unsortedLabels"))
                    unRawDataFlag.Remove("unsortedLabels");
                unRawDataFlag.Add("unsortedLabels", tempSeriesLables);
                unRawDataFlag.Add("series", new
                {
                    data = seriesData,
                    labels = seriesLables.ToArray()
                });
            }

            var o2 = new System.Web.Script.Serialization.JavaScriptSerializer()
            {
                MaxJsonLength = Int32.MaxValue
            };
            string js_2 = o2.Serialize(unRawDataFlag);

            return js_2;
        }

        /// <summary>
        /// Applies the first enabled top setting whose series label is among the current labels and
        /// whose selected dimensions either overlap CurrentDimName or include none switched on.
        /// Later series are ignored after one is applied. Rows are ranked by that column, with null
        /// or empty cells as 0, and matrix is reordered by the same row indices. matrix needs at
        /// least as many entries as seriesData has rows. Nothing changes when no setting qualifies.
        /// </summary>
        public static void calcTop(ref List<List<string>> seriesData, ref List<DimensionInfo> matrix, ref string[] seriesLables, List<string> CurrentDimName, GetTableResult.ChartProp userDetail)
        {
            if (userDetail?.chartProp?.series != null)
            {
                foreach (var userSeriesInfo in userDetail?.chartProp?.series)
                {
                    if (userSeriesInfo.Value?.top?.IsTop == true)
                    {
                        GetTableResult.ChartProp.ChartInfo.TopInfo top = userSeriesInfo.Value?.top;
                        var index = seriesLables.ToList().IndexOf(userSeriesInfo.Key);
                        if (index != -1)
                        {
                            // Overlap checks the dimension keys whatever their flag, while the
                            // next line counts only keys flagged true.
                            bool isDimIntersect = CurrentDimName?.Intersect(top?.selectedDims?.Keys?.ToList() ?? new List<string>()).Any() ?? false;
                            bool not_selected_DIM = (top?.selectedDims?.Where(m => m.Value).Count() ?? 0) == 0;
                            if (isDimIntersect || not_selected_DIM)
                            {
                               var temp =
                                    seriesData
                                        .Select((m, i) => new { value = m, index = i })
                                        .OrderByDescending(m => string.IsNullOrEmpty(m.value[index]) ? 0 : double.Parse(m.value[index]));

                                // Descending is the default; only a non-null TopOrder other than
                                // "DESC" switches to ascending. A null TopOrder makes this
                                // comparison false, so ranking stays descending.
                                if (top.TopOrder?.Equals("DESC") == false)
                                {
                                    temp = seriesData
                                        .Select((m, i) => new { value = m, index = i })
                                        .OrderBy(m => string.IsNullOrEmpty(m.value[index]) ? 0 : double.Parse(m.value[index]));
                                }

                                var indexses = temp.ToList();
                                
                                var tempM = matrix.ToList();
                                matrix = indexses.Select(m => tempM[m.index]).ToList();
                                // With no Top value, 10 rows are kept.
                                var topCount = top?.Top ?? 10;
                                if (top.IsPercent)
                                {
                                    // Integer percentage of the row count, e.g. 25 rows at 10
                                    // gives 250 / 100 = 2 rows.
                                    topCount = seriesData.Count * topCount / 100;
                                }
                                seriesData = temp.Take(topCount).Select(m => m.value).ToList();
                                matrix = matrix.Take(topCount).ToList();
                                return;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Swaps rows and columns when the chart has transpose on and an aggregation set. The input
        /// must be in the loosely typed shape, with object arrays and nested dictionaries. Example:
        /// data [[1,2],[3,4]], labels A and B, and matrix captions [x] and [y] become data
        /// [[1,3],[2,4]], labels "x" and "y", and matrix entries A and B.
        /// </summary>
        public static Dictionary<string, object> transpose(ChartInfo chartInfo, Dictionary<string, object> flag)
        {

            var chartProp = GetTableResult.getDetail(chartInfo);

            if (chartProp?.chartProp?.info?.transpose == true && (chartProp?.chartProp?.info?.aggregation ?? -1) != -1)
            {
                var data2 = (object[])((Dictionary<string, object>)flag["series"])["data"];

                // With no data rows the flag is returned unchanged.
                if (data2.Length > 0)
                {
                    var serLabels = (object[])((Dictionary<string, object>)flag["series"])["labels"];

                    List<List<string>> ser_ = new List<List<string>>();
                    // Column count is taken from the first row; every row must be at least that
                    // long.
                    var countRows = ((object[])data2[0]).Length;
                    
                    for (int j = 0; j < countRows; j++)
                    {
                        var row = new List<string>();
                        ser_.Add(row);
                        for (int i = 0; i < data2.Length; i++)
                        {
                            var item = ((object[])data2[i]);
                            row.Add((string)item[j]);
                        }

                    }
                    var data = data2.Select(m =>
                    {
                        return ((object[])m).Select(i => (string)i).ToList();
                    }).ToList();

                    var matrix_0 = ((object[])flag["matrix"]).Select(m => (object[])(((Dictionary<string, object>)m)["captions"])).ToList();
                    var CurrentDimName = ((object[])flag["CurrentDimName"]).Select(m => (string)m).ToList();


                    // Each old matrix entry becomes a column label by joining its captions with ",
                    // ".
                    var series = new { data = ser_, labels = matrix_0.Select(m => string.Join(", ", m)).ToList() };
                    // Each old series label becomes a one-level, non-total matrix entry.
                    var matrix = serLabels.Select(m => new { names = new List<string>() { (string)m }, captions = new List<string>() { (string)m }, isTotal = false }).ToList();

                    flag.Remove("series");
                    flag.Remove("matrix");
                    flag.Remove("seriesLablesCaptions");
                    flag.Remove("CurrentDimName");

                    flag.Add("series", series);
                    flag.Add("matrix", matrix);
                    flag.Add("seriesLablesCaptions", series.labels);
                    // After transposing, the single row dimension is named "#".
                    flag.Add("CurrentDimName", new List<string>() { "#" });
                    

                }
            }

            return flag;
        }
    }

    /// <summary>
    /// Summary row types of ResultRow.Type: 1 sum, 2 average, 3 count, 4 minimum, 5 maximum.
    /// </summary>
    public enum IndicatorType
    {
        /// <summary>
        /// Values match the ints compared against ResultRow.Type; Type 0 is outside this enum and
        /// marks a summary row whose caption was not found.
        /// </summary>
        Sum = 1,
        Average = 2,
        Count = 3,
        Min = 4,
        Max = 5
    }
}
