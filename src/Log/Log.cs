/*
 * Loads logging settings from the first row of the settings table, creating that row with defaults
 * when the table is empty. The private constructor requires a "password" app setting and keeps it
 * as UTF-8 bytes before calling refreshSettings. refreshSettings reads the row's Log JSON text and
 * turns it into the model field through Model.Decode. Decode fills in a missing action and clamps
 * alertPeriod to a fixed range.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Security.Cryptography;
using System.Security;
using System.Configuration;

namespace BLL.Log
{
    public class Log
    {
        private static Log instance;
        private byte[] pass;

        private Log()
        {
            string passFromConfig = ConfigurationManager.AppSettings["password"];
            // Throws when the key is missing or empty, so no instance can be built without it; the
            // message shows the appSettings entry that is expected.
            if (string.IsNullOrEmpty(passFromConfig))
                throw new Exception("وب کانفیگ در قسمت appString باید شامل کلید password  باشد.  <add key=\"password\" value=\"YOUR_PASSWORD_HERE\" />");
            pass = Encoding.UTF8.GetBytes(passFromConfig);
            refreshSettings();
        }
        public void refreshSettings()
        {
            try
            {
                using (EDMs.DashboardAppDataEntities _dbContext = new EDMs.DashboardAppDataEntities())
                {
                    var item = _dbContext.tbl_Settings.FirstOrDefault();

                    // On first run, a row with Persian language and the "title" app setting as
                    // Brand is saved, so later reads find it.
                    if (item == null)
                    {
                        item = new EDMs.tbl_Settings();
                        item.Language = Process.Settings.Language_Persian;
                        item.Brand = ConfigurationManager.AppSettings["title"];
                        _dbContext.tbl_Settings.Add(item);
                        _dbContext.SaveChanges();
                    }

                    // These defaults change only the tracked entity in memory, because SaveChanges
                    // is not called again after them.
                    if (!item.Language.HasValue)
                    {
                        item.Language = Process.Settings.Language_Persian;
                    }
                    if (item.Brand == null)
                    {
                        item.Brand = ConfigurationManager.AppSettings["title"];
                    }

                    // A null Log column decodes as "{}", which gives a Model with its default
                    // values.
                    model = Model.Decode(item.Log);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #region Model
        private static Object syncRoot = new Object();
        private Model model;
        public class Model
        {
            public const int Action_Type_Ignore = 1;
            public const int Action_Type_Ignore_Low_Level = 2;
            public const int Action_Type_Overwrite = 3;

            public const int AlertAction_Type_SMS = 1;
            public const int AlertAction_Type_EMAIL = 2;



            /// <summary>
            /// Json.NET sets only the keys present in the JSON, so these initial values stay when a
            /// key is absent.
            /// </summary>
            public int maxRecordNumber { get; set; } = 1000000;
            public int maxTableSize { get; set; } = 1024;

            public bool login { get; set; }
            public bool showDashboard { get; set; }
            public bool showChart { get; set; }
            public bool management { get; set; }
            public bool heartbeat { get; set; }

            public bool encryptionTrueLog { get; set; }
            public bool permissionTrueLog { get; set; }
            public bool integrityTrueLog { get; set; }
            public bool beginEndAllActionsLog { get; set; }

            public List<int> alertAction { get; set; }
            public List<int> roles { get; set; }
            public int action { get; set; }
            public int alertPeriod { get; set; }

            public static Model Decode(string log)
            {
                // For example, {"alertPeriod":5} gives action 3 and alertPeriod 15, while an
                // alertPeriod of 5000 becomes 4320.
                Model model = JsonConvert.DeserializeObject<Model>(log ?? "{}");
                // An action of 0 is the int default, so it means the key was absent or set to
                // zero.
                if (model.action == 0)
                {
                    model.action = Action_Type_Overwrite;
                }

                if (model.alertPeriod < 15)
                {
                    model.alertPeriod = 15;
                }
                if (model.alertPeriod > 72 * 60)
                {
                    model.alertPeriod = 72 * 60;
                }

                return model;
            }
        }
        #endregion
    }
}
