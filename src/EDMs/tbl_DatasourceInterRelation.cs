/*
 * Maps one join between two data sources, naming the column on each side. No relationships are
 * configured for it, so EF does not check the ids.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_DatasourceInterRelation
    {
        public int Id { get; set; }
        public int LeftDatasourceId { get; set; }
        public int RightDatasourceId { get; set; }
        public string LeftColumnName { get; set; }
        public string RightColumnName { get; set; }
        public string JoinType { get; set; }
        public string Operand { get; set; }
        /// <summary>
        /// Refers to a tbl_DatasourceInterRelationMeta row by id only; no navigation exists.
        /// </summary>
        public int DatasourceInterRelationMetaId { get; set; }
        public bool IsActive { get; set; }
        public int Cardinality { get; set; }
        /// <summary>
        /// A plain int with no constraint in this mapping.
        /// </summary>
        public int Direction { get; set; }
    }
}
