/*
 * Plain data holders with no logic. Combo carries combine, aggregation and union settings as
 * integers, a list of selected charts given by Id and Name, groups of synonym names, a title, and
 * a flag for removing zero values.
 */
using EDMs;

using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Data.Entity;
using BLL.Log;
using Newtonsoft.Json;

namespace BLL.Process.DataProvider
{
    public class Combo
    {
        public int combineType { get; set; }
        public int aggregation { get; set; }
        public int unionType { get; set; }
        public List<BLL.Process.DataProvider.SelectedChart> selectedChart { get; set; }
        public List<List<BLL.Process.DataProvider.SynonymItem>> synonyms { get; set; }
        public string title { get; set; }
        public bool removeZeroValues { get; set; }
    }

    public class SynonymItem
    {
        public string name { get; set; }
    }
    public class SelectedChart
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
