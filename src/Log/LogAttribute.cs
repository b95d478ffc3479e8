/*
 * An MVC action filter whose pre-action hook passes straight to the base ActionFilterAttribute
 * behavior.
 */
using BLL;
using System.Web;
using System.Web.Mvc;

namespace BLL.Log
{
    public class LogAttribute: ActionFilterAttribute
    {
        
        
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
        }
        
    }
}
