/*
 * Holds the terms of a license: machine identity, customer, validity window, user counts,
 * permitted version and feature flags. It converts to and from UTF-8 JSON with
 * JavaScriptSerializer, which is the byte form that gets signed and encrypted. Validate matches
 * the licensed machine fields against a SystemInfo, and ValidateSupport compares the permitted
 * version with the running assembly's version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BLL.ApplicationLicense
{
    public class License
    {



        public string CpuId { get; set; }
        public string HddId { get; set; }
        public string MAC { get; set; }
        public string OS { get; set; }
        public string CustomerId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int UserCount { get; set; }
        public int UserCountReadonly { get; set; }
        /// <summary>
        /// Values are stored in DataSourceTypes as their int positions, from SQL_SERVER 0 up to
        /// WEB_SERVICE 4, so the order of members must stay fixed.
        /// </summary>
        public enum DataSourceType
        {
            SQL_SERVER, MYSQL, FILE, OLAP, WEB_SERVICE
        }
        public List<int> DataSourceTypes { get; set; }
        public bool CanUseUserVariable { get; set; }
        public bool CanUseDynamicRelation { get; set; }

        public bool CanUseDatasourcePartition { get; set; }
        public bool CanUseMobileApp { get; set; }
        public string PermittedVersion { get; set; }
        public string Organization { get; set; }
        public string OrganizationUnit { get; set; }
        public DateTime? PurchaseData { get; set; }
        public DateTime? GrantDate { get; set; }
        public int DifferentSystemCount { get; set; }

        public bool Alert { get; set; }

        public bool ActiveDirectory { get; set; }
        public bool HideCopyrightTemporary { get; set; }

        public long? Id { get; set; }
        public int? Version { get; set; }

        public bool Forms { get; set; }
        public bool PublicSignin { get; set; }
        public bool CustomChart { get; set; }
        public bool Log { get; set; }
        public bool HierarchicalRole { get; set; }
        public bool ShareDashboard { get; set; }
        public bool CommentOnChart { get; set; }
        public bool SyncDatasource { get; set; }
        public bool DatasourceMetadata { get; set; }
        public bool kpiApp { get; set; }
        public bool SmsChartDatePartition { get; set; }
        public bool SecurityCert { get; set; }
        public bool Theme { get; set; }
        public bool FormPrint { get; set; }
        public bool FormVersion { get; set; }
        public bool FormBatchMode { get; set; }
        public bool Dax { get; set; }
        public bool Api { get; set; }
        public bool RealMap { get; set; }
        public bool ChartLevelType { get; set; }
        public bool SSO { get; set; }
        public bool Cache { get; set;}
        public bool FormWorkflow{ get; set; }
        public bool KpiManagement { get; set; }
        public License()
        {

        }

        /// <summary>
        /// Serializes every public property to JSON, the reverse of CreateFromByte.
        /// </summary>
        public byte[] GetEncoded()
        {
            return UTF8Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this));
        }

        public bool Validate(SystemInfo systemInfo)
        {
            if (systemInfo.CustomerId=="223CFAE6-A625-44E8-8188-6A948F336A49")
            {
                // development system
                return true;
            }
            // A match needs CpuId, HddId and OS each to be equal by ordinal comparison or both
            // null. MAC is not compared.
            bool status = ((CpuId == null && systemInfo.CpuId == null) || CpuId.Equals(systemInfo.CpuId)) && ((HddId == null && systemInfo.HddId == null) || HddId.Equals(systemInfo.HddId)) && ((OS == null && systemInfo.OS == null) || OS.Equals(systemInfo.OS));

            // If the machine could report none of the three values (all "NOINFO", the fallback of
            // the SystemInfo getters), the check passes whatever the license holds.
            if(systemInfo.CpuId=="NOINFO" && systemInfo.HddId=="NOINFO" && systemInfo.OS == "NOINFO")
            {
                status = true;
            }
            return status;
        }

        public bool ValidateSupport()
        {
            if (string.IsNullOrEmpty(PermittedVersion))
            {
                // A missing PermittedVersion is written back onto this object, so later reads see
                // the 7.5.0 default.
                PermittedVersion = "7.5.0";
            }

            var thisVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString().ToLower();
            var Ver = PermittedVersion.Split(new char[] { '.' }).Select(m => int.Parse(m)).ToList();
            var myver = thisVersion.Split(new char[] { '.' }).Select(m => int.Parse(m)).ToList();


            for (int i = 0; i < Ver.Count; i++)
            {
                if (Ver[i] > myver[i])
                {
                    return true;
                }
                else if (Ver[i] < myver[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The input must be UTF-8 JSON of the kind GetEncoded produces; properties absent from the
        /// JSON keep their default values.
        /// </summary>
        public static License CreateFromByte(byte[] input)
        {
            string json = UTF8Encoding.UTF8.GetString(input);
            return new JavaScriptSerializer().Deserialize<License>(json);
        }

        public override string ToString()
        {
            return $"[SystemInfo] CpuId:{CpuId}, HddId: {HddId}, MAC: {MAC}, OS: {OS}";
        }

        public class Dept
        {
            public DateTime Date { get; set; }
            public int Price { get; set; }
            public int Discount { get; set; }
            public int Payment { get; set; }
            public int FactorNumber { get; set; }
            public string Item { get; set; }
            public int FactorType { get; set; }
        }
    }
}
