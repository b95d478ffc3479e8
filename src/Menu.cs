/*
 * Manages dashboard menu pages and menu categories stored through DashboardAppDataEntities,
 * converting tbl_Menus rows into the lighter Menu type. addMenu checks permissions, saves the new
 * row, then computes its integrity signature and saves again, and records the display name as a
 * language message. Delete keeps only the permitted ids, then removes the rows, their language
 * messages and logs the result; EditMenu renames a row and recomputes its signature. A menu's
 * Detail column holds page layout data: addMenu seeds it with a serialized PageInfo, and
 * SetPageChartsOrder later replaces it wholesale.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Newtonsoft.Json;
using System.Web.Script.Serialization;

using BLL;
using System.Web.Mvc;
using BLL.Log;
using DocumentFormat.OpenXml.Bibliography;
using System.Dynamic;


namespace BLL
{
    namespace Process
    {
        public class Menu
        {
            public const int TypeChartManagement = 1;
            public const int TypeUserManagement = 2;
            public const int TypeRoleManagement = 3;
            public const int TypeDashboard = 4;
            public const int TypeDataSourceManagement = 5;
            public const int TypeGlobalVariableManagement = 6;
            public const int TypeUpdate = 7;
            public const int TypeChangeLicence = 9;
            public const int TypeDataSourceRelationsManagement = 8;
            public const int TypeUserImportActiveDirectory = 10;
            public const int TypeSyncUserVariable = 11;
            public const int TypeForms = 12;
            public const int TypeUploadChart = 13;
            public const int TypeLog = 14;
            public const int TypeDashboardManagement = 15;
            public const int TypeThemeManagement = 16;
            public const int TypeEventManagement = 17;
            public const int TypeUserVariable = 18;
            public const int Type_BPMS = 19;
            public const int Type_KPI_MANAGEMENT = 20;



            public int Id { get; set; }
            public int MenuCategoryId { get; set; }
            public string Name { get; set; }
            public string Link { get; set; }
            public string Detail { get; set; }
            /// <summary>
            /// Nullable in the model; addMenu always stores 4 here, the same value as
            /// TypeDashboard, and GetDashboardMenus filters on that value.
            /// </summary>
            public int? Type { get; set; }
            public Menu(int x_, int xMenuCategory_, string xMenuName_Farsi, string xLink, int? xType, string Detail)
            {
                Id = x_;
                MenuCategoryId = xMenuCategory_;
                Name = xMenuName_Farsi;
                Link = xLink;
                Type = xType;
                this.Detail = Detail;
            }

            /// <summary>
            /// A null row leaves every property at its default (Id 0, strings null), so callers get
            /// an empty Menu instead of an exception.
            /// </summary>
            public Menu(tbl_Menus menu)
            {
                if (menu != null)
                {
                    this.Id = menu.Id;
                    this.MenuCategoryId = menu.MenuCategoryId;
                    this.Name = menu.Name;
                    this.Link = menu.Link;
                    this.Type = menu.Type;
                    this.Detail = menu.Detail;
                }

            }

            /// <summary>
            /// Menus reach a category through the tbl_Menu_MenuCategory link table, so ordering
            /// uses the link's Order rather than the menu's own Order. Inactive menus are still
            /// returned when ShowWhenInactive is set.
            /// </summary>
            public static List<tbl_Menus> List(int xMenuCategory_)
            {
                using (DashboardAppDataEntities db = new DashboardAppDataEntities())
                {
                    return db.tbl_Menus.Join(db.tbl_Menu_MenuCategory, a => a.Id, b => b.MenuId, (menu, category) => new { menu = menu, category = category })
                             .Where(m => m.category.MenuCategoryId == xMenuCategory_ && (m.menu.Active || m.menu.ShowWhenInactive)).OrderBy(m => m.category.Order).Select(m => m.menu).ToList();
                }
            }
            public static tbl_Menus GetMenu(int x_)
            {
                var manager = new _Manager();


                // Returns null when no menu has this id.
                return manager.DashboardManager.tbl_Menus.FirstOrDefault(m => m.Id == x_);

            }

            public static List<int> Delete(List<int> ids, LogManager.RouteInfo routeInfo = null)
            {

                using (DashboardAppDataEntities db = new DashboardAppDataEntities())
                {
                    // Returns the subset of ids the user may delete; a null routeInfo passes a
                    // null username.
                    var auth = Security.Permissions.HasPermissionForAction(Security.Permissions.Types.Menu, ids, Security.Permissions.Actions.Delete, routeInfo?.username, null);

                    // Ids are narrowed before querying, so ids without permission are neither
                    // deleted nor returned. The returned list can still hold permitted ids that
                    // matched no row.
                    ids = ids.Where(m => auth.Contains(m)).ToList();
                    var menus = db.tbl_Menus.Where(m => ids.Contains(m.Id)).ToList();
                    db.tbl_Menus.RemoveRange(menus);
                    db.SaveChanges();
                    // Language messages are removed only after SaveChanges succeeds, so a failed
                    // delete leaves them in place.
                    menus.ForEach(menu =>
                    {
                        BLL.Language.Messages.DeleteMessages(BLL.Language.Messages.TYPE_MENU, menu.Id);
                    });
                    LogManager.Instance.Log(routeInfo, "Menu", "Delete", "Ok", null, JsonConvert.SerializeObject(menus.Select(m => new { m.Id, m.Name }).ToList()));
                    return ids;
                }
            }
            public static string getRandomString()
            {
                string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                var random = new Random();
                // Produces 8 characters, each picked independently from the 26 uppercase letters,
                // so repeats such as "AAQZBBQA" are possible.
                return new string(Enumerable.Repeat(chars, 8).Select(s => s[random.Next(s.Length)]).ToArray());
            }
            public static Menu EditMenu(string menuName, int menuId, LogManager.RouteInfo routeInfo)
            {
                DashboardAppDataEntities db = new DashboardAppDataEntities();
                var m = db.tbl_Menus.Find(menuId);
                m.Name = menuName;
                // The signature is recalculated after the name changes so that it reflects the new
                // value.
                m.Sign = Security.Integrity.Instance.CalcSign(m);
                db.SaveChanges();
                return new Menu(m);
            }

            public static bool SetPageChartsOrder(int? Id, string chartList)
            {
                var m = new _Manager();
                var pageMenu = m.DashboardManager.tbl_Menus.Find(Id);
                // Detail is overwritten with the caller's string as given; no parsing or merge
                // with the existing PageInfo takes place.
                pageMenu.Detail = chartList;
               m.DashboardManager.SaveChanges();

                return true;
            }

            /// <summary>
            /// Default layout stored in a new menu's Detail. With the parameterless constructor it
            /// serializes with an empty chartsOrder, pageLayout "30_30_30" and a null layout.
            /// </summary>
            public class PageInfo
            {
                public PageInfo()
                {
                    this.chartsOrder = new string[][] { };
                    this.pageLayout = "30_30_30";
                }
                public string[][] chartsOrder { get; set; }
                public string pageLayout { get; set; }

                public List<PageLayout> layout { get; set; }

                public class PageLayout
                {

                    public int media { get; set; }
                    public int maxCol { get; set; }
                    public List<ChartPositios> chartsPosition { get; set; }

                }
                public class ChartPositios
                {
                    public string type { get; set; }
                    public int chartIdPageId { get; set; }
                    public int col { get; set; }
                    public int row { get; set; }
                    public int size_x { get; set; }
                    public int size_y { get; set; }
                }
            }
            /// <summary>
            /// Creates a menu page when menuCategory is given, otherwise a category under mainMenu.
            /// When both are given the menu branch wins, and when neither is given it throws. It
            /// returns the created entity as object, so callers must check which type came back.
            /// </summary>
            public static object addMenu(string menuName, string menulink, int menuCategory = -1, int mainMenu = -1, bool isDashboardPage = false, string username = null, LogManager.RouteInfo routeInfo = null)
            {
                if (String.IsNullOrEmpty(menuName))
                    throw new SolmerioException("خطا!", "نام منو نمی تواند خالی باشد");

                if (String.IsNullOrEmpty(menulink))
                    menulink = "#";

                // Language falls back to 0 when the user, its Detail or its decoded Language is
                // missing; a null username ends up here as well.
                int lang = Security.Users.UsersDetail.Decode(Security.Users.getUserByUsername(username)?.Detail)?.Language ?? 0;

                if (menuCategory != -1)
                {
                    // Needs edit rights on the target category plus the general add-menu
                    // permission; either check throws on failure before anything is written.
                    Security.Permissions.HasPermissionForActionWithException(MenuCategory.TypeDashboard, menuCategory, Security.Permissions.Actions.Edit, username, routeInfo);
                    Security.Permissions.HasFunctionalPermissionWithException(Security.Permissions.Permission.MenuAdd, username, routeInfo);

                    DashboardAppDataEntities db = new DashboardAppDataEntities();

                    tbl_Menus m = new tbl_Menus();
                    m.Link = menulink;
                    m.Name = menuName;
                    m.Active = true;
                    m.showTitleFullscreen = true;
                    m.tbl_Menu_MenuCategory.Add(new tbl_Menu_MenuCategory() { MenuCategoryId = menuCategory });
                    m.Type = 4;
                    if (!String.IsNullOrEmpty(username))
                        m.Owner = BLL.Security.Users.getUserByUsername(username).Id;
                    var ser = new JavaScriptSerializer();
                    m.Detail = ser.Serialize(new PageInfo());
                    // Places the new menu after all existing ones, for example a highest Order of
                    // 7 gives 8.
                    m.Order = db.tbl_Menus.Max(x => x.Order) + 1;
                    db.tbl_Menus.Add(m);
                    // The first save stores the row and fills in its generated Id. The signature
                    // is computed only after that, then saved in a second round trip.
                    db.SaveChanges();
                    m.Sign = Security.Integrity.Instance.CalcSign(m);
                    db.SaveChanges();
                    BLL.Language.Messages.SetMessage(lang, BLL.Language.Messages.TYPE_MENU, m.Id, menuName);
                    // The category label is read through navigation properties and stays null if
                    // they are not loaded.
                    LogManager.Instance.Log(routeInfo, "Menu", "New", "Ok", menuName, new { m.Name, m.Link, m.Id, m.Order, m.MenuCategoryId, MenuCategoryLable = m.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Name });

                    return m;
                }
                if (mainMenu != -1)
                {
                    Security.Permissions.HasFunctionalPermissionWithException(Security.Permissions.Permission.MenuAdd, username, routeInfo);
                    DashboardAppDataEntities db = new DashboardAppDataEntities();


                    tbl_MenuCategories mc = new tbl_MenuCategories();
                    mc.MainMenuId = mainMenu;
                    mc.Name = menuName;
                    // Category order is also taken as the current maximum plus one, over all
                    // categories rather than only those of this main menu.
                    mc.Order = db.tbl_MenuCategories.Max(m => m.Order) + 1;
                    if (!String.IsNullOrEmpty(username))
                        mc.Owner = BLL.Security.Users.getUserByUsername(username).Id;
                    // 3 equals MenuCategory.TypeDashboard.
                    mc.Type = 3;
                    db.tbl_MenuCategories.Add(mc);
                    db.SaveChanges();
                    mc.Sign = Security.Integrity.Instance.CalcSign(mc);
                    db.SaveChanges();
                    BLL.Language.Messages.SetMessage(lang, 1, mc.Id, menuName);
                    LogManager.Instance.Log(routeInfo, "MenuCategories", "New", "Ok", menuName, new { mc.Name, mc.Id, mc.Order, mc.MainMenuId, MainMenulable = mc?.tbl_MainMenus?.Name });

                    return mc;
                }
                throw new Exception("شناسه گروه یا منوی اصلی مشخص نیست");
            }

            public static List<tbl_Menus> GetDashboardMenus(string UserName, int Permission = 1)
            {
                DashboardAppDataEntities DashboardManager = new DashboardAppDataEntities();
                var DashboardMenus = DashboardManager.tbl_Menus.Where(m => m.Type == 4);
                var Menus = DashboardMenus.ToList();
                // The list is filled by running the query and then cleared, which leaves an empty
                // list of the same type. The foreach then enumerates the query again against the
                // database.
                Menus.Clear();
                foreach (var Menu in DashboardMenus)
                {
                    // Permission defaults to 1 and is checked per menu, one call for each
                    // dashboard menu.
                    if (Security.Permissions.HasPermissionForAction(Security.Permissions.Types.Menu, Menu.Id, Permission, UserName))
                        Menus.Add(Menu);
                }
                return Menus;
            }
        }

    }
}
