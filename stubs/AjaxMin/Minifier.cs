// Stand-in for the AjaxMin minifier (Microsoft.Ajax.Utilities.Minifier), which no registry here
// serves. It hands the work on to the NUglify package; a source that cannot be minified gives
// NUglify's result code, which may be null.
using NUglify;

namespace Microsoft.Ajax.Utilities
{
    public class Minifier
    {
        public string MinifyJavaScript(string source)
        {
            return Uglify.Js(source).Code;
        }

        public string MinifyStyleSheet(string source)
        {
            return Uglify.Css(source).Code;
        }
    }
}
