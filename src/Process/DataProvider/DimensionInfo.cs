/*
 * Plain data holder: a flag for whether drill-down is allowed, plus two string lists, captions and
 * values.
 */
using EDMs;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Web.Script.Serialization;
using Jint;
using System.Data.SqlClient;

namespace BLL.Process.DataProvider
{
    public class DimensionInfo
    {
        public bool canDrill { get; set; }
        public List<string> captions { get; set; }
        public List<string> values { get; set; }
    }
}
