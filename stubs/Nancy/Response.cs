// Stand-in for Nancy 1.x (not served here): Response, HttpStatusCode, the module's response formatter
// (AsRedirect, AsText, AsJson) and, in Nancy.Responses, RedirectResponse and EmbeddedFileResponse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Nancy.Responses;
using Newtonsoft.Json;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        SeeOther = 303,
        BadRequest = 400,
        Forbidden = 403,
        NotFound = 404,
        InternalServerError = 500,
        BadGateway = 502
    }

    public class Response
    {
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/html";
            Contents = stream => { };
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string ContentType { get; set; }

        public Action<Stream> Contents { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>Set-Cookie values, written by the host as separate headers.</summary>
        internal List<string> Cookies { get; } = new List<string>();

        public Response WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Response WithStatusCode(int statusCode)
        {
            StatusCode = (HttpStatusCode)statusCode;
            return this;
        }

        public static implicit operator Response(HttpStatusCode statusCode)
        {
            return new Response { StatusCode = statusCode, Contents = stream => { } };
        }

        public static implicit operator Response(string contents)
        {
            return Text(contents, "text/html; charset=utf-8");
        }

        internal static Response Text(string contents, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(contents ?? string.Empty);
            return new Response
            {
                ContentType = contentType,
                Contents = stream => stream.Write(bytes, 0, bytes.Length)
            };
        }
    }

    /// <summary>The type of NancyModule.Response: builds responses for the module's request.</summary>
    public sealed class ResponseFormatter
    {
        private readonly NancyModule module;

        internal ResponseFormatter(NancyModule module)
        {
            this.module = module;
        }

        public Response AsRedirect(string location, RedirectResponse.RedirectType type = RedirectResponse.RedirectType.SeeOther)
        {
            var context = module.Context;
            return new RedirectResponse(context != null ? context.ResolvePath(location) : location, type);
        }

        public Response AsText(string contents)
        {
            return AsText(contents, "text/plain");
        }

        public Response AsText(string contents, string contentType)
        {
            var withCharset = contentType.IndexOf("charset", StringComparison.OrdinalIgnoreCase) >= 0 ? contentType : contentType + "; charset=utf-8";
            return Response.Text(contents, withCharset);
        }

        public Response AsJson(object model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return Response.Text(JsonConvert.SerializeObject(model), "application/json; charset=utf-8").WithStatusCode(statusCode);
        }
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public enum RedirectType
        {
            SeeOther
        }

        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther)
        {
            StatusCode = HttpStatusCode.SeeOther;
            ContentType = "text/html";
            Headers["Location"] = location;
        }
    }

    /// <summary>Serves the manifest resource resourcePath + "." + name, or 404 when it is absent.</summary>
    public class EmbeddedFileResponse : Response
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".css", "text/css" }, { ".js", "application/javascript" }, { ".json", "application/json" },
            { ".map", "application/json" }, { ".html", "text/html" }, { ".htm", "text/html" }, { ".txt", "text/plain" },
            { ".xml", "text/xml" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".woff", "font/woff" },
            { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" }, { ".otf", "font/otf" }, { ".eot", "application/vnd.ms-fontobject" }
        };

        public EmbeddedFileResponse(Assembly assembly, string resourcePath, string name)
        {
            string contentType;
            ContentType = ContentTypes.TryGetValue(Path.GetExtension(name), out contentType) ? contentType : "application/octet-stream";

            byte[] bytes = null;
            using (var stream = assembly.GetManifestResourceStream(resourcePath + "." + name))
            {
                if (stream != null)
                {
                    var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
            }

            if (bytes == null)
            {
                StatusCode = HttpStatusCode.NotFound;
                return;
            }
            Contents = stream => stream.Write(bytes, 0, bytes.Length);
        }
    }
}
