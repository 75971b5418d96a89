// Stand-in for Nancy 1.x (not served here): the request engine behind NancyHost. It finds the modules, keeps
// their routes, and for each request runs static-content conventions, the application's before-hooks, the
// route's module (built anew by the container) with its checks and handler, and the after-hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Routing;
using Nancy.Security;
using Nancy.TinyIoc;
using Newtonsoft.Json;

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
                try
                {
                    routes.Add(((NancyModule)container.Resolve(moduleType)).Routes);
                }
                catch (Exception e)
                {
                    Log("module " + moduleType.FullName + " left out: " + e.Message);
                }
            }
        }

        internal static void Log(string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [Nancy] " + message);
        }

        internal Response Handle(NancyContext context)
        {
            var request = context.Request;
            if (request.Method == "GET" || request.Method == "HEAD")
            {
                foreach (var convention in conventions.StaticContentsConventions)
                {
                    try
                    {
                        var staticResponse = convention(context, AppContext.BaseDirectory);
                        if (staticResponse != null)
                        {
                            return staticResponse;
                        }
                    }
                    catch (Exception e)
                    {
                        Log("static content convention failed for " + request.Path + ": " + e.Message);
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
            try
            {
                foreach (var hook in pipelines.AfterRequest)
                {
                    hook(context);
                }
            }
            catch (Exception e)
            {
                context.Response = Error(context, e);
            }
            return context.Response;
        }

        private Response Dispatch(NancyContext context)
        {
            var method = context.Request.Method == "HEAD" ? "GET" : context.Request.Method;
            DynamicDictionary parameters;
            var cached = routes.Resolve(method, context.Request.Path, out parameters);
            if (cached == null)
            {
                return Response.Text("Not Found", "text/plain; charset=utf-8").WithStatusCode(HttpStatusCode.NotFound);
            }

            var module = (NancyModule)container.Resolve(cached.ModuleType);
            var route = module.Routes.Find(r => r.Method == cached.Method && r.Key == cached.Key);
            if (route == null)
            {
                return Response.Text("Not Found", "text/plain; charset=utf-8").WithStatusCode(HttpStatusCode.NotFound);
            }
            module.Context = context;
            context.Parameters = parameters;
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

        private static Response ToResponse(object result)
        {
            if (result == null)
            {
                return new Response();
            }
            if (result is Response response)
            {
                return response;
            }
            if (result is string text)
            {
                return text;
            }
            if (result is HttpStatusCode statusCode)
            {
                return statusCode;
            }
            if (result is int code)
            {
                return (HttpStatusCode)code;
            }
            if (result is DynamicDictionaryValue value)
            {
                return (string)value;
            }
            return Response.Text(JsonConvert.SerializeObject(result), "application/json; charset=utf-8");
        }

        private static Response Error(NancyContext context, Exception e)
        {
            Log("500 for " + context.Request.Method + " " + context.Request.Path + ": " + e);
            return Response.Text("Internal Server Error", "text/plain; charset=utf-8").WithStatusCode(HttpStatusCode.InternalServerError);
        }

        /// <summary>Non-abstract NancyModule subclasses of the loaded assemblies and of those beside the program that reference Nancy.</summary>
        private static IEnumerable<Type> FindModuleTypes()
        {
            var nancy = typeof(NancyModule).Assembly;
            var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                if (!loaded.Contains(Path.GetFileNameWithoutExtension(file)) && ReferencesNancy(file))
                {
                    try
                    {
                        Assembly.Load(AssemblyName.GetAssemblyName(file));
                    }
                    catch (Exception)
                    {
                        try
                        {
                            AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
                        }
                        catch (Exception e)
                        {
                            Log("could not load " + file + ": " + e.Message);
                        }
                    }
                }
            }

            var found = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || (assembly != nancy && !assembly.GetReferencedAssemblies().Any(n => n.Name == nancy.GetName().Name)))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                found.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(NancyModule).IsAssignableFrom(t)));
            }
            return found;
        }

        private static bool ReferencesNancy(string file)
        {
            try
            {
                using (var stream = File.OpenRead(file))
                using (var pe = new PEReader(stream))
                {
                    if (!pe.HasMetadata)
                    {
                        return false;
                    }
                    var metadata = pe.GetMetadataReader();
                    return metadata.IsAssembly && metadata.AssemblyReferences
                        .Any(h => metadata.GetString(metadata.GetAssemblyReference(h).Name) == "Nancy");
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
