// Stand-in for Nancy 1.x's Nancy.ModelBinding (not served here): this.Bind<T>() and `T x = this.Bind();` from
// a JSON body (Newtonsoft) or from the form fields, by property name ignoring case.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Nancy.ModelBinding
{
    public static class ModelBindingExtensions
    {
        public static TModel Bind<TModel>(this NancyModule module)
        {
            return (TModel)ModelBinder.Bind(module.Context, typeof(TModel));
        }

        /// <summary>Binds when converted to the target type: `ManageUserViewModel model = this.Bind();`.</summary>
        public static dynamic Bind(this NancyModule module)
        {
            return new DeferredBinding(module.Context);
        }

        private sealed class DeferredBinding : DynamicObject
        {
            private readonly NancyContext context;

            internal DeferredBinding(NancyContext context)
            {
                this.context = context;
            }

            public override bool TryConvert(ConvertBinder binder, out object result)
            {
                result = ModelBinder.Bind(context, binder.Type);
                return true;
            }
        }
    }

    internal static class ModelBinder
    {
        internal static object Bind(NancyContext context, Type type)
        {
            var request = context.Request;
            if (request.ContentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                request.Body.Position = 0;
                return JsonConvert.DeserializeObject(new StreamReader(request.Body).ReadToEnd(), type);
            }

            var model = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.GetSetMethod() != null))
            {
                List<string> values;
                if (request.FormValues.TryGetValue(property.Name, out values))
                {
                    var value = Convert(values, property.PropertyType);
                    if (value != null)
                    {
                        property.SetValue(model, value);
                    }
                }
            }
            return model;
        }

        /// <summary>The property's value, or null (property left as constructed) for an empty field.</summary>
        private static object Convert(List<string> values, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
            {
                return string.Join(",", values);
            }
            if (target == typeof(bool))
            {
                // A checkbox: "on", "true", or "true,false" (checkbox plus hidden field).
                return values.Any(v => v == "on" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
            }
            if (target == typeof(string[]))
            {
                return values.ToArray();
            }
            // int, long, DateTime
            return string.IsNullOrWhiteSpace(values[0]) ? null : System.Convert.ChangeType(values[0], target, CultureInfo.InvariantCulture);
        }
    }
}
