/*
 * Holds filter data for a formula (WhereList) and builds, for each set of related ids, a relation
 * path between data sources (IsNullBuilder). The constructor asks the shared
 * DatasourceColumnsInterRelation instance for that path, starting from the datasource of the first
 * id's form; getIsNull then works on the formula text alone.
 */
using BLL;
using BLL.Forms;
using BLL.Security;


using DocumentFormat.OpenXml;
using EDMs;
using Jint;
using Microsoft.CSharp;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using RestSharp.Authenticators;
using RestSharp.Authenticators.Digest;
using RestSharp;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Transactions;
using System.Web;
using MD.PersianDateTime;
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json.Linq;
using Jint.Native;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Reflection.Emit;
using Newtonsoft.Json.Serialization;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Newtonsoft.Json.Converters;
using EntityState = System.Data.Entity.EntityState;


namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// برای ایجاد لیست فیلترهای و سورس دیتاهای موثر در محاسبه ی یک فرمول بکار می رود
    /// </summary>
    public class WhereList
    {
        /// <summary>
        /// حتما این مقدار را پر کنید
        /// </summary>
        public Security.UsersProperty WhereExpression { get; set; }

        public List<int> innerDatasources { get; set; }

    }

    public class IsNullBuilder
    {
        /// <summary>
        /// Set once by the constructor, so a builder keeps the path for the ids it was made with.
        /// </summary>
        private readonly List<RuleItem<int?>> path;
        public IsNullBuilder(List<int> relateId, EDMs.DashboardAppDataEntities db = null, ChartInfo chartInfo = null)
        {
            // relateId must hold at least one id, since First() throws on an empty list.
            path = DatasourceColumnsInterRelation.GetInstance(null).GetPath(relateId, Forms.Tables.getFormRelatedDatasource(relateId.First()), db, chartInfo);
        }
        public string getIsNull(string formula)
        {
            // Null and empty formulas both yield null; other text, e.g. "a+b", comes back
            // unchanged.
            if (string.IsNullOrEmpty(formula))
                return null;

            return formula;
        }
    }
}
