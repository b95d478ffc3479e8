using BLL;
using BLL.DataSources;
using BLL.Forms.SysForm;
using BLL.Forms;
using BLL.General;
using BLL.Interface;
using BLL.Security;
using BLL.Ticket;
using BLL.TokenProviderCore;
using BLL.Topology;
using BLL.Topology_Model; using ENUMS;


using BLL.Backrgound;
using BLL.CustomMenues;
using BLL.DataCleaning;
using BLL.Datasources;
using BLL.Fanaps;
using BLL.FileManagment;
using BLL.FingerDoctorCardBoundaryAdmin;
using BLL.FingerDoctorPrescriptionTracking;
using BLL.Forms.Pashm;
using BLL.FormulaHelpers.ClinicHelpers;
using BLL.FormulaHelpers.DPHelpers;
using BLL.FormulaHelpers.Generalhealthstatusidentification;
using BLL.FormulaHelpers.NatajHelper;
using BLL.FormulaHelpers.PateintDoctorHelper;
using BLL.FormulaHelpers.SamatHelper;
using BLL.HasCalendar;
using BLL.HasOrganization;
using BLL.HasPolicy;
using BLL.Helpers;
using BLL.Industrial;
using BLL.Industrial.Order_Maker;
using BLL.InnerDatabase;
using BLL.JsEvents;
using BLL.jsPlumb;
using BLL.Normalization;
using BLL.Pivot.MathExpressionEvaluation;
using BLL.Pivot;
using BLL.PublicClasses.SmsPishgamanRahkaranSystem;
using BLL.QC;
using BLL.Report;
using BLL.Services.ConterolReceive;
using BLL.Shop.InputValue;
using BLL.Standard.CalculateCost;
using BLL.Standard.LPeriodOfTime;
using BLL.Topology.Enums;
using BLL.TrackingCases;
using BLL.ViewModel;
using BLL.ViewModel.ClinicHelpers;
using BLL.VisitorRequest;
using BLL.WorkFlows;
using DocumentFormat.OpenXml;
using EDMs;
using EDMs.Optimiziation;
using ENUMS.CustomAttributes;
using ENUMS.CustomAttributes.Formula;
using ENUMS.CustomAttributes.ReportFilterAttribute;
using ENUMS.Enum_Entities;
using ENUMS.ExceptionHandlerAttribute;
using ENUMS.ViewModels;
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
using System.Data.Objects.SqlClient;
using System.Data.Objects;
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
using BLL.Graph;
using BLL.Datasources.Enum_Entities;
using static BLL.Backrgound.waitingRequestsJudge;
using BLL.Datasources.Topology;
using BLL.Datasources.Base;
using static BLL.Interface.IRowDataAccess;
using BLL.Process.WebServiceSource;
using BLL.DataSources.Commands;
using BLL.DataSources.Base;
using BLL.DataSources.Excel;
using BLL.DataSources.FolderDatasource;
using BLL.DataSources.Rest;
using BLL.DataSources.Log;
using BLL.DataSources.Datasource;
using BLL.DataSources.Enums;
using BLL.Topology.Enum;
using MD.PersianDateTime;
using BLL.Process.DataProvider.detabaseprocess;
using BLL.Process.DataProvider.CommonForm;
using BLL.Process.DataProvider.TopologyInfo;
using BLL.Process.DataProvider.TopologyInfo.Topology;
using BLL.Process.DataProvider.Users;
using BLL.Process.DataProvider.ActionLog;
using BLL.Process.DataProvider.ActionLog.Second_Layer_Admin;
using BLL.Process.DataProvider.LogRotation;
using BLL.Process.DataProvider.ChartLog;
using BLL.Process.WebServiceSource.Models.ForeignPharmacy;
using BLL.Process.DataProvider.ThirdParty.Models;
using ENUMS.Extention;
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json.Linq;
using ENUMS.FanapsRahkaranSystem;
using BLL.Services.Rahkaran;
using Jint.Native;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using System.Reflection.Emit;
using BLL.Industrial.CreateExcel;
using Newtonsoft.Json.Serialization;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using BLL.Services.QrCode;
using Newtonsoft.Json.Converters;
using BLL.FormulaHelpers;
using ENUMS.CustomAttributes.DataSource;
using BLL.Datasources.Registery;
using EntityState = System.Data.Entity.EntityState;
using BLL.SchemaBuilder;
using BLL.Datasources.WebApi;
using EDMs.IntelliSense;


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

        /// <summary>
        /// Ids of the data sources that feed the formula this filter applies to.
        /// </summary>
        public List<int> innerDatasources { get; set; }

    }

    /// <summary>
    /// Loads the join paths for a set of related data sources and hands back formula expressions,
    /// or null when the formula is empty.
    /// </summary>
    public class IsNullBuilder
    {
        /// <summary>
        /// The join path between the related data sources is computed once, in the constructor, and
        /// kept read-only for the life of this builder.
        /// </summary>
        private readonly List<RuleItem<int?>> path;
        /// <summary>
        /// db and chartInfo are optional and are handed through to GetPath unchanged; when they are
        /// omitted, null is what GetPath receives.
        /// </summary>
        public IsNullBuilder(List<int> relateId, EDMs.DashboardAppDataEntities db = null, ChartInfo chartInfo = null)
        {
            // Calls First() on relateId, so an empty list throws InvalidOperationException here,
            // and a null list throws ArgumentNullException. The first id alone picks the
            // form-related datasource; the whole list is still passed on to GetPath.
            path = DatasourceColumnsInterRelation.GetInstance(null).GetPath(relateId, Forms.Tables.getFormRelatedDatasource(relateId.First()), db, chartInfo);
        }
        /// <summary>
        /// Returns null for a null or empty formula and otherwise returns the formula text as
        /// given, so callers must check for null before using the result.
        /// </summary>
        public string getIsNull(string formula)
        {
            // An empty string is turned into null as well, so callers never get an empty
            // expression back.
            if (string.IsNullOrEmpty(formula))
                return null;

            // The stored path does not change the returned expression; the formula comes back
            // exactly as it was passed in.
            return formula;
        }
    }
}
