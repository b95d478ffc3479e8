/*
 * Holds a theme's display settings and turns it into JSON and back with Newtonsoft. The length
 * limits are DataAnnotations attributes, so they apply only when a validator runs; Encode and
 * Decode do not check them.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace BLL.Process {
    public class ThemeModel {
        /// <summary>
        /// As a public field it is still written and read by Json.NET, so the permissions travel
        /// inside the encoded theme.
        /// </summary>
        public BLL.Security.Permissions.ObjectPemission permissions;
        public string logo { get; set; }
        public int logoId { get; set; }
        public int id { get; set; }

        /// <summary>
        /// The name must be 1 to 100 characters long. Each color below allows at most 20
        /// characters, and loginText allows at most 500.
        /// </summary>
        [MaxLength(100, ErrorMessage = "حداکثر طول مجاز نام ۱۰۰ کاراکتر است")]
        [MinLength(1, ErrorMessage = "حداقل طول مجاز نام ۱ کاراکتر است")]
        public string name { get; set; }

        [MaxLength(20, ErrorMessage = "حداکثر طول مجاز رنگ ۲۰ کاراکتر است")]
        public string menuBackColor { get; set; }

        [MaxLength(20, ErrorMessage = "حداکثر طول مجاز رنگ ۲۰ کاراکتر است")]
        public string menuColor { get; set; }

        [MaxLength(20, ErrorMessage = "حداکثر طول مجاز رنگ ۲۰ کاراکتر است")]
        public string menuActiveGroupBackColor { get; set; }

        [MaxLength(20, ErrorMessage = "حداکثر طول مجاز رنگ ۲۰ کاراکتر است")]
        public string menuActiveBorderColor { get; set; }

        [MaxLength(20, ErrorMessage = "حداکثر طول مجاز رنگ ۲۰ کاراکتر است")]
        public string menuHoverColor { get; set; }

        [MaxLength(20, ErrorMessage = "حداکثر طول مجاز رنگ ۲۰ کاراکتر است")]
        public string dashboardBackColor { get; set; }

        [MaxLength(20, ErrorMessage = "حداکثر طول مجاز رنگ ۲۰ کاراکتر است")]
        public string chartTitleColor { get; set; }
        /// <summary>
        /// extraCss has no length attribute, unlike the color fields.
        /// </summary>
        public string extraCss { get; set; }

        [MaxLength(500, ErrorMessage = "حداکثر طول مجاز متن لاگین ۵۰۰ کاراکتر است")]
        public string loginText { get; set; }

        public string Encode() {
            return JsonConvert.SerializeObject(this);
        }

        public static ThemeModel Decode(string i) {
            return JsonConvert.DeserializeObject<ThemeModel>(i);
        }
    }
}
