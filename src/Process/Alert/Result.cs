/*
 * Result of an alert run: a success flag, messages with their response, content and users, an
 * error message and any extra payload.
 */
using System.Collections.Generic;

namespace BLL.Process.Alert
{
    public class Result
    {
        public bool result { get; set; }
        public List<AlertResultModel> messages { get; set; }
        public string errorMessage { get; set; }

        public object extraInfo { get; set; }

    }

    public class AlertResultModel
    {
        public string response { get; set; }
        public string content { get; set; }
        public List<string> users { get; set; }
    }
}
