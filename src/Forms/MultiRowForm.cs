/*
 * Describes a repeating multi-row block inside a form: its column count, control size, separator
 * flag, the rows of controls, a blank template row, the ids of deleted rows, the add-button text
 * and a page size. getFirstRow flattens the first row's grouped controls, and MiniMultiRowFormProp
 * carries the same data with MiniControl rows and without pageSize.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BLL.Forms
{
    public class MultiRowForm
    {
        public int form { get; set; }
        public int columns { get; set; }
        public string controlSize { get; set; }
        public bool separator { get; set; }
        public List<List<Control>> rows { get; set; }
        public List<Control> emptyRow { get; set; }
        public List<int> deletedIds { get; set; }
        public string addKeyText { get; set; }
        public int pageSize { get; set; }


        /// <summary>
        /// Flattens the first row one level: a control with a controlGroup that has a controls list
        /// contributes those controls, and any other control contributes itself. For example, a row
        /// [A, G(B, C)] gives [A, B, C].
        /// </summary>
        public List<Control> getFirstRow()
        {
            return rows.FirstOrDefault().SelectMany(m => m.controlGroup?.controls ?? new List<Control> { m }).ToList();
        }

        #region write
        /// <summary>
        /// Same shape as the outer class but built on MiniControl, and it has no pageSize.
        /// </summary>
        public class MiniMultiRowFormProp
        {
            public int form { get; set; }
            public int columns { get; set; }
            public string controlSize { get; set; }
            public bool separator { get; set; }
            public List<List<MiniControl>> rows { get; set; }
            public List<MiniControl> emptyRow { get; set; }
            public List<int> deletedIds { get; set; }
            public string addKeyText { get; set; }
        }
        #endregion
    }
}
