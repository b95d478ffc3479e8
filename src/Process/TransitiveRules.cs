/*
 * Groups values that are linked, directly or through a chain of rules, into sets. Each value sits
 * in at most one set, and a rule that joins two sets merges them. GetAllRules and GetSets drop the
 * duplicates these sets can hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL.Process
{
    public class TransitiveRules<T>
    {
        private List<List<T>> Sets;

        public TransitiveRules(List<RuleItem<T>> list)
        {
            Sets = new List<List<T>>();
            foreach (RuleItem<T> item in list)
            {
                // set1 is removed so the search for Right always finds a different set; if Right
                // is already in set1, it is added again as a duplicate.
                var set1 = Sets.FirstOrDefault(m => m.Contains(item.Left));
                if (set1 != null)
                    Sets.Remove(set1);
                var set2 = Sets.FirstOrDefault(m => m.Contains(item.Right));
                if (set1 != null)
                    Sets.Add(set1);
                if (set1 == null && set2 == null)
                { Sets.Add(new List<T>() { item.Left, item.Right }); }
                else if (set1 == null && set2 != null)
                {
                    set2.Add(item.Left);
                }
                else if (set1 != null && set2 == null)
                {
                    set1.Add(item.Right);
                }
                else
                {
                    // Example: rules A–B, C–D and B–C give {A,B} and {C,D}, then {C,D,A,B}.
                    Sets.Remove(set1);
                    set2.AddRange(set1);
                }
            }
        }

        /// <summary>
        /// Emits one rule per unordered pair in each set, so a set of 4 values gives 6 rules with
        /// no Conditions.
        /// </summary>
        public List<RuleItem<T>> GetAllRules()
        {
            List<RuleItem<T>> result = new List<RuleItem<T>>();
            foreach (var set in Sets)
            {
                var lst = set.Distinct().ToList();
                for (int i = 0; i < lst.Count; i++)
                {
                    if (i == lst.Count)
                        break;
                    for (int j = i + 1; j < lst.Count; j++)
                    {
                        result.Add(new RuleItem<T>() { Left = lst[i], Right = lst[j] });
                    }
                }
            }
            return result;
        }

        public List<List<T>> GetSets()
        {
            var list = new List<List<T>>();
            foreach (var item in Sets)
            {
                var distinct = item.Distinct().ToList();
                list.Add(distinct);
            }
            return list;
        }
    }
}
