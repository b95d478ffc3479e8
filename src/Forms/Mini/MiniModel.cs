using System;
using System.Collections.Generic;

namespace BLL.Forms.Mini
{
    public class MiniModel
    {
        public List<MiniPage> pages { get; set; }
        public string name { get; set; }
        public Filters filters { get; set; }
        public ProcessInfo process { get; set; }
        public bool showSubmitedInfo { get; set; }
		public string modalSize { get; set; }
        public List<Trigger> triggers { get; set; }
        //حداکثر مقدار فرم که هر کنترل از جمله فراخوانی های درون فرمی یک شماره دارند
        public int maxFieldNumber { get; set; }

        //استفاده از دسترسی پویا
        public bool dynamicAcl { get; set; }
        //دادگان پویای دسترسی
        public int dynamicAclDatasource { get; set; }
        //ستون دسترسی پویا
        public string dynamicAclColumn { get; set; }
        public System.String printLayout { get; set; }
        public int printOrientation { get; set; }
        public System.String printPage { get; set; }
        public System.String clientModel { get; set; }
        public FormInfo formInfo { get; set; }
        public System.String printFileName { get; set; }
        public Model.PrintExtra printExtra { get; set; }

        public bool userVariablesInEdit { get; set; }
        public List<UserVariable> userVariables { get; set; }
    }
}
