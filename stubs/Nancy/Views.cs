// Stand-in for Nancy 1.x's Razor view engine (not served here): View[name, model] renders Views/**/*.cshtml
// under the program's folder with RazorLight; names and layouts are found ignoring case. Views inherit
// Nancy.ViewEngines.Razor.NancyRazorViewBase<TModel> for Html.AntiForgeryToken() and Url.Content("~/...").
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Nancy.ViewEngines;
using RazorLight;
using RazorLight.Razor;

namespace Nancy.ViewEngines
{
    internal static class RazorViewRenderer
    {
        private static readonly Lazy<RazorLightEngine> Engine = new Lazy<RazorLightEngine>(BuildEngine);

        /// <summary>The request whose view is being rendered, for the view's Html and Url helpers.</summary>
        internal static readonly AsyncLocal<NancyContext> CurrentContext = new AsyncLocal<NancyContext>();

        internal static string ViewsRoot
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Views"); }
        }

        internal static Response Render(NancyModule module, string viewName, object model)
        {
            var moduleName = module.GetType().Name;
            if (moduleName.EndsWith("Module", StringComparison.Ordinal))
            {
                moduleName = moduleName.Substring(0, moduleName.Length - "Module".Length);
            }
            var name = WithExtension(viewName);
            var key = ResolveKey(name) ?? ResolveKey(moduleName + "/" + name);
            if (key == null)
            {
                throw new InvalidOperationException("View '" + viewName + "' not found in " + ViewsRoot + " (nor in its folder " + moduleName + ").");
            }

            var viewBag = ((DynamicDictionary)module.ViewBag).ToExpando();
            var previous = CurrentContext.Value;
            CurrentContext.Value = module.Context;
            try
            {
                var html = Engine.Value.CompileRenderAsync<object>(key, model, viewBag).GetAwaiter().GetResult();
                return Response.Text(html, "text/html; charset=utf-8");
            }
            finally
            {
                CurrentContext.Value = previous;
            }
        }

        internal static string WithExtension(string name)
        {
            name = name.Replace('\\', '/').TrimStart('~').TrimStart('/');
            return Path.GetExtension(name).Length == 0 ? name + ".cshtml" : name;
        }

        /// <summary>The path below Views with each segment's real case, or null when there is no such file.</summary>
        internal static string ResolveKey(string relativePath)
        {
            var current = ViewsRoot;
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var resolved = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                if (!Directory.Exists(current))
                {
                    return null;
                }
                var entries = i == parts.Length - 1 ? Directory.GetFiles(current) : Directory.GetDirectories(current);
                var part = parts[i];
                var match = entries.Select(Path.GetFileName)
                    .Where(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n == part ? 0 : 1)
                    .FirstOrDefault();
                if (match == null)
                {
                    return null;
                }
                resolved.Add(match);
                current = Path.Combine(current, match);
            }
            return resolved.Count == 0 ? null : string.Join("/", resolved);
        }

        private static RazorLightEngine BuildEngine()
        {
            return new RazorLightEngineBuilder()
                .UseProject(new ViewsProject(ViewsRoot))
                .SetOperatingAssembly(OperatingAssembly())
                .UseMemoryCachingProvider()
                .Build();
        }

        /// <summary>
        /// The assembly whose deps.json (PreserveCompilationContext) gives the views their references: the
        /// program's, found from the host's deps file (under a test host it is the test assembly's, not testhost's).
        /// </summary>
        private static Assembly OperatingAssembly()
        {
            var depsFiles = AppContext.GetData("APP_CONTEXT_DEPS_FILES") as string;
            var first = depsFiles == null ? null : depsFiles.Split(';').FirstOrDefault(f => f.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase));
            if (first != null)
            {
                var name = Path.GetFileName(first);
                name = name.Substring(0, name.Length - ".deps.json".Length);
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
                if (assembly != null)
                {
                    return assembly;
                }
            }
            return Assembly.GetEntryAssembly();
        }
    }

    /// <summary>Views (and layouts) by key, matched ignoring case, with ".cshtml" added when missing.</summary>
    internal sealed class ViewsProject : FileSystemRazorProject
    {
        internal ViewsProject(string root)
            : base(root)
        {
        }

        public override Task<RazorLightProjectItem> GetItemAsync(string templateKey)
        {
            return base.GetItemAsync(RazorViewRenderer.ResolveKey(RazorViewRenderer.WithExtension(templateKey)) ?? templateKey);
        }
    }
}

namespace Nancy.ViewEngines.Razor
{
    /// <summary>Base of the views: `@inherits Nancy.ViewEngines.Razor.NancyRazorViewBase&lt;SomeModel&gt;`.</summary>
    public abstract class NancyRazorViewBase<TModel> : TemplatePage<TModel>
    {
        public HtmlHelper Html
        {
            get { return new HtmlHelper(RazorViewRenderer.CurrentContext.Value); }
        }

        public UrlHelper Url
        {
            get { return new UrlHelper(RazorViewRenderer.CurrentContext.Value); }
        }

        /// <summary>The module's ViewBag; a name never set reads as null instead of failing.</summary>
        public new dynamic ViewBag
        {
            get { return new LenientViewBag(base.ViewBag as IDictionary<string, object>); }
        }

        private sealed class LenientViewBag : DynamicObject
        {
            private readonly IDictionary<string, object> values;

            internal LenientViewBag(IDictionary<string, object> values)
            {
                this.values = values ?? new Dictionary<string, object>();
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = values.Where(p => string.Equals(p.Key, binder.Name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
                return true;
            }

            public override bool TrySetMember(SetMemberBinder binder, object value)
            {
                values[binder.Name] = value;
                return true;
            }
        }
    }

    public sealed class HtmlHelper
    {
        private readonly NancyContext context;

        internal HtmlHelper(NancyContext context)
        {
            this.context = context;
        }

        /// <summary>The hidden field NCSRF with this visitor's token.</summary>
        public IHtmlContent AntiForgeryToken()
        {
            var token = context == null ? null : context.CsrfToken;
            return new HtmlString("<input type=\"hidden\" name=\"NCSRF\" value=\"" + WebUtility.HtmlEncode(token ?? string.Empty) + "\" />");
        }
    }

    public sealed class UrlHelper
    {
        private readonly NancyContext context;

        internal UrlHelper(NancyContext context)
        {
            this.context = context;
        }

        /// <summary>"~/x" to the site root.</summary>
        public string Content(string path)
        {
            return context == null ? path.TrimStart('~') : context.ResolvePath(path);
        }
    }
}

namespace Nancy.ViewEngines.Razor.HtmlHelpers
{
    public class SelectListItem
    {
        public SelectListItem()
        {
        }

        public SelectListItem(string text, string value, bool selected)
        {
            Text = text;
            Value = value;
            Selected = selected;
        }

        public string Text { get; set; }

        public string Value { get; set; }

        public bool Selected { get; set; }
    }
}
