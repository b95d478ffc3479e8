/*
 * An exception that carries a title, a description, one of the TYPE_ codes and a forceSignout
 * flag.
 */
using System;

namespace BLL.Process
{
    public class SolmerioException : Exception
    {
        public const int TYPE_DEFAULT = 0;
        public const int TYPE_REDIRECT_TO_VIEW = 1;
        public const int TYPE_INAVLID_CERT = 2;
        public const int TYPE_InactiveDashboard = 3;
        /// <summary>
        /// Only this constructor passes title to the base class as Message. The other constructors
        /// leave the default message.
        /// </summary>
        public SolmerioException(string title, string desc) : base(title)
        {
            this.title = title;
            this.desc = desc;
        }

        public SolmerioException() { }
        public SolmerioException(Exception e)
        {
            this.title = e.Message;
            this.desc = e.StackTrace.ToString();
        }
        /// <summary>
        /// Defaults to 0, which is TYPE_DEFAULT, unless it is set.
        /// </summary>
        public int type { get; set; }
        public string title { get; set; }
        public string desc { get; set; }
        public bool forceSignout { get; set; }
    }
}
