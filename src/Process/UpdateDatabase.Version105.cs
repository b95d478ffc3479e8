/*
 * Declares the upgrade unit for version 105 and sets its Version number to 105.
 */
using System.Data.SqlClient;

namespace BLL.Process
{
    public partial class UpdateDatabase
    {
        public partial class version_105 : UpgradeUnit
        {
            public version_105()
            {
                Version = 105;
            }
        }
    }
}
