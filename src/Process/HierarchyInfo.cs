/*
 * Describes one dimension entry of a chart, which may be a hierarchy, level, member, dimension or
 * form id as marked by Type, together with its formula, sort, filter, member and histogram-related
 * settings. ChartInfo fills lists of these by deserializing JSON, so the property names here act
 * as the JSON keys, and renaming one changes which key binds to it. The nested FormulaInfo, Detail
 * and HistogramCetegory classes give shapes for sub-objects.
 */
using System;
using System.Collections.Generic;

namespace BLL.Process
{
    public class HierarchyInfo
    {
        /// <summary>
        /// Joins Name and formula with one space, and null parts become empty; Name "Year" with a
        /// null formula gives "Year ".
        /// </summary>
        public override string ToString()
        {
            return Name + " " + formula;
        }
        public string Name
        {
            get; set;
        }
        public string UniqueName
        {
            get; set;
        }
        public string formula
        {
            get; set;
        }

        public string caption
        {
            get; set;
        }
        public List<FormulaInfo> formulas
        {
            get; set;
        }
        public string formulaType
        {
            get; set;
        }
        public string aggregation
        {
            get; set;
        }

        public string sortOrder
        {
            get; set;
        }
        public string sortKey
        {
            get; set;
        }
        public string sortFormula
        {
            get; set;
        }

        public List<string> Members
        {
            get; set;
        }
        public List<string> UserProperties
        {
            get; set;
        }
        public List<string> GlobalViariable
        {
            get; set;
        }

        public string NumericFilter
        {
            get; set;
        }
        public bool IsNumeric
        {
            get; set;
        }

        public bool IsNamedSet
        {
            get; set;
        }


        public MemberFilter filter
        {
            get; set;
        }

        /// <summary>
        /// applyLevel is a plain int, so it reads 0 when the JSON leaves it out.
        /// </summary>
        public int applyLevel
        {
            get; set;
        }

        /// <summary>
        /// TopInfo is nested in GetTableResult.ChartProp.ChartInfo, which is a different type from
        /// BLL.Process.ChartInfo.
        /// </summary>
        public GetTableResult.ChartProp.ChartInfo.TopInfo Top 
        {
            get; set;
        }

        /// <summary>
        /// Nullable, so null ("not given") stays distinct from false.
        /// </summary>
        public bool? preventChangeByUser
        {
            get; set;
        }
        /// <summary>
        /// Defaults to Hierarchy, the first enum value (0), when it is not set.
        /// </summary>
        public Types Type
        {
            get; set;
        }
        public object Object
        {
            get; set;
        }

        public string detail
        {
            get; set;
        }

        /// <summary>
        /// Values run from 0 to 4 in declared order, so reordering them changes the number behind
        /// each name.
        /// </summary>
        public enum Types
        {
            Hierarchy,
            Level,
            Member,
            Dimension,
            FormId
        }

        public class FormulaInfo
        {
            public string formula
            {
                get; set;
            }
            public string name
            {
                get; set;
            }
        }

        public int CalcId { get; internal set; }

        public class Detail { 
            public HistogramCetegory histogramCategory { get; set; }

            /// <summary>
            ///  اگر یک گزینه جاری در حال فیلتر شدن باشد آیا لیست آیتمها بروزرسانی گردد یا خیر
            /// </summary>
            public bool? keepFilterUniversal { get; set; }
        }

        public class HistogramCetegory
        {
            public bool? enable {
                get; set;
            }
            public string type { get; set; }
            /// <summary>
            /// count, width, overflow and underflow are non-nullable and default to 0 when absent,
            /// while the bool? flags beside them stay null.
            /// </summary>
            public int count { get; set; }
            public double width { get; set; }
            public bool? overflowEnable
            {
                get; set;
            }
            public bool? underflowEnable
            {
                get; set;
            }
            public double overflow { get; set; }
            public double underflow { get; set; }
            public bool? customLabelEnable { get; set; }
            public bool? showEmpty { get; set; }
            public List<Label> customLabels { get; set; }
            public FontInfo font { get; set; }

            public class Label
            {
                public string name
                {
                    get; set;
                }
            }

            public class FontInfo
            {
                public string formatString { get; set; }
                public string formatStringCustom { get; set; }
            }

        }
    }
}
