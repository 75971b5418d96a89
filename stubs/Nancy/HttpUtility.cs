// Stand-in for Nancy 1.x (not served here): Nancy.Helpers.HttpUtility, the one member the modules call.
using System.Net;

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string HtmlEncode(string s)
        {
            return WebUtility.HtmlEncode(s);
        }
    }
}
