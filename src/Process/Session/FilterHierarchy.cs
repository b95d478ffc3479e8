using System.Collections.Generic;
using System.Web;

namespace BLL.Process.Session
{
  // چارت های نمایش داده شده توسط هر کاربر در داخل سشن ذخیره می شود که اطلاعات آنها در کلاس زیر تعریف می شود
  public class FilterHierarchy
  {
    // آخرین سطحی که در دسترس کاربر قرا گرفته است
    public int _lastUpLevel { get; set; }
    /// <summary>
    /// Each inner list holds the drill-down key values for one level of the hierarchy.
    /// </summary>
    public List<List<KeyValue>> FilterHierarchyList { get; set; }
  }
}
