
/*
 * Holds one hierarchy filter's settings and its members with their check states, tied to a data
 * source and cube. Instances are ordered by data source id.
 */
using System;
using System.Collections.Generic;


using System.Data.Entity;
using System.Dynamic;


namespace BLL.Process
{
	public class FilterHierarchyInfo : IComparable<FilterHierarchyInfo>
	{
		public string formula { get; set; }
		public string aggregation { get; set; }
		public string evaluatedFormula { get; set; }

		public string sortOrder { get; set; } //['ASC', 'DESC']
		public string sortKey { get; set; }
		public string sortFormula { get; set; }

		public string NumericFilter { get; set; }
		public bool IsNumeric { get; set; }

		public GetTableResult.ChartProp.ChartInfo.TopInfo Top { get; set; }
		public string Caption { get; set; }
		public string Uniquename { get; set; }
		public string CubeName { get; set; }
		public int DataSourceId { get; set; }
		public int ChartId { get; set; } // شماره نمودار مورد نظری که طالب این فیلتر است
		public bool FilteredMemberByUser { get; set; }
		public bool ShowFilter { get; set; }

		public List<Member> Members { get; set; }

		public int applyLevel { get; set; } // 0 نمودار 1 بالادستی 2 پایین دستی

		/// <summary>
		/// Returns 0 when both the data source id and the cube name match. Otherwise a higher own
		/// DataSourceId gives 1 (this 5, other 3), and every other case gives -1.
		/// </summary>
		public int CompareTo(FilterHierarchyInfo other)
		{
			if (other.DataSourceId == DataSourceId && other.CubeName.Equals(CubeName))
				return 0;
			if (other.DataSourceId < DataSourceId)
				return 1;
			else
				return -1;
		}

		/// <summary>
		/// One selectable hierarchy member; IsChecked records whether it is selected.
		/// </summary>
		public class Member
		{
			public string Caption { get; set; }
			public string Uniquename { get; set; }
			public bool IsChecked { get; set; }
		}
	}
}
