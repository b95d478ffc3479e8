/*
 * Holds partition settings as plain data: a schedule, a list of formula strings and an autoRefresh
 * integer.
 */
using System.Collections.Generic;

namespace BLL.Process.DataSource
{
    public class PartitionMetaData
    {
        public Alert.JobManager.ScheduleInfo schedule          { get; set; }
        public List<PartitionFormula>        formulas          { get; set; }
        public int                           autoRefresh  { get; set; }
    }

    public class PartitionFormula
    {
        public string formula { get; set; }
    }
}
