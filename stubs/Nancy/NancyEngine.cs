// Stand-in for Nancy 1.x (not served here): the request engine behind NancyHost. It finds the modules, keeps
// their routes, and for each request runs static-content conventions, the application's before-hooks, the
// route's module (built anew by the container) with its checks and handler, and the after-hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Routing;
using Nancy.Security;
using Nancy.TinyIoc;

namespace Nancy
{
    internal sealed class NancyEngine
    {
        private readonly TinyIoCContainer container;
        private readonly IPipelines pipelines;
        private readonly NancyConventions conventions;
        private readonly RouteCache routes = new RouteCache();

        internal NancyEngine(TinyIoCContainer container, IPipelines pipelines, NancyConventions conventions)
        {
            this.container = container;
            this.pipelines = pipelines;
            this.conventions = conventions;
            foreach (var moduleType in FindModuleTypes())
            {
                routes.Add(((NancyModule)container.Resolve(moduleType)).Routes);
            }
        }

        internal static void Log(string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [Nancy] " + message);
        }

        internal Response Handle(NancyContext context)
        {
            if (context.Request.Method == "GET")
            {
                foreach (var convention in conventions.StaticContentsConventions)
                {
                    var staticResponse = convention(context, AppContext.BaseDirectory);
                    if (staticResponse != null)
                    {
                        return staticResponse;
                    }
                }
            }

            Response response = null;
            try
            {
                foreach (var hook in pipelines.BeforeRequest)
                {
                    response = hook(context);
                    if (response != null)
                    {
                        break;
                    }
                }
                if (response == null)
                {
                    response = Dispatch(context);
                }
            }
            catch (Exception e)
            {
                response = Error(context, e);
            }

            context.Response = response;
            foreach (var hook in pipelines.AfterRequest)
            {
                hook(context);
            }
            return context.Response;
        }

        private Response Dispatch(NancyContext context)
        {
            DynamicDictionary parameters;
            var cached = routes.Resolve(context.Request.Method, context.Request.Path, out parameters);
            if (cached == null)
            {
                return Response.Text("Not Found", "text/plain; charset=utf-8").WithStatusCode(HttpStatusCode.NotFound);
            }

            var module = (NancyModule)container.Resolve(cached.ModuleType);
            var route = module.Routes.Find(r => r.Method == cached.Method && r.Key == cached.Key);
            module.Context = context;
            try
            {
                foreach (var check in module.Before)
                {
                    var early = check(context);
                    if (early != null)
                    {
                        return early;
                    }
                }
                return ToResponse(route.Handler(parameters));
            }
            catch (SecurityDeniedException e)
            {
                return ModuleSecurity.Denied(context, e.NotSignedIn);
            }
        }

        /// <summary>What the handlers return: a Response, a string (HTML) or an HttpStatusCode.</summary>
        private static Response ToResponse(object result)
        {
            if (result is string text)
            {
                return text;
            }
            if (result is HttpStatusCode statusCode)
            {
                return statusCode;
            }
            // Any other result, such as a model object or an int, fails this cast, and Handle
            // turns the exception into the 500 response; Nancy instead converts an int to a status
            // code and passes a model to content negotiation.
            return (Response)result;
        }

        private static Response Error(NancyContext context, Exception e)
        {
            Log("500 for " + context.Request.Method + " " + context.Request.Path + ": " + e);
            return Response.Text("Internal Server Error", "text/plain; charset=utf-8").WithStatusCode(HttpStatusCode.InternalServerError);
        }

        /// <summary>Non-abstract NancyModule subclasses of the loaded assemblies that reference Nancy (the modules'
        /// assembly is loaded: the Bootstrapper comes from it).</summary>
        private static IEnumerable<Type> FindModuleTypes()
        {
            var nancy = typeof(NancyModule).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(n => n.Name == nancy))
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(NancyModule).IsAssignableFrom(t));
        }
    }
}
