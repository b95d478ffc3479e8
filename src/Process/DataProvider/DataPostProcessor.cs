/*
 * Adds formula-based columns to a chart result. The input JSON's series labels and row cells are
 * read and, if chart details ask for it, reordered by label. Each formula field in the chart
 * details then appends one label and one value per row. calculateField turns a formula's braced
 * cell references into $n placeholders, resolves them for each row to a cell value, a column
 * aggregate or a row aggregate, and evaluates the resulting expression with the Jint JavaScript
 * engine. labels and series are changed in place and shared by all fields, so a later formula can
 * refer to an earlier calculated column. The result is serialized again with the input's other
 * top-level properties kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Jint;
using System.Text.RegularExpressions;
using System.Globalization;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// Stateless: both entry points are static and work only on the two JSON strings they are
    /// given.
    /// </summary>
    public class DataPostProcessor
    {


        public class calculatedField
        {
            public List<Field> fields { get; set; }
        }

        /// <summary>
        /// name becomes the new column's label, and formula is evaluated once per row; see
        /// calculateField for the reference syntax.
        /// </summary>
        public class Field
        {
            public string name { get; set; }
            public string formula { get; set; }
        }


        /// <summary>
        /// Runs the same pipeline as CalculatedFields, with three differences. It returns input at
        /// once when the field list is empty. A field that throws is only logged, so its label and
        /// any cells already appended stay in the output. The result is rebuilt as Newtonsoft
        /// JObject values rather than through JavaScriptSerializer.
        /// </summary>
        public static string CalculatedFields_o(string input, string chartDetails)
        {
            Stopwatch sw = Stopwatch.StartNew();
            var logs = new List<string>();
            logs.Add("1=" + sw.ElapsedMilliseconds.ToString());
            var calculatedFields = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(chartDetails, new { calculatedFields = new {  fields= new  List<Field>() } , chartProp=new { info=new { sortMeasures= false  } } });
            var fields = calculatedFields?.calculatedFields?.fields;

            // A null list makes this comparison false, so that case falls through to the null
            // check below, which also returns input unchanged.
            if (fields?.Count == 0)
            {
                return input;
            }
       
            var seriesOrg = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(input, new { series =new { labels= new List<string>() , data= new List<List<string>>() } , seriesLablesCaptions = new List<string>() });

            logs.Add("2=" + sw.ElapsedMilliseconds.ToString());
            var labels = seriesOrg?.series?.labels;
            var series = seriesOrg?.series?.data;
            var labelsCaptions = seriesOrg?.seriesLablesCaptions;

            
            if(calculatedFields?.chartProp?.info?.sortMeasures==true)
            {
                var sll = labels.Select((x, idx) => new KeyValuePair<string, int>(x, idx)).OrderBy(x => x.Key?.Replace("[measure]","")).ToList();

                labelsCaptions = sll.Select(m => labelsCaptions[m.Value]).ToList();
                labels = sll.Select(m => m.Key).ToList();
                series = series.Select((m,idx) => sll.Select(n => m[n.Value]).ToList()).ToList();

            }
            logs.Add("3=" + sw.ElapsedMilliseconds.ToString());
            if ( fields != null)
            {
                foreach (var field in fields)
                {
                    try
                    {
                        calculateField(field, labels, series);
                    }
                    catch (Exception ex)
                    {
                        Debugger.LogException(ex);
                    }
                }
                logs.Add("4=" + sw.ElapsedMilliseconds.ToString());
                dynamic obj = Newtonsoft.Json.JsonConvert.DeserializeObject(input);
                logs.Add("4.1=" + sw.ElapsedMilliseconds.ToString());
                if (obj.ContainsKey("series"))
                {
                    obj.Remove("series");
                    obj.Add("series", new JObject {
                        { "data",  new JArray(series != null ? series.Select(m => m.Select(n => new JArray(n)).ToArray()).ToArray() : null) },
                        { "labels",  new JArray(labels.Select(m => m).ToArray()) }
                    });
                }
                logs.Add("5=" + sw.ElapsedMilliseconds.ToString());
                if (obj.ContainsKey("seriesLablesCaptions"))
                {
                    List<string> newLabelsCaptions = labelsCaptions;
                    //کپشن های اضافه شده
                    for (var i = seriesOrg.seriesLablesCaptions.Count; i < labels.Count; i++)
                    {
                        newLabelsCaptions.Add(labels[i]);
                    }
                    obj.Remove("seriesLablesCaptions");
                    obj.Add("seriesLablesCaptions", new JArray(newLabelsCaptions));
                }
                logs.Add("6=" + sw.ElapsedMilliseconds.ToString());
                logs.Add("=" + sw.ElapsedMilliseconds.ToString());
                return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            }
            return input;


        }

        /// <summary>
        /// Returns the input JSON with one extra label, caption and row cell for each formula
        /// field, or returns input unchanged when the chart details carry no field list. In that
        /// last case any sortMeasures reordering is discarded too, because only the branch for a
        /// non-null fields list writes output.
        /// </summary>
        public static string CalculatedFields(string input , string chartDetails)
        {
            Stopwatch sw = Stopwatch.StartNew();
            var logs = new List<string>();
            logs.Add("1=" + sw.ElapsedMilliseconds.ToString());
            var seriesOrg = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(input, new { series = new { labels = new List<string>(), data = new List<List<string>>() } , seriesLablesCaptions = new List<string>() });

            var calculatedFields = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(chartDetails, new { calculatedFields = new { fields = new List<Field>() }, chartProp = new { info = new { sortMeasures = false } } });
            logs.Add("2=" + sw.ElapsedMilliseconds.ToString());
            var fields = calculatedFields?.calculatedFields?.fields;
            var labels = seriesOrg?.series?.labels;
            var series = seriesOrg?.series?.data;
            var labelsCaptions = seriesOrg?.seriesLablesCaptions;

            // Reorders the columns by label text with "[measure]" stripped and applies the same
            // permutation to the captions and to every row. Example: labels ["b[measure]", "a"]
            // sort as "a", "b", so a row ["5", "7"] becomes ["7", "5"]. Captions are indexed by
            // the original label positions, so there must be at least as many captions as labels.
            if (calculatedFields?.chartProp?.info?.sortMeasures == true)
            {
                var sll =  labels?.Select((x, idx) => new KeyValuePair<string, int>(x, idx))?.OrderBy(x => x.Key?.Replace("[measure]", ""))?.ToList();

                labelsCaptions = sll?.Select(m => labelsCaptions[m.Value]).ToList();
                labels = sll?.Select(m => m.Key).ToList();
                series = series?.Select((m, idx) => sll.Select(n => m[n.Value]).ToList()).ToList();

            }

            logs.Add("3=" + sw.ElapsedMilliseconds.ToString());

            if (fields != null)
            {
                foreach (var field in fields)
                {
                    // Before this field runs, records the label count and the length of each row,
                    // so that a partial column can be undone if the field fails.
                    var labelCount = labels?.Count ?? 0;
                    var rowCounts = series?.Select(row => row.Count).ToList();
                    try
                    {
                        calculateField(field, labels, series);
                    }
                    catch (Exception ex)
                    {
                        Debugger.LogException(ex);
                        // Rolls labels and rows back to the recorded sizes, so a failed field
                        // leaves no label or stray cells and later fields keep the same column
                        // indexes. Example: there were 4 labels and rows 0 and 1 got a value
                        // before the failure, so the 5th label and those two cells are removed.
                        if (labels != null && labels.Count > labelCount) labels.RemoveRange(labelCount, labels.Count - labelCount);
                        for (var k = 0; rowCounts != null && k < series.Count; k++) if (series[k].Count > rowCounts[k]) series[k].RemoveRange(rowCounts[k], series[k].Count - rowCounts[k]);
                    }
                }
                logs.Add("4=" + sw.ElapsedMilliseconds.ToString());
                var serializer = new JavaScriptSerializer();
                // Raises JavaScriptSerializer's default length limit so that large results can be
                // read and written back.
                serializer.MaxJsonLength = int.MaxValue;
                // JSON objects come back as string-keyed dictionaries, so ContainsKey, Remove and
                // Add act on top-level properties, and every other property of input is written
                // back unchanged.
                dynamic obj = serializer.DeserializeObject(input);
                if (obj.ContainsKey("series"))
                {
                    obj.Remove("series");
                    obj.Add("series", new { data = series != null ? series.Select(m => m.Select(n => n).ToArray()).ToArray():null,  labels = labels.Select(m => m).ToArray() });
                }
                logs.Add("5=" + sw.ElapsedMilliseconds.ToString());
                if (obj.ContainsKey("seriesLablesCaptions"))
                {
                    // This is the same list instance as labelsCaptions, so appending changes it in
                    // place. Positions past the original caption count are filled from labels, so
                    // each calculated field is captioned with its own name. Example: 3 original
                    // captions and 5 labels add labels[3] and labels[4].
                    List<string> newLabelsCaptions = labelsCaptions;
                    //کپشن های اضافه شده
                     for (var i = seriesOrg.seriesLablesCaptions.Count ; i < labels.Count; i++)
                     {
                         newLabelsCaptions.Add(labels[i]);
                     }
                    obj.Remove("seriesLablesCaptions");
                    obj.Add("seriesLablesCaptions",newLabelsCaptions.ToArray());
                }

                logs.Add("6=" + sw.ElapsedMilliseconds.ToString());
                return serializer.Serialize(obj);

            }

            return input;


        }

        /// <summary>
        /// Appends field.name to labels and one computed string to each row of series, both in
        /// place. It returns without any change when either list is null or a label with that name
        /// already exists. Errors raised while references are resolved escape to the caller: an
        /// unknown column, or sum/avg over values that are not all numbers. Script engine errors do
        /// not escape; they are written into the row's cell.
        /// </summary>
        private static void calculateField(Field field, List<string> labels, List<List<string>> series)
        {
            if (labels == null || series == null)
            {
                return;
            }
            if (labels.Where(m => m.Equals(field.name)).Count() > 0)
            {
                return;
            }
            labels.Add(field.name);

            // Holds one (row offset, column index) pair per formula reference, in match order. A
            // reference's position in this list is the n of its $n placeholder.
            var indexes = new List<Tuple<int, int>>();
            // Matches a cell reference in braces. Group 1 is an optional signed row offset after
            // an optional r. Group 2 is a column, given either as digits or as a [label] after an
            // optional c. Example: {r-1,c2} gives offset -1 and column 2, and {c[Sales]} gives
            // offset 0 and the index of the Sales label.
            var regex = new Regex(@"(?i){\s*r?([\+-]?\d*)\s*,?\s*c?(\d*|\[[^\]]*\])}");

            var replacedStr = regex.Replace(field.formula, m =>
            {
                var isDigit = Regex.IsMatch(m.Groups[2].Value, @"^\d+$");
                var colFn = -1;
                if (isDigit)
                {
                    colFn = int.Parse(m.Groups[2].Value);

                }
                else
                {
                    colFn = labels.IndexOf(m.Groups[2].Value.Replace("[", "").Replace("]", "")); //nested brackets filter

                }

                // An empty column part, as in {r1}, is not digits and looks up an empty label, so
                // it ends here unless some label is empty. The error text includes the column
                // text, the field name and the formula.
                if (colFn == -1)
                {
                    throw new SolmerioException("خطا", string.Format("اشکال در فرمول {1} :{2}  در قسمت {0}", m.Groups[2].Value, field.name, field.formula));

                }

                // TryParse leaves 0 when the offset is empty or only a sign, so {c3} and {r,c3}
                // both read the current row.
                int rowOffset;
                int.TryParse(m.Groups[1].Value, out rowOffset);
                indexes.Add(new Tuple<int, int>(rowOffset, colFn));
                // Each reference becomes $n, where n indexes into indexes. Example: "{c0} +
                // {r-1,c[Sales]}" becomes "$0 + $1".
                return $"${(indexes.Count - 1).ToString()}";

            });

            // Aggregates and results are formatted with en-US rules, so decimals use a point, as
            // the script expression requires.
            CultureInfo ci = CultureInfo.GetCultureInfo("en-US");
            // Caches column aggregates for this field, keyed by the exact matched text such as
            // "min($0)", and shares them across all rows. Only min, max and count results are
            // stored, because avg and sum return before the Add.
            var cache = new Dictionary<string, string>();
            // One engine serves every row, and each row assigns the global x again.
            Engine jint = new Engine();
            for (var i = 0; i < series.Count; i++)
            {


                // Second pass over the placeholder string. Groups 1 and 2 are min, max, sum, avg
                // or count around a $n. Group 3 is a plain $n. Group 4 is a whole-row function
                // such as sum_row().
                var v1 = new Regex(@"(?i)(?:(min|max|sum|avg|count)\s*\(\s*\$(\d+)\s*\)\s*|\$(\d+)|(sum_row|min_row|max_row|count_row|avg_row)\(\))");

                var rowStr = v1.Replace(replacedStr, m =>
                {
                    var asAggr = !String.IsNullOrEmpty(m.Groups[1].Value);
                    var hasRowFn = !String.IsNullOrEmpty(m.Groups[4].Value);

                    if (hasRowFn)
                    {
                        string rValue = "";
                        var r = series[i].Select(x => String.IsNullOrEmpty(x) ? (object)0 : x);
                        try
                        {
                            // Row functions cover every cell of the current row, including columns
                            // calculated earlier. Empty cells count as 0. If any cell fails
                            // Decimal.Parse, the raw strings are used instead, so min_row and
                            // max_row compare text, while sum_row and avg_row throw on the decimal
                            // cast.
                            r = series[i].Select(x => String.IsNullOrEmpty(x) ? (object)(decimal)0 : (object)Decimal.Parse(x)).ToList();
                        }
                        catch (Exception exc)
                        {
                            r = series[i].Select(x => x);
                        }
                        switch (m.Groups[4].Value?.ToLower())
                        {
                            case "min_row": rValue = Convert.ToString(r.Min(), ci); break;
                            case "count_row": rValue = r.Count().ToString(); break;
                            case "max_row": rValue = Convert.ToString(r.Max(), ci); break;
                            case "avg_row": rValue = ((r.Sum(x => (decimal)x)) / r.Count()).ToString(ci); break;
                            case "sum_row": rValue = (r.Sum(x => (decimal)x)).ToString(ci); break;
                            default: break;
                        }
                        return rValue;
                    }        
                       
                    // Only one of groups 1 and 3 is set at this point, so this picks the pair for
                    // either the aggregate's $n or the plain $n.
                    var rows = asAggr ? indexes[int.Parse(m.Groups[2].Value)] : !hasRowFn ? indexes[int.Parse(m.Groups[3].Value)] : null;

                    // The offset is relative to the current row: offset -1 on row 5 reads row 4.
                    var gRow = rows.Item1 + i;
                    int gCol = rows.Item2;

                    // Targets out of range read as "0", and the column is checked against the
                    // first row's length. Example: {r-1,c0} on row 0 gives gRow -1 and yields 0. A
                    // reference to this field's own label with r-1 reads the value already
                    // computed for the previous row.
                    if (gRow < 0 || gRow >= series.Count || gCol < 0 || gCol >= series[0].Count)
                        return "0";

                    var v = "0";

                    // Aggregates ignore gRow and span the whole column gCol, although the bounds
                    // check above still applies the offset.
                    if (asAggr)
                    {
                        if (cache.ContainsKey(m.Groups[0].Value))
                        {
                            return cache[m.Groups[0].Value];
                        }
                        // Empty cells count as "0". If any value fails to parse, the raw strings
                        // are used, so min and max compare text and sum and avg throw on the cast.
                        var r = series.Select(x => string.IsNullOrEmpty(x[gCol]?.ToString()) ? (object)"0" : (object)x[gCol]);
                        try
                        {
                            r = series.Select(x => (object)Decimal.Parse(string.IsNullOrEmpty(x[gCol]?.ToString()) ? "0" : x[gCol])).ToList();
                        }
                        catch (Exception exc)
                        {
                            r = series.Select(x => x[gCol]);
                        }
                        var retVal = "";
                        switch (m.Groups[1].Value?.ToLower())
                        {
                            case "min": retVal = Convert.ToString(r.Min(), ci); break;
                            case "max": retVal = Convert.ToString(r.Max(), ci); break;
                            case "count": retVal = r.Count().ToString(); break;
                            // avg and sum return directly and are computed again on every row
                            // instead of being read from the cache.
                            case "avg": return ((r.Sum(mx => (decimal)mx)) / r.Count()).ToString(ci); 
                            case "sum": return (r.Sum(mx => (decimal)mx)).ToString(ci); 
                            default: break;
                        }
                        cache.Add(m.Groups[0].Value, retVal);
                        return retVal;
                    }
                    else
                    {
                        if (series[gRow].Count > gCol)
                        {
                            v = series[gRow][gCol];
                        }
                        // The cell text is spliced into the script as source and multiplied by 1.0
                        // to force a number, with empty cells becoming 0. Example: "12" gives "12
                        // * 1.0 ". Text that is not numeric makes a script error for that row.
                        return (String.IsNullOrEmpty(v) ? "0" : v) + " * 1.0 ";
                    }

                });

                try
                {
                    // Evaluates a string such as "var x = 12 * 1.0 + 3 * 1.0 " and reads the
                    // global x back as a string.
                    var res = jint.Execute("var x = " + rowStr).GetValue("x").ToString();

                    series[i].Add(String.Format(ci, "{0}", res));
                }
                catch (Exception exc)
                {
                    // On a script error the cell holds the expanded expression plus the error
                    // message instead of a number, and the loop moves on to the next row.
                    series[i].Add(rowStr + " - " + exc.Message);
                }

            }
        }
    }

}
