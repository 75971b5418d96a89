// Stand-in for Nancy 1.x (not served here): NancyContext (with Context.GetRedirect) and Request, filled from an
// HttpListener request by Nancy.Hosting.Self.NancyHost.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Nancy.Responses;
using Nancy.Security;

namespace Nancy
{
    public class NancyContext
    {
        internal NancyContext(Request request)
        {
            Request = request;
        }

        public Request Request { get; }

        public IUserIdentity CurrentUser { get; set; }

        // The engine's own state for one request.
        internal Response Response { get; set; }

        internal string LoginRedirectUrl { get; set; }

        internal string CsrfToken { get; set; }

        internal bool CsrfTokenIsNew { get; set; }

        /// <summary>A 303 redirect to path ("~/" = the site root). An instance method: callers pass dynamic arguments.</summary>
        public Response GetRedirect(string path)
        {
            return new RedirectResponse(ResolvePath(path));
        }

        /// <summary>"~/x" to the site root, as Nancy resolves it.</summary>
        internal string ResolvePath(string path)
        {
            if (path.StartsWith("~", StringComparison.Ordinal))
            {
                return "/" + path.Substring(1).TrimStart('/');
            }
            return path;
        }
    }

    public class Request
    {
        internal Request(string method, string path, string queryString, DynamicDictionary query, DynamicDictionary form,
            Dictionary<string, List<string>> formValues, Stream body, string contentType,
            NameValueCollection headers, IDictionary<string, string> cookies)
        {
            Method = method;
            Path = path;
            QueryString = queryString;
            Query = query;
            Form = form;
            FormValues = formValues;
            Body = body;
            ContentType = contentType;
            Headers = headers;
            Cookies = cookies;
        }

        /// <summary>The path below the site root, without the query.</summary>
        public string Path { get; }

        public dynamic Query { get; }

        public dynamic Form { get; }

        public Stream Body { get; }

        internal string Method { get; }

        internal string QueryString { get; }

        internal Dictionary<string, List<string>> FormValues { get; }

        internal string ContentType { get; }

        internal NameValueCollection Headers { get; }

        internal IDictionary<string, string> Cookies { get; }
    }
}
