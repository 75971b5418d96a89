// Stand-in for Nancy 1.x (not served here): NancyModule with its Get/Post route builders, Context, Request,
// Response (formatter), View (Razor views) and ViewBag.
using System;
using System.Collections.Generic;
using Nancy.Routing;
using Nancy.ViewEngines;

namespace Nancy
{
    public abstract class NancyModule
    {
        protected NancyModule()
            : this(string.Empty)
        {
        }

        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath;
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Response = new ResponseFormatter(this);
            View = new ViewRenderer(this);
            ViewBag = new DynamicDictionary();
        }

        /// <summary>
        /// Only GET and POST builders exist in this stub; Nancy's module also offers Put, Delete,
        /// Patch, Head and Options.
        /// </summary>
        public RouteBuilder Get { get; }

        public RouteBuilder Post { get; }

        public NancyContext Context { get; set; }

        public Request Request
        {
            get { return Context.Request; }
        }

        public ResponseFormatter Response { get; }

        public ViewRenderer View { get; }

        public dynamic ViewBag { get; }

        internal string ModulePath { get; }

        internal List<Route> Routes { get; } = new List<Route>();

        /// <summary>Checks run before each of this module's routes (RequiresAuthentication etc. in the constructor).</summary>
        internal List<Func<NancyContext, Response>> Before { get; } = new List<Func<NancyContext, Response>>();

        public class RouteBuilder
        {
            private readonly string method;
            private readonly NancyModule module;

            internal RouteBuilder(string method, NancyModule module)
            {
                this.method = method;
                this.module = module;
            }

            public Func<dynamic, dynamic> this[string path]
            {
                set { module.Routes.Add(new Route(method, module.ModulePath, path, module.GetType(), value)); }
            }
        }

        /// <summary>View[name] and View[name, model]: renders Views/name(.cshtml) with the model and ViewBag.</summary>
        public class ViewRenderer
        {
            private readonly NancyModule module;

            internal ViewRenderer(NancyModule module)
            {
                this.module = module;
            }

            public Response this[string viewName]
            {
                get { return RazorViewRenderer.Render(module, viewName, null); }
            }

            public Response this[string viewName, object model]
            {
                get { return RazorViewRenderer.Render(module, viewName, model); }
            }
        }
    }
}
