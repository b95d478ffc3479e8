/*
 * Disposable contract that reads a source schema asynchronously, saves data into a named table and
 * takes a cancellation token.
 */
using BLL.Log;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace BLL.Process.DataSource
{
    public interface IGetSchema: IDisposable
    {
        Task<DataTable> GetSchema();
        Task CreateTableAndSaveData(string TableName, LogManager.RouteInfo routeInfo);
        void setCancellationToken(CancellationToken cancellationToken);
    }
}
