/*
 * Builds a reduced copy of a form model by serializing each object with Newtonsoft.Json and
 * reading the text back as a Mini type, so only properties whose names exist on the Mini type
 * carry over. MapModel copies the model, mapPage copies each page, and MapControl copies each
 * control, recursing into multi-row and group controls. Child collections are filled by these
 * calls rather than by the round trip, so each nested control gets the Mini subtype its type code
 * selects instead of the base MiniControl.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BLL.Forms.Mini
{
    public class MiniHelper
    {
        /// <summary>
        /// The model's pages are detached only for the round trip and put back afterwards, so the
        /// caller's model keeps its pages.
        /// </summary>
        public static MiniModel MapModel(Model model)
        {
            var pages = model.pages;
            model.pages = null;
            // With pages null, the JSON has no page data; mapPage fills the pages afterwards so
            // each control can be given its own subtype.
            var miniModel = Newtonsoft.Json.JsonConvert.DeserializeObject<MiniModel>(Newtonsoft.Json.JsonConvert.SerializeObject(model));
            model.pages = pages;
            // A null page list stays null in the result; an empty one yields an empty list.
            miniModel.pages = pages != null ? pages.Select(m => mapPage(m)).ToList() : null;
            return miniModel;
        }

        /// <summary>
        /// Like MapModel, this detaches the page's controls for the round trip and then restores
        /// them. A null controls list throws here, since only pages are null-checked.
        /// </summary>
        private static MiniPage mapPage(Page page)
        {
            List<Control> controls = page.controls;
            page.controls = null;
            var miniPage = Newtonsoft.Json.JsonConvert.DeserializeObject<MiniPage>(Newtonsoft.Json.JsonConvert.SerializeObject(page));
            page.controls = controls;
            // Each control goes through MapControl, so the list holds MiniControl subtypes chosen
            // per control.
            miniPage.controls = controls.Select(x => MapControl(x)).ToList();
            return miniPage;
        }

        private static MiniControl MapControl(Control control)
        {   //مولتی
            // Type codes are tested in order and the first match wins; a code matching none falls
            // through to a plain MiniControl at the end.
            if (control.type == Model.CONTROL_TYPE_MULTI_ROW)
            {
                // The control is serialized with its rows included, and the rows from that round
                // trip are then replaced by recursively mapped ones.
                var m = (MiniMultiRowFormControl)Newtonsoft.Json.JsonConvert.DeserializeObject<MiniMultiRowFormControl>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
                // Each row is a list of controls mapped one by one; multiRowForm, its rows and
                // emptyRow must be non-null or the Select calls throw.
                m.multiRowForm.rows = control.multiRowForm.rows.Select(row => row.Select(c => MapControl(c)).ToList()).ToList();
                m.multiRowForm.emptyRow = control.multiRowForm.emptyRow.Select(c => MapControl(c)).ToList();
                return m;
            }
            //گروه
            if (control.type == Model.CONTROL_TYPE_GROUP)
            {
                var g = (MiniGroupControl)Newtonsoft.Json.JsonConvert.DeserializeObject<MiniGroupControl>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
                // Recursion lets groups nest inside groups or multi-row forms to any depth.
                g.controlGroup.controls = control.controlGroup.controls.Select(c => MapControl(c)).ToList();
                return g;
            }
            //کمبو
            if (control.type == Model.CONTROL_TYPE_DROP_DOWN)
            {
               return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniDropdwon>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }
            //آلرت
            if (control.type == Model.CONTROL_TYPE_ALERT)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniAlertInfo>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }
            //فرم لوکاپ
            if (control.type == Model.CONTROL_TYPE_FORM_LOOKUP)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniFormLookup>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }
            //محاسبات
            if (control.type == Model.CONTROL_TYPE_CALCULATE || control.type == Model.CONTROL_TYPE_TEXT_MULTI_LINE)
            {
                // Calculated fields and multi-line text share the MiniCalculate shape.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniCalculate>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }
            //شماره گذاری
            if (control.type == Model.CONTROL_TYPE_NUMBERING)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniNumbering>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }
            //دکمه
            if (control.type == Model.CONTROL_TYPE_BUTTON)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniButton>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }
            //فایل ضمیمه
            if (control.type == Model.CONTROL_TYPE_FILE_ATTACHMENT)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniAttachment>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }
            //جدولی
            if (control.type == Model.CONTROL_TYPE_TABLE_LOOKUP)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniTableLookup>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
            }

            //در حالت عادی کلاس پایه کنترل کفایت میکند
            return Newtonsoft.Json.JsonConvert.DeserializeObject<MiniControl>(Newtonsoft.Json.JsonConvert.SerializeObject(control));
        }
    }
}
