/*
 * Lists and renames menu categories stored in tbl_MenuCategories, and wraps rows in the lighter
 * MenuCategory type. The Type constants classify categories; 3 matches the Type that Menu.addMenu
 * assigns to new categories.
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



namespace BLL
{
    namespace Process
    {
        public class MenuCategory
        {
            public const int TypeDataSourceManagement = 1;
            public const int TypeAccessControl = 2;
            public const int TypeDashboard = 3;
            public const int TypeGlobalVariable = 4;
            public const int TypeGeneralSettings = 5;
            public const int TypeForms = 6;
            public const int TypeKpiManagement = 7;
            public int Id;
            public int? MainMenuId;
            public string Name;
            public int Type;
            public MenuCategory(int x_, int xMainMenu_, string xMenuName_Farsi, int xType)
            {
                Id = x_;
                MainMenuId = xMainMenu_;
                Name = xMenuName_Farsi;
                Type = xType;
            }
            /// <summary>
            /// Copies the row field by field; the row is dereferenced without a null check.
            /// </summary>
            public MenuCategory(tbl_MenuCategories mc)
            {
                Id = mc.Id;
                MainMenuId = mc.MainMenuId;
                Name = mc.Name;
                Type = mc.Type;
            }

            /// <summary>
            /// Returns the categories of one main menu, sorted by their Order column.
            /// </summary>
            public static List<tbl_MenuCategories> List(int xMainMenu_)
            {
                using (DashboardAppDataEntities db = new DashboardAppDataEntities())
                {

                    return db.tbl_MenuCategories.Where(m => m.MainMenuId == xMainMenu_).OrderBy(m => m.Order).ToList();
                }
            }

            public static MenuCategory Edit(string menuName, int menuCategory, LogManager.RouteInfo routeInfo)
            {
                DashboardAppDataEntities db = new DashboardAppDataEntities();
                var m = db.tbl_MenuCategories.Find(menuCategory);
                m.Name = menuName;
                // The signature is recomputed after the rename so that it matches the stored name.
                m.Sign = Security.Integrity.Instance.CalcSign(m);
                try
                {

                    db.SaveChanges();
                }
                catch (System.Data.Entity.Validation.DbEntityValidationException dbEx)
                {
                    // The validation errors are read and the original exception is rethrown
                    // unchanged, keeping its stack trace.
                    var validationErrors = dbEx.EntityValidationErrors;
                    throw;
                }
                return new MenuCategory(m);
            }
        }
    }
}
