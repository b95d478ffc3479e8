// Stand-in for the core part of the Analysis Services management library (AMO), namespace
// Microsoft.AnalysisServices: the update/drop options, the storage engine choice and the result of
// running a script. Analysis Services is a server that cannot be had here; see Server.cs.
using System.Collections.ObjectModel;

namespace Microsoft.AnalysisServices
{
    public enum UpdateOptions
    {
        Default,
        ExpandFull,
        AlterDependents,
    }

    public enum DropOptions
    {
        AlterOrDeleteDependents,
    }

    public enum StorageEngineUsed
    {
        TabularMetadata,
    }

    /// <summary>
    /// Messages a server returns for a script. The stand-in runs no script, so it returns none.
    /// </summary>
    public class XmlaResultCollection : Collection<string>
    {
    }
}
