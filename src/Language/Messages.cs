/*
 * Stores and reads per-language text for application objects in tbl_Messages, keyed by language,
 * object type (the TYPE_ constants) and object id. The username overloads take the language from
 * the user's decoded detail and default to 0. Each method opens its own DashboardAppDataEntities
 * context.
 */
using System.CodeDom;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using Task = System.Threading.Tasks.Task;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using BLL.Process.Alert;
using EDMs;
using BLL.Security;

namespace BLL.Language
{
	public class Messages
	{
		public const int TYPE_MENU = 0;
		public const int TYPE_MENU_CATEGORY = 1;
		public const int TYPE_MAIN_MENU = 2;
		public const int TYPE_CHART = 3;
		public const int TYPE_DATA_SOURCE = 4;
		public const int TYPE_ROLE = 5;
		public const int TYPE_PACKAGE = 6;

		public static string GetTraslate(int? lang, int type, int id)
		{
			// A null language is treated as 0. When no row matches, the result is null.
			var res = new DashboardAppDataEntities().tbl_Messages.FirstOrDefault(s => s.ObjectType == type && s.ObjectId == id && s.Lang == (lang ?? 0))?.Message;
			return res;
		}

		public static void SetMessageForUser(int type, int id, string name, string username)
		{
			var user = Users.getUserByUsername(username);

			// A missing user or missing detail leads to language 0.
			var detail = Users.UsersDetail.Decode(user?.Detail);
			SetMessage(detail?.Language ?? 0, type, id, name);
		}

		public static void SetMessage(int lang, int type, int id, string name)
		{
			var db = new DashboardAppDataEntities();

			// Updates the existing row for this key or inserts a new one, so each language, type
			// and id has one stored message.
			var model = db.tbl_Messages.FirstOrDefault(m => m.Lang == lang && m.ObjectType == type && m.ObjectId == id);
			if (model == null)
			{
				model = new tbl_Messages();
				model.Lang = lang;
				model.ObjectId = id;
				model.ObjectType = type;
				model.Message = name;

				db.tbl_Messages.Add(model);
			}
			else
			{
				model.Message = name;
			}

			db.SaveChanges();
		}

		public static string GetTraslate(int type, int id, string username)
		{
			var user = Users.getUserByUsername(username);

			var detail = Users.UsersDetail.Decode(user?.Detail);
			return GetTraslate(detail?.Language ?? 0, type, id);
		}

		public static void DeleteMessages(int type, int id)
		{
			var db = new DashboardAppDataEntities();
			// Removes the messages for this object in every language.
			var elems = db.tbl_Messages.Where(m => m.ObjectType == type && m.ObjectId == id);
			db.tbl_Messages.RemoveRange(elems);
			db.SaveChanges();
		}
	}
}
