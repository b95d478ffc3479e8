/*
 * Merges several chart results into one combined chart. Each input's matrix rows are copied into
 * one wide series, placed at an offset equal to the label count of earlier inputs, so every row
 * spans the labels of all inputs. Rows are then grouped in one of two ways: by normalized key text
 * with synonyms applied, or by row position. Groups can be limited to those holding at least two
 * rows. Each label column of a group is reduced by average or sum, and rows with no nonzero number
 * can be dropped before data, labels, label captions and matrix are returned.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Globalization;
using System.Linq;
using BLL.Process.Alert;
using Newtonsoft.Json;

namespace BLL.Process.DataProvider
{
    public class ComboKpi
    {
        /// <summary>
        /// Returns null for any input; only the dictionary overload below does the combining.
        /// </summary>
        public Dictionary<string, object> combineResultBaseOnString(List<System.Web.Mvc.JsonResult> results, Combo Combo)
        {
            return null;
        }

        public Dictionary<string, object> combineResultBaseOnString(List<Dictionary<string, object>> results, Combo Combo)
        {
            // An empty list still reaches the end and returns empty arrays under all four keys.
            if (results == null)
                return null;
            // Total label count over all inputs, which sets the width of every row's series;
            // inputs with 3 and 2 labels give 5 columns.
            var labelsCount = 0;
            results.ForEach(m =>
            {
                dynamic temp = m;
                object[] labels = temp["series"]?["labels"];
                labelsCount += labels?.Length ?? 0;
            });
            // The one-element list exists only to fix the anonymous element type and is cleared at
            // once, so rows built in the loop can be added to it.
            var temp1 = new[] {new {index = 0, key = "", captions = new List<string>(),
                series = new List<string>(),
                seriesCaptions = new List<string>(),
                values = new List<string>(),
                canDrill = true
            }}.ToList();
            temp1.Clear();

            var labels1 = new List<string>();
            var captionsSeries = new List<string>();
            // Column offset in the wide series where the current input's values start.
            int start = 0;


            for (int i = 0; i < results.Count; i++)
            {
                dynamic result = results[i];
                // Round-trips the dictionary through JSON to read its matrix as typed
                // DimensionInfo rows.
                List<DimensionInfo> matrix = JsonConvert.DeserializeObject<ChartResult>(JsonConvert.SerializeObject(result)).matrix;

                for (int j = 0; j < matrix.Count; j++)
                {
                    // The reversed copy becomes captions, while the key joins the captions in
                    // their original order.
                    var captions = matrix[j].captions.ToList();
                    captions.Reverse();
                    var t1 = new
                    {
                        index = j,
                        key = string.Join(", ", matrix[j].captions),
                        captions = captions,
                        series = new List<string>(new string[labelsCount]),
                        seriesCaptions = matrix[j].captions,
                        values = matrix[j].values,
                        canDrill = matrix[j].canDrill
                    };

                    // Data row j holds this matrix row's values, one per label of this input; with
                    // start 3, a row [4,5] fills columns 3 and 4 and leaves the other columns
                    // null.
                    object[] vals = result["series"]["data"][j];

                    for (var index = 0; index < vals.Length; index++)
                    {
                        t1.series[start + index] = vals?[index]?.ToString() ?? "";
                    }
                    temp1.Add(t1);
                }
                // Advanced only after all rows of this input, so the next input writes past these
                // columns.
                start += ((object[])result["series"]["labels"]).Length;
                var labels =
                    ((object[])result["series"]["labels"]).Select(m => m.ToString()).ToList();

                var labelCaptions =
                    ((object[])result["series"]["seriesLablesCaptions"]).Select(m => m.ToString()).ToList();
                int t = 0;

                foreach (var label in labels)
                {
                    // A label already seen gets the input's title appended, so "Sales" from an
                    // input titled "East" becomes "Sales-East"; the first occurrence keeps its
                    // plain name.
                    bool flag = !(labels1.IndexOf(label) == -1);

                    labels1.Add(flag ? label + "-" + result["title"]?.ToString() ?? "" : label);
                    // Captions stay parallel to labels through t.
                    captionsSeries.Add(labelCaptions[t++]);
                }
            }


            // Mode 0 merges rows by normalized key. A key that matches any name in a synonym set
            // is grouped under that set's first name, and groups are ordered by their largest row
            // index. Any other mode merges rows that share the same position j across inputs.
            var temp2 = Combo.combineType == 0
                ? temp1.GroupBy(m =>
                {
                    if (Combo?.synonyms != null)
                    {
                        var name = Combo.synonyms.FirstOrDefault(s => s.Any(n =>
                                CommonUtils.NormilizePersian(m.key?.Trim()).Equals(CommonUtils.NormilizePersian(n.name?.Trim()))));
                        if (name != null)
                        {
                            return name.FirstOrDefault()?.name;
                        }
                    }

                    return CommonUtils.NormilizePersian(m.key?.Trim());
                })
                    .OrderBy((d => d.Max(o => o.index))).Select(m => new
                    {
                        key = m.Key,
                        values = m.ToList()
                    })
                    .ToList()
                : temp1.GroupBy(m => m.index.ToString() ?? "")
                    .Select(m => new
                    {
                        key = m.Key,
                        values = m.ToList()
                    })
                    .ToList();


            // Keeps only groups with at least two rows, such as a key found in two inputs.
            if (Combo.unionType == 1)
                temp2 = temp2.Where(m => m.values.Count >= 2).ToList();

            var matrix1 = new List<DimensionInfo>();

            var cultureInfo = CultureInfo.GetCultureInfo("en-US");
            List<List<string>> matrix2 = new List<List<string>>();
            for (int i = 0; i < temp2.Count; i++)
            {
                var item = temp2[i];
                // A group can drill only if every one of its rows can; captions and values come
                // from its first row.
                matrix1.Add(new DimensionInfo
                {
                    canDrill = !item.values?.Any(m => !m.canDrill) ?? false,
                    captions = item.values?.FirstOrDefault()?.captions,
                    values = item.values?.FirstOrDefault()?.values
                });

                var series = new List<string>(new string[labelsCount]);
                var labels = labelsCount;
                for (int j = 0; j < labels; j++)
                {
                    var seriesValues = temp2[i]
                        .values.Select(m => m.series[j]).ToList();
                    double temp = 0;
                    try
                    {
                        // Mode 0 averages the non-empty cells and mode 1 sums them; for cells "2",
                        // null and "4" this gives 3 or 6. A column empty in every row, or any
                        // other mode, yields "0". Parsing uses en-US, so "." is the decimal
                        // separator.
                        switch (Combo.aggregation)
                        {
                            case 0:
                                {
                                    var list = seriesValues.Where(m => !string.IsNullOrEmpty(m)).ToList();
                                    if (list.Count > 0)
                                    {
                                        temp = list.Average(m => double.Parse(m, cultureInfo));
                                    }

                                    break;
                                }
                            case 1:
                                {
                                    var list = seriesValues.Where(m => !string.IsNullOrEmpty(m)).ToList();
                                    if (list.Count > 0)
                                    {
                                        temp = list.Sum(m => double.Parse(m, cultureInfo));
                                    }
                                    break;
                                }
                        }
                        series[j] = temp.ToString(cultureInfo);
                    }
                    catch (Exception e)
                    {
                        // If any cell fails to parse, the column keeps the first non-empty cell as
                        // text; for "n/a" and "5" this gives "n/a".
                        series[j] = seriesValues.Where(m => !string.IsNullOrEmpty(m)).FirstOrDefault();
                    }
                }

                matrix2.Add(series);
            }

            if (Combo.removeZeroValues)
            {
                double temp = 0;
                // A row survives only if some cell parses as a number other than zero.
                var index = matrix2.Select((m, i) => new
                    {
                        index = i,
                        value = m,
                        notZero = m.Any(p => p != null && double.TryParse(p, NumberStyles.Float, cultureInfo, out temp) && temp != 0)
                    })
                    .Where(m => m.notZero)
                    .Select(m => m.index)
                    .ToList();
                // Both lists are filtered by the same indexes so that data rows and matrix rows
                // stay aligned.
                matrix2 = matrix2.Where((m, i) => index.Contains(i)).ToList();
                matrix1 = matrix1.Where((m, i) => index.Contains(i)).ToList();
            }

            return new Dictionary<string, object>()
                {
                    {"data", matrix2.Select((m) => m.Select(n => (object)n).ToArray()).ToArray()},
                    {"labels", labels1.Select(m => (object)m).ToArray() },
                    {"seriesLablesCaptions",captionsSeries.Select(m=>(object)m).ToArray() },
                    {"matrix",matrix1.ToArray()}
                };
        }
    }
}
