// Stand-in for the Analysis Services Tabular management library (TOM), namespace
// Microsoft.AnalysisServices.Tabular: a database's model with its data sources, tables, partitions,
// columns, measures and relationships, and the enums they use. It holds what it is given; nothing is
// processed (RequestRefresh only asks for it, and there is no server to do it), so a calculated table
// gets no columns from its expression and a partition reports no error.
namespace Microsoft.AnalysisServices.Tabular
{
    /// <summary>Numbers as stored in tbl_OlapCalculatedColumn.DataType (2 = String).</summary>
    public enum DataType
    {
        String = 2,
        Int64 = 6,
        Double = 8,
        DateTime = 9,
        Decimal = 10,
        Boolean = 11,
        Unknown = 19,
        Variant = 20,
    }

    public enum RefreshType
    {
        Full,
        Automatic,
    }

    public enum ImpersonationMode
    {
        ImpersonateAccount,
    }

    public enum RelationshipEndCardinality
    {
        One,
        Many,
    }

    public enum CrossFilteringBehavior
    {
        OneDirection,
        BothDirections,
    }

    public class Model : NamedObject
    {
        public string Description { get; set; }

        public NamedCollection<DataSource> DataSources { get; } = new NamedCollection<DataSource>();

        public NamedCollection<Table> Tables { get; } = new NamedCollection<Table>();

        public NamedCollection<Relationship> Relationships { get; } = new NamedCollection<Relationship>();

        /// <summary>
        /// Empty in this stub, as are the RequestRefresh methods of Table and Partition below:
        /// nothing is queued or processed. In TOM, the requested refresh is carried out when the
        /// model's changes are saved to the server.
        /// </summary>
        public void RequestRefresh(RefreshType type)
        {
        }
    }

    public abstract class DataSource : NamedObject
    {
    }

    public class ProviderDataSource : DataSource
    {
        public string Description { get; set; }

        public string ConnectionString { get; set; }

        public int Timeout { get; set; }

        public ImpersonationMode ImpersonationMode { get; set; }

        public string Account { get; set; }

        public string Password { get; set; }
    }

    public class Table : NamedObject
    {
        public string Description { get; set; }

        public NamedCollection<Partition> Partitions { get; } = new NamedCollection<Partition>();

        public ColumnCollection Columns { get; } = new ColumnCollection();

        public NamedCollection<Measure> Measures { get; } = new NamedCollection<Measure>();

        public void RequestRefresh(RefreshType type)
        {
        }
    }

    public class Partition : NamedObject
    {
        public PartitionSource Source { get; set; }

        public string ErrorMessage { get; set; }

        public void RequestRefresh(RefreshType type)
        {
        }
    }

    public abstract class PartitionSource
    {
    }

    public class QueryPartitionSource : PartitionSource
    {
        public DataSource DataSource { get; set; }

        public string Query { get; set; }
    }

    public class CalculatedPartitionSource : PartitionSource
    {
        public string Expression { get; set; }
    }

    public class ColumnCollection : NamedCollection<Column>
    {
    }

    public abstract class Column : NamedObject
    {
        public DataType DataType { get; set; }

        public bool IsHidden { get; set; }
    }

    public class DataColumn : Column
    {
        public string SourceColumn { get; set; }
    }

    public class CalculatedColumn : Column
    {
        public string Expression { get; set; }
    }

    public class Measure : NamedObject
    {
        public string Expression { get; set; }
    }

    public abstract class Relationship : NamedObject
    {
        public bool IsActive { get; set; }
    }

    public class SingleColumnRelationship : Relationship
    {
        public Column FromColumn { get; set; }

        public Column ToColumn { get; set; }

        public RelationshipEndCardinality FromCardinality { get; set; }

        public RelationshipEndCardinality ToCardinality { get; set; }

        public CrossFilteringBehavior CrossFilteringBehavior { get; set; }
    }
}
