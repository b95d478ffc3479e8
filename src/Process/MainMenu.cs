/*
 * Represents a main menu entry (id, name and type) read from tbl_MainMenus. List loads every row,
 * and Edit renames one row and saves it. Detail and FontModel carry display settings, which Decode
 * and Encode move to and from JSON text with Json.NET.
 */
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;

namespace BLL.Process
{
	public class MainMenu
	{
		/// <summary>
		/// These two constants are candidate values for Type; nothing here checks Type against
		/// them.
		/// </summary>
		public const int TYPE_MODERATION = 1;
		public const int TYPE_DASHBOARDS = 2;
		public int Id { get; set; }
		public string Name { get; set; }
		public int Type { get; set; }

		public MainMenu(int x_, string xMenuName_Farsi, int type)
		{
			this.Id = x_;
			this.Name = xMenuName_Farsi;
			this.Type = type;
		}

        public MainMenu(tbl_MainMenus mc)
        {
            this.Id = mc.Id;
            this.Name = mc.Name;
            this.Type = mc.Type;
        }

        public static List<MainMenu> List()
		{
			// AsEnumerable pulls all rows before Select, so the MainMenu constructor runs in
			// memory instead of being translated into the query.
			return new _Manager().DashboardManager.tbl_MainMenus.AsEnumerable().Select(r => new MainMenu(r.Id, r.Name, r.Type)).ToList();
		}

        public static MainMenu Edit(string menuName, int mainMenu)
        {
            DashboardAppDataEntities den = new DashboardAppDataEntities();
            // Find returns null for an unknown id, and the next line then throws
            // NullReferenceException before anything is saved.
            var mainMenuU = den.tbl_MainMenus.Find(mainMenu);
            mainMenuU.Name = menuName;
            // Only Name changes. SaveChanges writes it before the returned MainMenu is built from
            // the same tracked row.
            den.SaveChanges();
            return new MainMenu(mainMenuU);
        }

        public class Detail
        {
			public string desc { get; set; }
			public int picId { get; set; }
			public int theme { get; set; }
			public string pic { get; set; }
			public string style { get; set; }
			public string startColor { get; set; }
			public string endColor { get; set; }
			public string picHoriz { get; set; }
			public string picVertical { get; set; }
			public string fontBackground { get; set; }
			public bool fitPic { get; set; }
			public bool equalHeight { get; set; }
			public FontModel fontHeader { get; set; }
			public FontModel fontDesc { get; set; }

            public static Detail Decode(string input)
            {
                // Null or empty input becomes "{}", so Decode returns a Detail with default values
                // instead of null; for example Decode("") gives picId 0 and a null fontHeader.
                var result = JsonConvert.DeserializeObject<Detail>(string.IsNullOrEmpty(input) ? "{}" : input);
                return result;
            }

            public string Encode()
            {
                return JsonConvert.SerializeObject(this);
            }
        }


        public class FontModel {
			public string fontSize { get; set; }
			public string fontName { get; set; }
			public string color { get; set; }
			public string formatString { get; set; }
			public string formatStringCustom { get; set; }
			public string align { get; set; }
			public bool bold { get; set; }
			public bool italic { get; set; }
		}
	}
}
