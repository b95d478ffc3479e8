/*
 * isEmpty gives true for a null list and for a list with zero items alike.
 */
using System.Collections.Generic;

namespace BLL.Process
{
    public class ListHelper
    {
        public static bool isEmpty<T>(List<T> list)
        {
            if (list == null || list.Count == 0)
                return true;
            return false;
        }
    }
}
