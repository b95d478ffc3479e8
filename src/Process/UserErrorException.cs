using System;

namespace BLL.Process
{
    /// <summary>
    /// An error whose message is meant to be shown to the user as it is.
    /// </summary>
    public class UserErrorException : Exception
    {
        public UserErrorException(string message) : base(message)
        {
        }

        public UserErrorException(Exception ex) : base(ex?.Message, ex)
        {
        }
    }
}
