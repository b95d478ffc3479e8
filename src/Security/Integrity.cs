/*
 * Computes and verifies HMAC-SHA512 signatures over database rows so that changes to those rows
 * can be detected. One static instance holds the key, read once from the password app setting. For
 * each entity type, a private getRow joins its fields into one string, CalcSign signs that string,
 * and CheckSign compares it with the row's stored Sign. Every typed overload funnels into the
 * string-based CheckSign, which applies the license switch, logs the outcome and, on failure, may
 * email admins on a background task. Changing a signed field without storing a fresh CalcSign
 * result makes the next check fail.
 */
using BLL.ApplicationLicense;
using System;
using System.Security.Cryptography;
using System.Text;
using BLL.Process;
using EDMs;
using System.Threading.Tasks;
using System.Configuration;
using System.Linq;

namespace BLL.Security
{
    public class Integrity
    {

        /// <summary>
        /// The only instance is built by the static field initializer, so a missing or empty
        /// password setting surfaces as a TypeInitializationException, wrapping this exception, on
        /// first use of the class.
        /// </summary>
        private Integrity()
        {
            var val = ConfigurationManager.AppSettings["password"];
            if (string.IsNullOrEmpty(val))
                throw new Exception("وب کانفیگ در قسمت appString باید شامل کلید password  باشد.  <add key=\"password\" value=\"<your-secret-password>\" />");

            // The UTF-8 bytes of the setting are the HMAC key, so changing the setting invalidates
            // every stored Sign.
            pass = Encoding.UTF8.GetBytes(val);
        }

        public static Integrity Instance = new Integrity();
        private byte[] pass;

