/*
 * Holds per-session user data that is written to a JSON string and read back with
 * JavaScriptSerializer; new instances get a random ten-character token.
 */
using BLL.Process;
using System;
using System.Web.Script.Serialization;

namespace BLL.Security
{
    public class UserCookie
    {
        public UserCookie()
        {
            Token = CommonUtils.RandomString(10,true,true,false);
        }

        public string Token { get; set; }
        public bool NoFrame { get; set; }

        public bool IsMobile { get; set; }

        public Nullable<bool> IsLoginByLink { get; set; }
        public string RouteInfoHash { get; set; }

        public string Name { get; set; }
        public int UserId { get; set; }

        public int UserType { get; set; }

        public string GetEncoded()
        {
            return new JavaScriptSerializer().Serialize(this);
        }
        public static UserCookie DecodeUserData(string s)
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<UserCookie>(s);
            }
            catch (Exception)
            {
                // Input that is not valid JSON is taken as a bare token, so "abc" yields Token
                // "abc", IsLoginByLink false and UserId 0.
                return new UserCookie { Token = s, IsLoginByLink = false };
            }
        }
    }
}
