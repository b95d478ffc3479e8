/*
 * Tests how KpiHelper normalises KPI input: a Persian-calendar date string is moved to the last
 * day of the KPI's period, and a blank value becomes DBNull for storage.
 */
using System;
using BLL.KPI;
using EDMs;
using Xunit;

namespace BLL.Tests
{
    public class KpiTests
    {
        /// <summary>
        /// Yearly ends on the last day of Esfand, which is 29 in 1402 and 30 in 1403. A monthly
        /// value gets its month's last day (31 for month 2, 30 for month 7), and dashes are
        /// accepted while the output uses slashes. The weekly case moves 1402/07/03 to 1402/07/07,
        /// and daily leaves the date alone.
        /// </summary>
        [Theory]
        [InlineData(KpiModels.KPI_PERIOD.YEARLY, "1402/05/10", "1402/12/29")]
        [InlineData(KpiModels.KPI_PERIOD.YEARLY, "1403/01/01", "1403/12/30")]
        [InlineData(KpiModels.KPI_PERIOD.MONTHLY, "1402/02", "1402/02/31")]
        [InlineData(KpiModels.KPI_PERIOD.MONTHLY, "1402-07-03", "1402/07/30")]
        [InlineData(KpiModels.KPI_PERIOD.WEEKLY, "1402/07/03", "1402/07/07")]
        [InlineData(KpiModels.KPI_PERIOD.DAILY, "1402/07/03", "1402/07/03")]
        public void PeriodDatesMoveToTheLastDayOfTheirPeriod(KpiModels.KPI_PERIOD period, string value, string expected)
        {
            Assert.Equal(expected, KpiHelper.getDateValue(new kpi_Kpis { Period = (int)period }, value));
        }

        [Fact]
        public void BlankKpiValuesAreStoredAsNull()
        {
            // Whitespace and null both map to DBNull.Value; other text comes back as the same
            // string.
            Assert.Equal(DBNull.Value, KpiHelper.getKpiValue("  "));
            Assert.Equal(DBNull.Value, KpiHelper.getKpiValue(null));
            Assert.Equal("12.5", KpiHelper.getKpiValue("12.5"));
        }
    }
}
