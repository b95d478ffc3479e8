/*
 * Appends timestamped, space-separated entries to a daily log file named by its Persian calendar
 * date. Writing happens only when both the debug app setting and Enabled are true. The sync and
 * async writers share the same formatting code but serialise through two different static locks.
 */
using Nito.AsyncEx;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BLL.Process.DataSource
{
    public class Logger
    {
        public bool Debuger { get; set; }

        public Logger()
        {
            Debuger = false;
            try
            {
                // A missing or unparsable debug setting leaves debugging off.
                Debuger = bool.Parse(ConfigurationManager.AppSettings["debug"]);
            }
            catch (Exception) { } 
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// syncRoot guards synchronous writes and locker guards async writes; the two do not
        /// exclude each other.
        /// </summary>
        static object syncRoot = new object();
        static AsyncLock locker = new AsyncLock();

        private string getFileName()
        {
            PersianCalendar pc = new PersianCalendar();
            // Year, zero-padded month and day in the Persian calendar, placed in the log folder
            // under the server root.
            string name = String.Format("{0}-{1:00}-{2:00}.txt", pc.GetYear(DateTime.Now), pc.GetMonth(DateTime.Now), pc.GetDayOfMonth(DateTime.Now));
            return StaticSettings.ServerRootPath + "\\log\\" + name;
        }

        public void WriteFormatList(params object[] args)
        {
            if (!Debuger || !Enabled)
                return;

            lock (syncRoot)
            {
                WriteFormatListImpl(args);
            }
        }

        public async Task WriteFormatListAsync(params object[] args)
        {
            if (!Debuger || !Enabled)
                return;

            using (await locker.LockAsync())
            {
                WriteFormatListImpl(args);
            }
        }

        /// <summary>
        /// Takes no lock itself; the two wrappers provide serialisation.
        /// </summary>
        public void WriteFormatListImpl(params object[] args)
        {
            try
            {
                using (StreamWriter writer = File.AppendText(getFileName()))
                {
                    // Pads args to an even count with an empty string, so the entries read as
                    // pairs.
                    if (args.Length % 2 != 0)
                    {
                        var  v = args.ToList();
                        v.Add("");
                        args = v.ToArray();

                    }

                    string format = "";
                    var args1 = args.ToList();
                    // The timestamp goes first, so there is one placeholder more than args; for
                    // example, three args padded to four give {0} {1} {2} {3} {4}.
                    args1.Insert(0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    for (int i = 0; i < args1.Count; i++)
                    { 
                         format += "{" + i.ToString() + "} ";
                    } 

                    writer.WriteLine(String.Format(format, args1.ToArray()));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
