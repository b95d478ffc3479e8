/*
 * Runs raw SQL on the connection of a DashboardAppDataEntities context, either on the caller's
 * context or on one created and disposed per call. Query rows come back through a caller's mapper,
 * as column-name dictionaries, or as typed objects built by round-tripping each dictionary through
 * JSON. exeSql runs statements whose results are not read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using EDMs;
using System.Data.Entity;
using System.Data.Common;

namespace solmerio.BLL.Process
{
    public class EfCoreHelper
    {
        /// <summary>
        /// Creates and disposes its own context, and returns only after every row has been read, so
        /// the list survives the disposal.
        /// </summary>
        public static List<T> RawSqlQuery<T>(string query, Func<DbDataReader, T> map, params SqlParameter[] param)
        {
            // Each row is passed to the map delegate while the reader is open.
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            using (var command = context.Database.Connection.CreateCommand())
            {
                // The connection is opened only when it is not already open, so an open connection
                // on the context is reused.
                if (command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }
                command.CommandText = query;
                // Parameters travel with the command instead of being formatted into query; a null
                // param array throws here.
                command.Parameters.AddRange(param.ToArray());
                using (var reader = command.ExecuteReader())
                {
                    List<T> objects = new List<T>();
                    while (reader.Read())
                    {
                        objects.Add(map(reader));
                    }
                    return objects;
                }
            }
        }
        /// <summary>
        /// Uses a fresh context that is disposed once the list has been fully built.
        /// </summary>
        public static List<T> RawSqlQuery<T>(string query, params SqlParameter[] param)
        {
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                return RawSqlQuery<T>(query, context, param);
            }
        }
        public static List<T> RawSqlQuery<T>(string query, DashboardAppDataEntities context, params SqlParameter[] param)
        {
            // Each row dictionary is serialized to JSON and read back as T, so columns bind to T's
            // members by name; e.g. a row with Id 5 and Name "a" becomes a T with those values.
            return RawSqlQueryDic(query, context, param).Select(m => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(m))).ToList();
        }
        public static List<Dictionary<string, object>> RawSqlQueryDic(string query, DashboardAppDataEntities context, params SqlParameter[] param)
        {
            using (var command = context.Database.Connection.CreateCommand())
            {
                if (command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }
                command.CommandText = query;
                command.Parameters.AddRange(param.ToArray());
                using (var reader = command.ExecuteReader())
                {


                    List<Dictionary<string, object>> objects = new List<Dictionary<string, object>>();
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = reader.GetName(i);
                            // Columns without a name, such as an unaliased expression, are keyed
                            // "value"; several of them in one row overwrite each other, keeping
                            // the last.
                            if (string.IsNullOrEmpty(name))
                            {
                                name = "value";
                            }
                            // DBNull is turned into null so later JSON conversion writes a plain
                            // null.
                            row[name] = reader.IsDBNull(i) ? null : reader[i];
                        }
                        objects.Add(row);
                    }
                    return objects;
                }
            }
        }

        public static void exeSql(string query, DashboardAppDataEntities context, params SqlParameter[] param)
        {
            using (var command = context.Database.Connection.CreateCommand())
            {
                if (command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }
                command.CommandText = query;
                // Allows the statement to run for up to 7200 seconds (two hours); the affected row
                // count from ExecuteNonQuery is discarded.
                command.CommandTimeout = 7200;
                command.Parameters.AddRange(param.ToArray());


                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Runs the statement on a new context that is disposed after it finishes.
        /// </summary>
        public static void exeSql(string query, params SqlParameter[] param)
        {
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                exeSql(query, context, param);
            }
        }


    }
}
