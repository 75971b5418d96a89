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
    /// <summary>
    /// Only these codes are named here, unlike Nancy's full list; WithStatusCode(int) still takes
    /// any other number by casting it.
    /// </summary>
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

        public IDictionary<string, string> Headers { get; }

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
            return new Response { StatusCode = statusCode };
        }

        public static implicit operator Response(string contents)
        {
            return Text(contents, "text/html; charset=utf-8");
        }

        internal static Response Text(string contents, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(contents);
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
            // The type argument is ignored, so every redirect is a 303; in Nancy the RedirectType
            // picks 301, 307 or 303.
            return new RedirectResponse(module.Context.ResolvePath(location));
        }

        public Response AsText(string contents, string contentType = "text/plain")
        {
            return Response.Text(contents, contentType + "; charset=utf-8");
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

        public RedirectResponse(string location)
        {
            StatusCode = HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }
    }

    /// <summary>Serves the manifest resource resourcePath + "." + name (the embedded Content holds only images/*.png).</summary>
    public class EmbeddedFileResponse : Response
    {
        public EmbeddedFileResponse(Assembly assembly, string resourcePath, string name)
        {
            // Only .png gets its own type here, and every other file is sent as
            // application/octet-stream; Nancy looks the MIME type up from the file extension.
            ContentType = Path.GetExtension(name) == ".png" ? "image/png" : "application/octet-stream";

            var buffer = new MemoryStream();
            using (var stream = assembly.GetManifestResourceStream(resourcePath + "." + name))
            {
                stream.CopyTo(buffer);
            }
            var bytes = buffer.ToArray();
            Contents = stream => stream.Write(bytes, 0, bytes.Length);
        }
    }
}
