/*
 * Holds one DashboardAppDataEntities context created at construction and exposes it read-only
 * through DashboardManager.
 */
using EDMs;

namespace BLL
{
    class _Manager
    {
        DashboardAppDataEntities _DashboardManager;

        public DashboardAppDataEntities DashboardManager
        {
            get
            {
                return _DashboardManager;
            }
        }

        public _Manager()
        {
            _DashboardManager = new DashboardAppDataEntities();
        }
    }
}
