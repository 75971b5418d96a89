// Stand-in for Nancy 1.x (not served here): route patterns and the route cache. A route is the module path
// plus the route path, matched segment by segment ignoring case and leading/trailing slashes; "{name}"
// captures one segment into the handler's DynamicDictionary argument.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nancy.Routing
{
    internal sealed class Route
    {
        internal Route(string method, string modulePath, string path, Type moduleType, Func<dynamic, dynamic> handler)
        {
            Method = method;
            Segments = Split(modulePath + "/" + path);
            Key = "/" + string.Join("/", Segments);
            ModuleType = moduleType;
            Handler = handler;
            Literals = Segments.Count(s => !IsCapture(s));
        }

        internal string Method { get; }

        internal string Key { get; }

        internal string[] Segments { get; }

        internal Type ModuleType { get; }

        internal Func<dynamic, dynamic> Handler { get; }

        /// <summary>Literal segments: the more, the better a match (so "/a/b" beats "/a/{x}").</summary>
        internal int Literals { get; }

        internal static string[] Split(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The captured parameters when the request's path segments match, else null.</summary>
        internal DynamicDictionary Match(string[] requestSegments)
        {
            if (requestSegments.Length != Segments.Length)
            {
                return null;
            }
            var parameters = new DynamicDictionary();
            for (int i = 0; i < Segments.Length; i++)
            {
                if (IsCapture(Segments[i]))
                {
                    parameters[Segments[i].Substring(1, Segments[i].Length - 2)] = requestSegments[i];
                }
                else if (!string.Equals(Segments[i], requestSegments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return parameters;
        }

        private static bool IsCapture(string segment)
        {
            return segment.Length > 2 && segment[0] == '{' && segment[segment.Length - 1] == '}';
        }
    }

    /// <summary>Every module's routes, read once at start-up by building each module.</summary>
    internal sealed class RouteCache
    {
        private readonly List<Route> routes = new List<Route>();

        internal void Add(IEnumerable<Route> moduleRoutes)
        {
            routes.AddRange(moduleRoutes);
        }

        internal Route Resolve(string method, string path, out DynamicDictionary parameters)
        {
            var segments = Route.Split(path);
            Route best = null;
            parameters = null;
            foreach (var route in routes)
            {
                if (route.Method != method)
                {
                    continue;
                }
                var captured = route.Match(segments);
                if (captured != null && (best == null || route.Literals > best.Literals))
                {
                    best = route;
                    parameters = captured;
                }
            }
            return best;
        }
    }
}
