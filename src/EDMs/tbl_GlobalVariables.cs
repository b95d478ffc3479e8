/*
 * Maps one named global variable with its scope, value and default value.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_GlobalVariables
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Scope { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// Nullable, so a variable may store no value type.
        /// </summary>
        public int? ValuesType { get; set; }
    }
}
