/*
 * Carries a license failure message. As a side effect of construction it appends a fixed marker to
 * the first stored license row, which makes ValidateLicense reject that value afterwards.
 */
using System;
using System.Linq;

namespace BLL.ApplicationLicense
{
    public class LicenseException : Exception
    {
        public LicenseException(string message)
            : base(message)
        {
            var db1 = new EDMs.DashboardAppDataEntities();
            var self = db1.tbl_License.FirstOrDefault();
            if (self != null)
            {
                self.License = self.License + "eRr0r=";
                db1.SaveChanges();
            }
        }
    }
}
