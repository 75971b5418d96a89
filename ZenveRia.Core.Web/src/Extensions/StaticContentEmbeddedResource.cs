/*
 * Builds a Nancy static-content convention that serves files embedded in an assembly. The delegate
 * from AddEmbeddedResourcePath trims the request path, checks it against the configured prefix and
 * turns any subfolders into a dotted manifest resource name. GetEmbeddedResourceFile then needs
 * exactly one case-insensitive match to build an EmbeddedFileResponse. Every other case returns
 * null, which lets other conventions handle the request.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.IO;
using Nancy;

using Nancy.Responses;
using Nancy.Routing;
using Nancy.Bootstrapper;
using Nancy.Helpers;
using Nancy.TinyIoc;
using IO = System.IO;
using NLog;

namespace ZenveRia.Core.Web.Extensions
{
    /// <summary>
    /// Serve static contents from embedded resource for web server
    /// Reference: https://github.com/NancyFx/Nancy/blob/master/src/Nancy/Conventions/StaticContentConventionBuilder.cs
    /// </summary>
    public static class StaticContentEmbeddedResource
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Add static content from an embedded resource to the server
        /// </summary>
        /// <param name="requestedPath">The requested Path to be prefixed in the request uri</param>
        /// <param name="assembly">Assembly that hold the resource content</param>
        /// <param name="namespacePrefix">The prefix namespace for the content</param>
        public static Func<NancyContext, string, Response> AddEmbeddedResourcePath(string requestedPath, Assembly assembly, string namespacePrefix)
        {
            return (context, rootPath) =>
            {
                var requestedUri = context.Request.Path;

                // Through the ref argument, requestedUri comes back without any text up to the
                // first '~'.
                if (!IsStaticResourcePath(requestedPath, ref requestedUri))
                    return null;

                string path, name;

                // The +1 skips the slash after the prefix, which IsStaticResourcePath has already
                // required. For example, with requestedPath "/content", "/content/css/site.css"
                // gives "css/site.css".
                var filepath = requestedUri.Substring(requestedPath.Length + 1);
                if (filepath.IndexOf('/') >= 0)
                {
                    name = Path.GetFileName(filepath);
                    // Removes the name and the slash before it, then dots the folders:
                    // "css/site.css" with prefix "App.Web" gives path "App.Web.css" and name
                    // "site.css".
                    path = namespacePrefix + "." + filepath.Substring(0, filepath.Length - name.Length - 1).Replace('/', '.');
                }
                else
                {
                    name = filepath;
                    path = namespacePrefix;
                }

                return GetEmbeddedResourceFile(assembly, path, name);
            };
        }

        private static bool IsStaticResourcePath(string requestedPath, ref string path)
        {
            // Anything up to and including the first '~' is dropped, so "/app~/content/x.js" is
            // tested as "/content/x.js".
            var startAt = path.IndexOf('~');

            if (startAt >= 0)
                path = path.Substring(startAt + 1);

            // The check ignores case and needs the trailing slash, so "/contents/x" does not match
            // prefix "/content".
            return path.StartsWith(requestedPath + "/", true, CultureInfo.CurrentCulture);
        }

        private static EmbeddedFileResponse GetEmbeddedResourceFile(Assembly assembly, string path, string name)
        {
            var resource = string.Format("{0}.{1}", path, name);

            var availableResourceNames = assembly.GetManifestResourceNames();

            string resourcePath;
            EmbeddedFileResponse response = null;

            Log.Trace("GetEmbeddedResourceFile: Resource[{0}]", resource);

            var foundResourceNames = Array.FindAll(availableResourceNames, x =>
                                string.Equals(x, resource, StringComparison.OrdinalIgnoreCase));

            // No match, or several names that differ only in case, gives a null response and a
            // warning.
            if (foundResourceNames.Length == 1)
            {
                // The split uses the manifest name's own casing, not the casing of the request.
                resourcePath = foundResourceNames[0].Substring(0, path.Length);
                var resourceName = foundResourceNames[0].Substring(path.Length + 1);

                response = new EmbeddedFileResponse(assembly, resourcePath, resourceName);
            }
            else
            {
                Log.Warn("GetEmbeddedResourceFile: Resource[{0}] was not found.", resource);
            }

            return response;
        }
    }
}
