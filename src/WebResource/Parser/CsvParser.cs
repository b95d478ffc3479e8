/*
 * Reads CSV into DataTables using LumenWorks' CsvReader with header handling turned off, so the
 * first record is read by hand and its fields become the column names. Each later field is stored
 * as a string, and empty fields are stored as null. Parse loads the whole text. ParseReader loads
 * only a sample and returns the live reader so the caller can read the rest.
 */
using System.Data;
using System.IO;
using LumenWorks.Framework.IO.Csv;

namespace BLL.WebResource.Parser
{
    public class ParserInfo
    {
        public DataTable dataTable { get; set; }
        public IDataReader reader { get; set; }
    }

    public static class csvParser
    {
        public static DataTable Parse(string data)
        {
            var dt = new DataTable();
            CsvReader csvReader = new CsvReader(new StringReader(data), false);

            // The field count is read once and applied to the header and to every data row alike.
            int fieldCount = csvReader.FieldCount;
            if (csvReader.ReadNextRecord())
            {
                for (int i = 0; i < fieldCount; i++)
                    dt.Columns.Add(csvReader[i]);
            }
            while (csvReader.ReadNextRecord())
            {
                DataRow dr = dt.NewRow();
                for (int i = 0; i < fieldCount; i++)
                    dr[i] = string.IsNullOrEmpty(csvReader[i]) ? null : csvReader[i];
                dt.Rows.Add(dr);
            }

            return dt;
        }

        public static ParserInfo ParseReader(System.IO.StreamReader data, int sampleDataTableCount = 1000)
        {
            var dt = new DataTable();
            CsvReader csvReader = new CsvReader(data, false);
            int fieldCount = csvReader.FieldCount;
            if (csvReader.ReadNextRecord())
            {
                for (int i = 0; i < fieldCount; i++)
                    dt.Columns.Add(csvReader[i]);
            }

            int dtC = 0;
            // The count is tested before ReadNextRecord, so once the sample is full no extra
            // record is consumed. With the default of 1000, the header and at most 1000 data rows
            // are loaded; with 0, only the header is loaded.
            while (dtC < sampleDataTableCount && csvReader.ReadNextRecord())
            {
                dtC++;
                DataRow dr = dt.NewRow();
                for (int i = 0; i < fieldCount; i++)
                    dr[i] = string.IsNullOrEmpty(csvReader[i]) ? null : csvReader[i];
                dt.Rows.Add(dr);
            }

            // The reader is returned without being disposed and still wraps the caller's stream,
            // so the caller owns both and goes on from the first record after the sample.
            return new ParserInfo()
            {
                dataTable = dt,
                reader = csvReader
            };
        }
    }
}
