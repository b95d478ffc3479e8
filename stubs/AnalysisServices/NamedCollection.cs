// Stand-in for the Analysis Services Tabular management library (TOM), namespace
// Microsoft.AnalysisServices.Tabular: the named objects of a model and the collections that hold them
// (look-up by name or position, unique names, no two objects of one name).
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AnalysisServices.Tabular
{
    public abstract class NamedObject
    {
        public string Name { get; set; }
    }

    public class NamedCollection<T> : Collection<T> where T : NamedObject
    {
        /// <summary>The object of that name; throws when there is none.</summary>
        public T this[string name]
        {
            get
            {
                return Find(name) ?? throw new KeyNotFoundException($"'{name}' does not exist in the collection.");
            }
        }

        /// <summary>The object of that name, or null.</summary>
        public T Find(string name)
        {
            return this.FirstOrDefault(m => m.Name == name);
        }

        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        public bool ContainsName(string name)
        {
            return Contains(name);
        }

        /// <summary>The name itself when it is free, otherwise the name with the first free number appended.</summary>
        public string GetNewName(string name)
        {
            var newName = name;
            for (var i = 1; Contains(newName); i++)
            {
                newName = name + " " + i;
            }
            return newName;
        }

        protected override void InsertItem(int index, T item)
        {
            if (Contains(item.Name))
            {
                throw new ArgumentException($"An object named '{item.Name}' already exists in the collection.");
            }
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            if (this.Where((m, i) => i != index).Any(m => m.Name == item.Name))
            {
                throw new ArgumentException($"An object named '{item.Name}' already exists in the collection.");
            }
            base.SetItem(index, item);
        }
    }
}
