/*
 * Property bag describing a lookup from a form to another form: target form id, key controls with
 * their labels and bound values, a key formula, a relation type and add-button and
 * duplicate-datasource flags. The nested MiniFormLookupProp repeats all eight properties one for
 * one under the same names.
 */
using System.Collections.Generic;
using System.Web;

namespace BLL.Forms
{
    public class FormLookup
    {
        public int form { get; set; }
        public List<string> keyControls { get; set; }
        public List<string> keyLabels { get; set; }
        public string keyFormula { get; set; }
        public string relationType { get; set; }
        public List<string> keyControlsBindedValue { get; set; }
        public bool showAddButton { get; set; }
        /// <summary>
        /// Nullable, so a model can leave this flag unset instead of choosing true or false.
        /// </summary>
        public bool? duplicateDatasource { get; set; }



        #region write
        public class MiniFormLookupProp
        {
            public int form { get; set; }
            public List<string> keyControls { get; set; }
            public List<string> keyLabels { get; set; }
            public string keyFormula { get; set; }
            public string relationType { get; set; }
            public List<string> keyControlsBindedValue { get; set; }
            public bool showAddButton { get; set; }
            public bool? duplicateDatasource { get; set; }

        }
        #endregion
    }
}
