/*
 * Maps one named relation-metadata row whose Data is free text; PackageId is nullable.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class tbl_DatasourceInterRelationMeta
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public int? PackageId { get; set; }
    }
}
