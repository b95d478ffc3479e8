using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using BLL.WebResource.Parser;

namespace ParseFile
{
    /// <summary>
    /// Prints the table that the library's web-resource parsers make of a JSON, XML or CSV file,
    /// the same calls WebAccessibleResource.GetResource makes on a fetched response.
    /// Usage: ParseFile.exe FILE json|xml|csv
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !new[] { "json", "xml", "csv" }.Contains(args[1]))
            {
                Console.Error.WriteLine("usage: ParseFile.exe FILE json|xml|csv");
                return 2;
            }
            try
            {
                var text = File.ReadAllText(args[0]).Trim().Trim('\uFEFF');
                var table = args[1] == "json" ? jsonParser.ParseArray(text, "root", new Dictionary<string, Type>())
                    : args[1] == "xml" ? xmlParser.Parse(text)
                    : csvParser.Parse(text);
                table = table ?? new DataTable();
                Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows)
                    Console.WriteLine(string.Join("\t", row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.GetType().Name + ": " + e.Message.Replace("\r", " ").Replace("\n", " "));
                return 1;
            }
        }
    }
}
