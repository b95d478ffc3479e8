/*
 * Holds the server root path and URL in shared static properties.
 */
namespace BLL.Process {
    public class StaticSettings {
        public static string ServerRootPath { get; set; }
        public static string ServerRootUrl { get; set; }
    }
}
