/*
 * Holds a page's reduced data: its controls as MiniControl subtypes filled by MiniHelper, plus
 * access and row-validation settings copied by name during JSON mapping.
 */
using System.Collections.Generic;

namespace BLL.Forms.Mini
{
    public class MiniPage
    {
        public string name { get; set; }
        public int type { get; set; }
        public List<MiniControl> controls { get; set; }
        public int accessOp { get; set; }
        public List<AccessInfo> access { get; set; }
        public RowValidation rowValidation { get; set; }
        //ظرفیت سایز فرم
        public string size { get; set; }
        //کلاسهای اختصاصی کنترل های فرم
        public List<string> feildClasses { get; set; }
    }
}
