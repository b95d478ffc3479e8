/*
 * Validation attribute that rejects a value equal to the string passed to its constructor.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// مقدار وارد شده نباید مقدار دیگری باشد
    /// </summary>
    public class NotEqualAttribute : ValidationAttribute
    {
        string input;
        public NotEqualAttribute(string str)
        {
            input = str;
        }
        /// <summary>
        /// Passes only when input is non-empty and differs from the value. Null or non-string
        /// values count as different; with input "x", null passes and "x" fails.
        /// </summary>
        public override bool IsValid(object value)
        {
            var s = value as string;
            if (String.IsNullOrEmpty(input) && String.IsNullOrEmpty(s))
                return false;
            if (!String.IsNullOrEmpty(input) && !input.Equals(s))
                return true;

            return false;
        }
    }
}
