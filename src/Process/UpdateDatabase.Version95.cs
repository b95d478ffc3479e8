/*
 * Declares the upgrade unit for version 95; its upgrade runs no SQL, so passing through this
 * version leaves the database unchanged.
 */
using BLL;
using BLL.Process;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public class version_95 : UpgradeUnit
        {
            public version_95()
            {
                Version = 95;
            }
            public override void upgrade(SqlConnection conn, SqlTransaction t)
            {
                
            }
        }
    }
}
