/*
 * Validation attribute that passes only when the value is a list holding at least the given number
 * of items; null or non-list values fail.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BLL.Process.DataSource
{
    public class MinLengthListAttribute : ValidationAttribute
    {
        int minLength;
        public MinLengthListAttribute(int lenght)
        {
            minLength = lenght;
        }
        public override bool IsValid(object value)
        {
            var list = value as System.Collections.IList;
            if (list != null)
                return list.Count >= minLength ? true : false;
            return false;
        }
    }
}
