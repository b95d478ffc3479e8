/*
 * Lists integer codes for form system types. isKpiForm tells the four KPI analysis table types
 * apart from every other value.
 */
using EDMs;
using System.Web;
using System.Data.OleDb;
using System.Data.SqlClient;

using Newtonsoft.Json;
using System.Net.Http;

using BLL.Forms;


namespace BLL.Forms
{
    public class SystemForms
    {
        public const int TYPE_NORMAL = 0;
        public const int TYPE_KPI_ANALYSIS_TABLE_Process = 1;
        public const int TYPE_KPI_ANALYSIS_TABLE_Analysis = 2;
        public const int TYPE_KPI_ANALYSIS_TABLE_Management = 3;
        public const int TYPE_KPI_ANALYSIS_TABLE_KpiList = 4;

       

        /// <summary>
        /// Returns true only for codes 1 to 4. TYPE_NORMAL, which is 0, and any unknown code return
        /// false.
        /// </summary>
        public static bool isKpiForm(int systemType)
        {
            switch (systemType)
            {
                case TYPE_KPI_ANALYSIS_TABLE_Process:
                case TYPE_KPI_ANALYSIS_TABLE_Analysis:
                case TYPE_KPI_ANALYSIS_TABLE_Management:
                case TYPE_KPI_ANALYSIS_TABLE_KpiList:
                    return true;
                default:
                    return false;
            }
        }

    }

}
