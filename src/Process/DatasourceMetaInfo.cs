/*
 * Holds metadata on where a datasource's data comes from; it is stored as JSON through Encode,
 * read back through Decoder and checked with isValide. source decides which fields are required: 1
 * needs the six senario fields, 2 needs the two organisation fields, and 0 is rejected. No check
 * is made when the client license has DatasourceMetadata turned off.
 */
using System.Text;
using Newtonsoft.Json;

namespace BLL.Process
{
    public class DatasourceMetainfo
    {
        public int source { get; set; }

        public string senarioId { get; set; }
        public string senarioTitle { get; set; }
        public string senarioPeriod { get; set; }
        public string senarioDataGenerator { get; set; }
        public string senarioDesigner { get; set; }
        public string senarioDatabase { get; set; }

        public string organisation { get; set; }
        public string organisationInterface { get; set; }

        public bool? useDefaultDb { get; set; }

        public string Encode ()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Null or empty input gives a default instance with source 0 and all strings null rather
        /// than an error; other input goes to JsonConvert, which throws on malformed JSON.
        /// </summary>
        public static DatasourceMetainfo Decoder (string i)
        {
            if (string.IsNullOrEmpty(i))
            {
                return new DatasourceMetainfo();
            }

            return JsonConvert.DeserializeObject<DatasourceMetainfo>(i);
        }

        /// <summary>
        /// Result of isValide: IsValid with a message that is empty when valid.
        /// </summary>
        public class State
        {
            public State (bool v1 , string v2)
            {
                this.IsValid = v1;
                this.Message = v2;
            }
            public bool IsValid { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Stops at the first failing check in a fixed order, so only one message is returned.
        /// Example: source 1 with senarioId set but senarioDatabase and senarioTitle empty fails on
        /// the database check.
        /// </summary>
        public State isValide ()
        {
            if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.DatasourceMetadata)
                return new State(true, "");

            // 0 is also what Decoder gives for empty input, so unset metadata fails here.
            if (source==0)
            {
                return new State(false , "مبدا را انتخاب کنید");
            }

            if (source == 1 && string.IsNullOrEmpty(senarioId))
            {
                return new State(false , "شناسه سناریو را وارد نمایید");
            }
            if (source == 1 && string.IsNullOrEmpty(senarioDatabase))
            {
                return new State(false , "نام پایگاه داده را وارد نمایید");
            }
            if (source == 1 && string.IsNullOrEmpty(senarioDataGenerator))
            {
                return new State(false , "سازمان تولیدکننده داده را وارد نمایید");
            }
            if (source == 1 && string.IsNullOrEmpty(senarioDesigner))
            {
                return new State(false , "نام طراح سناریو را وارد نمایید");
            }
            if (source == 1 && string.IsNullOrEmpty(senarioPeriod))
            {
                return new State(false , "دوره بروز رسانی سناریو را وارد نمایید");
            }
            if (source == 1 && string.IsNullOrEmpty(senarioTitle))
            {
                return new State(false , "عنوان سناریو را وارد نمایید");
            }

            // A source other than 0, 1 or 2 passes with no field checks.
            if (source == 2 && string.IsNullOrEmpty(organisation))
            {
                return new State(false , "نام سازمان را وارد نمایید");
            }
            if (source == 2 && string.IsNullOrEmpty(organisationInterface))
            {
                return new State(false , "نام رابط سازمانی را وارد نمایید");
            }

            return new State(true , "");
        }
    }
}
