/*
 * Plain data holder for one alert attached to a chart. It carries the alert's rule rows, message
 * title and body, output format, the selected series, recipients given as contacts or role ids,
 * and the datasource and chart columns used to pick users, roles, captions and mobile numbers.
 * ChartProps keeps a list of these as its alerts.
 */
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;

namespace BLL.Process
{
    public class AlertInfo
    {
        public string type { get; set; }
        public string formatString { get; set; }
        public string formatStringCustom { get; set; }
        public List<Alert.AlertRow> rules { get; set; }
        public string format { get; set; }
        public List<string> selectedSeries { get; set; }
        public List<Contact> contactList { get; set; }

        public string title { get; set; }
        public string body { get; set; }
        public bool sendDataAsFile { get; set; }

        public List<int> roles { get; set; }

        public int Id { get; set; }
        public bool showDatasourceTime { get; set; }
        public string contactType { get; set; }
        public int selectedDatasourceId { get; set; }

        public string datasourceUserColumn { get; set; }
        public string datasourceRoleColumn { get; set; }
        public List<string> datasourceCaptionsColumn { get; set; }
        public List<string> chartCaptionsColumn { get; set; }
        public List<string> chartMobileColumn { get; set; }
    }
}
