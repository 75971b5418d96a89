/*
 * Holds a CSRF token value together with an array of key strings.
 */
namespace ZenveRia.Core.Web.Modules.Shared
{
    public class KeyValues
    {
        public string NCSRF { get; set; }
        public string[] Keys { get; set; }
    }
}
