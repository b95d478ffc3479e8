/*
 * Brings the SQL Server database up to a target schema version and a separate target app version.
 * It reads the stored number from tbl_Version and runs numbered upgrade steps in ascending order,
 * writing each new number back as it goes. Update first runs a single legacy step that lifts any
 * database below 67 to 67. It then applies UpgradeUnit objects 68 through 159 one at a time, each
 * in its own transaction. UpdateAppVersion does the same for the appVersion column. Callers are
 * serialized through AsyncLock and AppAsyncLock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        /// <summary>
        /// Target schema version. Every number from 68 up to this value needs a matching entry in
        /// the step list, or FirstOrDefault returns null and the upgrade call throws.
        /// </summary>
        public const int version = 159;
        /// <summary>
        /// Target for the appVersion column, a counter kept apart from the schema version and
        /// advanced only by UpdateAppVersion.
        /// </summary>
        public const int appVersion = 1;


        public static async Task Update()
        {
            var ctx = new EDMs.DashboardAppDataEntities();
            int mDbVersion = 0;
            // ExecuteScalar returns the first column of the first row, and the int cast expects a
            // non-null integer there.
            string str = "select [version] from [dbo].[tbl_Version]";
            using (System.Data.SqlClient.SqlConnection _sqlConnection00 =
                new System.Data.SqlClient.SqlConnection(new EDMs.DashboardAppDataEntities().Database.Connection
                    .ConnectionString))
            {
                _sqlConnection00.Open();
                System.Data.SqlClient.SqlCommand _sqlCommand = new System.Data.SqlClient.SqlCommand(str, _sqlConnection00);
                mDbVersion = (int) _sqlCommand.ExecuteScalar();
            }

            // An up-to-date database returns here without taking the lock, so normal startups pay
            // for only one query.
            if (mDbVersion >= version)
                return;
            string connStr = ctx.Database.Connection.ConnectionString;
            var conn = new System.Data.SqlClient.SqlConnection(connStr);
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();
            conn.InfoMessage += (Sender, sqlEvntArgs) =>
            {
                var msg = sqlEvntArgs.Message;
            };

            int versionBefor = mDbVersion;


            using (await AsyncLock.LockAsync())
            {
                // The version is read again under the lock because another caller may have
                // finished upgrading between the first read and acquiring the lock.
                mDbVersion = (int) new System.Data.SqlClient.SqlCommand(str, conn).ExecuteScalar();
                versionBefor = mDbVersion;
                var t = conn.BeginTransaction();
                try
                {
                    // Databases older than 67 go through onUpgrade and are then recorded as 67,
                    // all in one transaction. Any failure rolls the transaction back and rethrows,
                    // so a partial legacy upgrade is never recorded.
                    if (versionBefor < 67)
                    {
                        await onUpgrade(conn, versionBefor, version, t);
                        updateVersionInDb(ctx, 67, conn, t);
                    }
                }
                catch (Exception )
                {
                    t.Rollback();

                    throw;
                }

                t.Commit();
                
// Clamps the loop start to 67, since older databases were just brought to 67. For example, a
// stored 40 runs steps 68 to 159, while a stored 120 runs steps 121 to 159.
var startVer=Math.Max(mDbVersion, 67);
                // Steps are looked up by their Version property, not by list position, so the
                // order of the Add calls does not matter.
                var cl = new List<UpgradeUnit>();

                cl.Add(new version_68());
                cl.Add(new version_69());
                cl.Add(new version_70());
                cl.Add(new version_71());
                cl.Add(new version_72());
                cl.Add(new version_73());
                cl.Add(new version_74());
                cl.Add(new version_75());
                cl.Add(new version_76());
                cl.Add(new version_77());
                cl.Add(new version_78());
                cl.Add(new version_79());
                cl.Add(new version_80());
                cl.Add(new version_81());
                cl.Add(new version_82());
                cl.Add(new version_83());
                cl.Add(new version_84());
                cl.Add(new version_85());
                cl.Add(new version_86());
                cl.Add(new version_87());
                cl.Add(new version_88());
                cl.Add(new version_89());
                cl.Add(new version_90());
                cl.Add(new version_91());
                cl.Add(new version_92());
                cl.Add(new version_93());
                cl.Add(new version_94());
                cl.Add(new version_95());
                cl.Add(new version_96());
                cl.Add(new version_97());
                cl.Add(new version_98());
                cl.Add(new version_99());
                cl.Add(new version_100());
                cl.Add(new version_101());
                cl.Add(new version_102());
                cl.Add(new version_103());
                cl.Add(new  version_104());
                cl.Add(new  version_105());
                cl.Add(new  version_106());
                cl.Add(new  version_107());
                cl.Add(new  version_108());
                cl.Add(new  version_109());
                cl.Add(new  version_110());
                cl.Add(new  version_111());
                cl.Add(new  version_112());
                cl.Add(new  version_113());
                cl.Add(new  version_114());
                cl.Add(new  version_115());
                cl.Add(new  version_116());
                cl.Add(new  version_117());
                cl.Add(new  version_118());
                cl.Add(new  version_119());
                cl.Add(new  version_120());
                cl.Add(new  version_121());
                cl.Add(new  version_122());
                cl.Add(new  version_123());
                cl.Add(new  version_124());
                cl.Add(new  version_125());
                cl.Add(new  version_126());
                cl.Add(new  version_127());
                cl.Add(new  version_128());
                cl.Add(new  version_129());
                cl.Add(new  version_130());
                cl.Add(new  version_131());
                cl.Add(new  version_132());
                cl.Add(new  version_133());
                cl.Add(new  version_134());
                cl.Add(new  version_135());
                cl.Add(new  version_136());
                cl.Add(new  version_137());
                cl.Add(new  version_138());
                cl.Add(new  version_139());
                cl.Add(new  version_140());
                cl.Add(new  version_141());
                cl.Add(new  version_142());
                cl.Add(new  version_143());
                cl.Add(new  version_144());
                cl.Add(new  version_145());
                cl.Add(new  version_146());
                cl.Add(new  version_147());
                cl.Add(new  version_148());
                cl.Add(new  version_149());
                cl.Add(new  version_150());
                cl.Add(new  version_151());
                cl.Add(new  version_152());
                cl.Add(new  version_153());
                cl.Add(new  version_154());
                cl.Add(new  version_155());
                cl.Add(new  version_156());
                cl.Add(new version_157());
                cl.Add(new version_158());
                cl.Add(new version_159());

                
                // i is the current version and i + 1 is the step applied. With startVer 67, i runs
                // 67 to 158 and applies 68 to 159.
                for (int i = startVer; i < version; i++)
                {

                    // Each step opens one transaction on conn and another on the EF context. Both
                    // commit only after the step and its version write succeed, and both roll back
                    // on failure. Earlier committed steps stay applied, so a rerun resumes at the
                    // failed step.
                    var trans = conn.BeginTransaction();
                    var edmTrans = ctx.Database.BeginTransaction();
                    try
                    {
                        // The step runs on conn inside trans so its schema changes commit or roll
                        // back together with the version write below.
                        cl.FirstOrDefault(m => m.Version == i + 1).upgrade(conn, trans);
                        updateVersionInDb(ctx, i + 1, conn, trans);
                       
                        trans.Commit();
                        edmTrans.Commit();
                    }
                    catch (Exception e )
                    {
                        trans.Rollback();
                        edmTrans.Rollback();
                        Debugger.LogException(e);
                        throw e;
                    }
                }
            }

            if (conn.State != System.Data.ConnectionState.Closed)
                conn.Close();
        }

        public static void UpdateAppVersion()
        {
            // A blocking lock serializes callers, and the version is read inside it, so concurrent
            // callers see each other's writes and no second check is needed.
            lock (AppAsyncLock)
            {
                var cl = new List<UpgradeUnit>();
                cl.Add(new AppVersion_1());
                var ctx = new EDMs.DashboardAppDataEntities();
                var conn =
                    new System.Data.SqlClient.SqlConnection(ctx
                        .Database.Connection
                        .ConnectionString);
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();

                // The query takes appVersion from whatever row top 1 returns first. The int cast
                // expects a non-null value.
                int appVersionBefore =
                    (int) new System.Data.SqlClient.SqlCommand("select top 1 appVersion from dbo.tbl_version", conn)
                        .ExecuteScalar();


                for (int i = appVersionBefore; i < appVersion; i++)
                {
                    try
                    {
                        // The step gets a null transaction, so the step and updateAppVersionInDb
                        // run as separate commands rather than as one unit. The counter advances
                        // one number per pass, so any lower stored value replays every step up to
                        // appVersion.
                        cl.FirstOrDefault(m => m.Version == i + 1).upgrade(conn, null);
                        updateAppVersionInDb(i + 1, conn);
                    }
                    catch (Exception e)
                    {
                        Debugger.LogException(e);
                        throw e;

                    }
                }

                if (conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }
    }
}
