/*
 * Keeps a process-wide cache of tabular datasources and their column lists. Each list is built by
 * parsing the datasource's stored XML schema and then adding its calculated columns. A lazily
 * created singleton loads every qualifying datasource when it is constructed. The Reset overloads
 * rebuild either the whole list or a single entry. Captions come from the schema only when the
 * datasource is tied to a form, and each ColumnInfo keeps a reference back to its datasource.
 */
using BLL.Forms;
using static BLL.Process.Filter;
using BLL.Process.OLAP;
using BLL.Security;
using DocumentFormat.OpenXml;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.AnalysisServices.Tabular;
using MD.PersianDateTime;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

namespace BLL.Process.DataProvider.TableForm
{
    public sealed class DatasourceColumns
    {
        private static readonly object padlock = new object();
        private static DatasourceColumns instance = null;

        public static DatasourceColumns Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new DatasourceColumns();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// db is used only if this call creates the instance; once the instance exists, the
        /// argument is ignored and the cached list is returned as is.
        /// </summary>
        public static DatasourceColumns GetInstance(DashboardAppDataEntities db)
        {
            if (instance == null)
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new DatasourceColumns(db);
                    }
                }
            }
            return instance;
        }

        private List<DatasourceInfo> _datasources;
        /// <summary>
        /// If the backing list is null, the getter reloads it with a fresh context.
        /// </summary>
        public List<DatasourceInfo> datasources
        {
            get
            {
                if (_datasources == null)
                {
                    init();
                }
                return _datasources;
            }
            private set { _datasources = value; }
        }

        DatasourceColumns(DashboardAppDataEntities db = null)
        {
            init(db);
        }

        public void Reset(DashboardAppDataEntities dbx = null)
        {
            init(dbx);
        }



        /// <summary>
        /// A new context is always opened and disposed here, and queries run against dbx when it is
        /// given. Only datasources with ModelType 1 and a non-empty Schema are cached, and the
        /// whole list is replaced, with each datasource's columns read eagerly.
        /// </summary>
        void init(DashboardAppDataEntities dbx = null)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                datasources = (from m in (dbx ?? db).tbl_DataSources.Where(m => m.ModelType == 1 && !string.IsNullOrEmpty(m.Schema)).ToList()
                               select new DatasourceInfo
                               {
                                   datasource = m,
                                   columns = getColumns(m, dbx ?? db)
                               }).ToList();
            }
        }

        public List<ColumnInfo> getColumns(tbl_DataSources ds, DashboardAppDataEntities db)
        {
            try
            {
                DataSet dataSet = new DataSet();
                // Schema holds XML a DataSet can read; its SchemaTable table has one row per
                // source column.
                dataSet.ReadXml(new System.IO.StringReader(ds.Schema));
                DataTable sourceColumnTable = dataSet.Tables["SchemaTable"];



                // A schema without a SchemaTable yields an empty column list rather than an error.
                if (sourceColumnTable == null)
                {
                    return new List<ColumnInfo>();
                }





                Forms.Model formModel = null;
                // For SystemType 1 or 2, the datasource table is mapped to its root form table; if
                // a form with that table exists, captions come from the schema's Caption column,
                // otherwise captions equal the column names.
                if (ds.SystemType == 1 || ds.SystemType == 2)
                {
                    string tName = Forms.Tables.GetRootTableNameFromChildTableName(ds.TableName);
                    var f = db.tbl_Forms.FirstOrDefault(m => m.TableName.Equals(tName));
                    if (f != null)
                        formModel = JsonConvert.DeserializeObject<Forms.Model>(f?.Detail);
                }


                List<ColumnInfo>
                  columns = sourceColumnTable.AsEnumerable().Select(m =>
                 {
                     var caption = m["ColumnName"].ToString();
                     if (formModel != null)
                     {
                         caption = m["Caption"]?.ToString() ?? caption;
                     }
                     // DataTypeName is mapped to a tabular data type through OlapHelper.TypeMap,
                     // and an empty or missing ColumnSize becomes 0.
                     return new ColumnInfo
                     {
                         name = m["ColumnName"].ToString(),
                         type = OlapHelper.TypeMap(m["DataTypeName"].ToString()),
                         size = int.Parse((string.IsNullOrEmpty(m["ColumnSize"]?.ToString())) ? "0" : m["ColumnSize"]?.ToString()),
                         caption = caption,
                         parentDatasource = ds
                     };
                 }).ToList();


                // Calculated columns stored for this datasource are appended after the schema
                // columns, with caption equal to name, a fixed size of 100 and the stored DataType
                // value cast to the tabular enum.
                db.tbl_OlapCalculatedColumn.Where(m => m.DatasourceId == ds.Id).ToList().ForEach(item =>
                {
                    columns.Add(new ColumnInfo
                    {
                        name = item.Name,
                        type = (Microsoft.AnalysisServices.Tabular.DataType)item.DataType.Value,
                        caption = item.Name,
                        parentDatasource = ds,
                        size = 100
                    });
                });


                return columns;
            }
            catch (Exception e)
            {
                // Failures are logged with the datasource name and rethrown, so one unreadable
                // schema stops the whole init load.
                Debugger.LogString("### [DatasourceColumns-getColumns] " + e.Message + " " + ds.Name + " " + e.StackTrace);
                throw e;
            }
        }

        public void Reset(DashboardAppDataEntities db, long id)
        {
            // If the id no longer exists, the whole cache is rebuilt with the given context, which
            // drops the missing entry.
            tbl_DataSources datasource = db.tbl_DataSources.FirstOrDefault(m => m.Id == id);

            if (datasource == null)
            {
                Reset(db);
                return;
            }

            DatasourceInfo di = new DatasourceInfo
            {
                datasource = datasource,
                columns = getColumns(datasource, db)
            };

            // The old entry is removed and the new one appended, so a refreshed datasource moves
            // to the end of the list; an id not yet cached just gains a new entry.
            DatasourceInfo _di = datasources.FirstOrDefault(m => m.datasource.Id == id);

            datasources.Remove(_di);
            datasources.Add(di);
        }

        public void Reset(long id)
        {
            // Opens and disposes its own context around the single-entry refresh.
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                Reset(db, id);
            }
        }


    }

    public class DatasourceInfo
    {
        public tbl_DataSources datasource { get; set; }
        public List<ColumnInfo> columns { get; set; }
    }

    public class ColumnInfo
    {
        public string name { get; set; }
        public string caption { get; set; }
        public DataType type { get; set; }
        public int size { get; set; }
        /// <summary>
        /// Settable only within this assembly, where getColumns fills it with the datasource the
        /// column was read from.
        /// </summary>
        public tbl_DataSources parentDatasource { get; internal set; }

    }
}
