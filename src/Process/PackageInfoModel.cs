/*
 * Groups a package id and scope with a list of items, each an optional id plus an integer type.
 */
using System.Collections.Generic;

namespace BLL.Process
{
    public class PackageInfoModel
    {
        public List<Item> ids { get; set; }
        public int packageId { get; set; }

        public int scope { get; set; }

        public class Item
        {
            /// <summary>
            /// Nullable, so an item can carry a type with no id.
            /// </summary>
            public int? id { get; set; }

            public int type { get; set; }


        }
    }
}
