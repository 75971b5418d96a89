// Stand-in for Nancy 1.x's Razor view engine (not served here): View[name, model] renders Views/**/*.cshtml
// under the program's folder with RazorLight; view names are found ignoring case. Views inherit
// Nancy.ViewEngines.Razor.NancyRazorViewBase<TModel> for Html.AntiForgeryToken().
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.AspNetCore.Html;
using Nancy.ViewEngines;
using RazorLight;

namespace Nancy.ViewEngines
{
    internal static class RazorViewRenderer
    {
        private static readonly Lazy<RazorLightEngine> Engine = new Lazy<RazorLightEngine>(BuildEngine);

        /// <summary>The request whose view is being rendered, for the view's Html helper.</summary>
        internal static readonly AsyncLocal<NancyContext> CurrentContext = new AsyncLocal<NancyContext>();

        internal static string ViewsRoot
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Views"); }
        }

        internal static Response Render(NancyModule module, string viewName, object model)
        {
            var moduleName = module.GetType().Name;
            moduleName = moduleName.Substring(0, moduleName.Length - "Module".Length);
            var name = Path.GetExtension(viewName).Length == 0 ? viewName + ".cshtml" : viewName;
            var key = ResolveKey(name) ?? ResolveKey(moduleName + "/" + name);

            var viewBag = ((DynamicDictionary)module.ViewBag).ToExpando();
            CurrentContext.Value = module.Context;
            var html = Engine.Value.CompileRenderAsync<object>(key, model, viewBag).GetAwaiter().GetResult();
            return Response.Text(html, "text/html; charset=utf-8");
        }

        /// <summary>The path below Views with each segment's real case, or null when there is no such file.</summary>
        private static string ResolveKey(string relativePath)
        {
            var current = ViewsRoot;
            var parts = relativePath.Split('/');
            var resolved = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                var entries = i == parts.Length - 1 ? Directory.GetFiles(current) : Directory.GetDirectories(current);
                var match = entries.Select(Path.GetFileName).FirstOrDefault(n => string.Equals(n, parts[i], StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    return null;
                }
                resolved.Add(match);
                current = Path.Combine(current, match);
            }
            return string.Join("/", resolved);
        }

        private static RazorLightEngine BuildEngine()
        {
            return new RazorLightEngineBuilder()
                .UseFileSystemProject(ViewsRoot)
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
            var name = Path.GetFileName(((string)AppContext.GetData("APP_CONTEXT_DEPS_FILES")).Split(';')[0]);
            name = name.Substring(0, name.Length - ".deps.json".Length);
            return AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == name);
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
                this.values = values;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                values.TryGetValue(binder.Name, out result);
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
            return new HtmlString("<input type=\"hidden\" name=\"NCSRF\" value=\"" + WebUtility.HtmlEncode(context.CsrfToken) + "\" />");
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