        /// <summary>
        /// Returns whether sign equals the HMAC of row. type is only a label for the log entry and
        /// the alert email, and a null routeInfo silences both logging and alerting.
        /// </summary>
        public bool CheckSign(string row, byte[] sign, string type, Log.LogManager.RouteInfo routeInfo)
        {
            // A missing signature fails even when the license turns checking off, because this
            // test comes first.
            if (sign == null)
                return false;
            // Without the SecurityCert license feature, any non-null signature is accepted and
            // nothing is logged.
            if (!ClientLicenseManager.GetInstance().License.SecurityCert)
                return true;

            var shaM = new HMACSHA512(pass);
            var newSign = shaM.ComputeHash(Encoding.UTF8.GetBytes(row));
            // SequenceEqual needs the same length and the same bytes; an HMAC-SHA512 result is 64
            // bytes, so a shortened stored value never matches.
            var result = sign.SequenceEqual(newSign);
            if (result && routeInfo != null)
                Log.LogManager.Instance.Log(routeInfo, "DataIntegrity", "Check", "Ok", type, routeInfo.path);
            if (!result && routeInfo != null)
            {
                // When the fail-action list is null, the failure is still logged, while the alert
                // below defaults to off.
                if ((GeneralSetting.GetInstance()).integrityFailActions?.Contains(GeneralSetting.INTEGRITY_FAIL_ACTION_LOG) ?? true)
                    Log.LogManager.Instance.Log(routeInfo, "DataIntegrity", "Check", "Failed", type, routeInfo.path);
                if ((GeneralSetting.GetInstance()).integrityFailActions?.Contains(GeneralSetting.INTEGRITY_FAIL_ACTION_ALERT) ?? false)
                {
                    // Admin addresses are fetched before the task starts. The email is sent on a
                    // background task this method does not wait for, so false is returned at once.
                    var users = Users.GetAdminUserEmails();
                    Task.Factory.StartNew(() =>
                    {
                        var body = string.Format(@"<b>خطای صحت</b><p>یک خطای صحت رخ داده است. جزییات را در ادامه می‌توانید مشاهده کنید</p>
                                                <code>[name] {2}</code><br/>
                                                <code>[Info] {0}</code><br/>
                                                <code>{1}</code>", routeInfo?.ToString(), routeInfo?.path, type);
                        // Send errors are caught and logged inside the task, so they never reach
                        // the caller.
                        try
                        {
                            EmailUtils.Send(users, "خطای صحت " + type, body, routeInfo);
                            Log.LogManager.Instance.Log(routeInfo, "Email", "Send", "Ok", string.Join(", ", users), body);
                        }
                        catch (Exception)
                        {
                            Log.LogManager.Instance.Log(routeInfo, "Email", "Send", "Failed", string.Join(", ", users), body);
                        }

                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Signs regardless of the license, so rows stay verifiable if checking is switched on
        /// later. It must be given the same row string that CheckSign builds.
        /// </summary>
        public byte[] CalcSign(string row)
        {
            var shaM = new HMACSHA512(pass);
            return shaM.ComputeHash(Encoding.UTF8.GetBytes(row));
        }


        #region security_Users
        public bool CheckSign(security_Users r, Log.LogManager.RouteInfo routeInfo)
        {
            if (r == null)
                return false;
            var row = getRow(r);
            return CheckSign(row, r.Sign, Permissions.Types.getName(Permissions.Types.Users) + " - " + r.Username, routeInfo);
        }

        public byte[] CalcSign(security_Users r)
        {
            string row = getRow(r);
            return CalcSign(row);
        }

        /// <summary>
        /// The fields and their order form the signed payload. Adding, removing or reordering a
        /// field, or changing how a value formats as text, changes the string and makes every
        /// stored Sign fail. Null members add nothing, so a user with Id 5, Username ali and a null
        /// Password gives a string beginning "5ali".
        /// </summary>
        private string getRow(security_Users r)
        {
            return r.Id + r.Username?.ToString() + r.Password?.ToString() + r.PAsswordSalt?.ToString() + r.FirstName?.ToString() + r.LastName?.ToString() + r.Mobile?.ToString() + r.Email?.ToString() + r.Detail?.ToString() + r.IsApproved.ToString() + r.Properties?.ToString() + r.ExpireTime?.ToString() + r.Type.ToString() + r.ForceChangePass.ToString() + r.PasswordPolicy.ToString() + r.State.ToString() + r.sessionTime.ToString();
        }
        #endregion

        #region tbl_DataSources
        public bool CheckSign(tbl_DataSources r, Log.LogManager.RouteInfo routeInfo)
        {
            if (r == null)
                return false;
            var row = getRow(r);
            return CheckSign(row, r.Sign, Permissions.Types.getName(Permissions.Types.DataSource) + " - " + r.Name, routeInfo);
        }

        public byte[] CalcSign(tbl_DataSources r)
        {
            string row = getRow(r);
            return CalcSign(row);
        }

        private string getRow(tbl_DataSources r)
        {
            // As with users, this exact sequence is what Sign covers. Sign itself is left out, so
            // the signature never covers its own value.
            return r.Id + r.Name?.ToString() + r.Type.ToString() + r.AutoReresh.ToString() + r.LastRefresh?.ToString() + r.Detail?.ToString() + r.TableName?.ToString() + r.Schema?.ToString() + r.UniqueId?.ToString() + r.PackageId?.ToString() + r.Trash.ToString() + r.Owner?.ToString() + r.Schedule?.ToString() + r.SystemType.ToString() + r.Version + r.MetaInfo?.ToString();
        }
        #endregion

        #region tbl_Charts
        /// <summary>
        /// Here the license test runs before the null test, so a null chart is accepted when
        /// SecurityCert is off, unlike the other typed overloads.
        /// </summary>
        public bool CheckSign(tbl_Charts r, Log.LogManager.RouteInfo routeInfo)
        {
            if (!ClientLicenseManager.GetInstance().License.SecurityCert)
                return true;
            if (r == null)
                return false;
            var row = getRow(r);
            return CheckSign(row, r.Sign, Permissions.Types.getName(Permissions.Types.Chart) + " - " + r.Name, routeInfo);
        }

        public byte[] CalcSign(tbl_Charts r)
        {
            string row = getRow(r);
            return CalcSign(row);
        }

        private string getRow(tbl_Charts r)
        {
            return r.Id + r.Type.ToString() + r.Name?.ToString() + r.Measurs?.ToString() + r.SeriesLevel?.ToString() + r.Kpis?.ToString() + r.Hierarchies?.ToString() + r.Provisions?.ToString() + r.CubeName?.ToString() + r.Detail?.ToString() + r.Description?.ToString() + r.UserId?.ToString() + r.LastModifiedTime?.ToString() + r.Uniquename?.ToString() + r.OwnerUser?.ToString() + r.PackageId?.ToString() + r.Trash.ToString() + r.Version.ToString() + r.LastVersionChartId?.ToString() + r.IsCustom.ToString();
        }
        #endregion

        #region tbl_Forms
        public bool CheckSign(tbl_Forms r, Log.LogManager.RouteInfo routeInfo)
        {
            if (r == null)
                return false;
            var row = getRow(r);
            return CheckSign(row, r.Sign, Permissions.Types.getName(Permissions.Types.Form) + " - " + r.Name, routeInfo);
        }

        public byte[] CalcSign(tbl_Forms r)
        {
            string row = getRow(r);
            return CalcSign(row);
        }

        private string getRow(tbl_Forms r)
        {
            return r.Id + r.Name?.ToString() + r.Detail?.ToString() + r.TableName?.ToString() + r.CreateDate.ToString() + r.EditedDate.ToString() + r.Owner?.ToString() + r.Edited?.ToString() + r.UrlName?.ToString() + r.Publish?.ToString() + r.ColumnNameMap?.ToString();
        }
        #endregion

        #region tbl_Menus
        public bool CheckSign(tbl_Menus r, Log.LogManager.RouteInfo routeInfo)
        {
            if (r == null)
                return false;
            var row = getRow(r);
            return CheckSign(row, r.Sign, Permissions.Types.getName(Permissions.Types.Menu) + " - " + r.Name, routeInfo);
        }

        public byte[] CalcSign(tbl_Menus r)
        {
            string row = getRow(r);
            return CalcSign(row);
        }

        private string getRow(tbl_Menus r)
        {
            // Order, Active and the show flags are concatenated directly, so their default text
            // form is what gets signed.
            return r.Id.ToString() + r.MenuCategoryId.ToString() + r.Name?.ToString() + r.Link?.ToString() + r.Type?.ToString() + r.Detail?.ToString() + r.Order + r.Owner?.ToString() + r.CreateDate?.ToString() + r.UpdateDate?.ToString() + r.Purpose?.ToString() + r.BusinessBranch?.ToString() + r.BusinessSubBranch?.ToString() + r.Analyst?.ToString() + r.Active + r.ShowWhenInactive + r.showTitleFullscreen + r.showTitle;
        }
        #endregion

        #region MenuCategories
        public bool CheckSign(tbl_MenuCategories r, Log.LogManager.RouteInfo routeInfo)
        {
            if (r == null)
                return false;
            var row = getRow(r);
            return CheckSign(row, r.Sign, Permissions.Types.getName(Permissions.Types.MenuCategory) + " - " + r.Name, routeInfo);
        }

        public byte[] CalcSign(tbl_MenuCategories r)
        {
            string row = getRow(r);
            return CalcSign(row);
        }

        private string getRow(tbl_MenuCategories r)
        {
            return r.Id + r.MainMenuId?.ToString() + r.Name?.ToString() + r.Type + r.Order + r.Owner?.ToString();
        }
        #endregion

        #region Role
        public bool CheckSign(security_Roles r, Log.LogManager.RouteInfo routeInfo)
        {
            if (r == null)
                return false;
            var row = getRow(r);
            return CheckSign(row, r.Sign, Permissions.Types.getName(Permissions.Types.MenuCategory) + " - " + r.RoleName, routeInfo);
        }

        public byte[] CalcSign(security_Roles r)
        {
            string row = getRow(r);
            return CalcSign(row);
        }

        private string getRow(security_Roles r)
        {
            return r.Id.ToString() + r.RoleName?.ToString() + r.ParentRole.ToString() + r.Detail?.ToString() + r.Type.ToString() + r.NeedMultiFactorAuthentication.ToString() + r.MultiFactorAuthenticationType.ToString();
        }
        #endregion
    }
}
