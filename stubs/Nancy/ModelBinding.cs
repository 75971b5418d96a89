// Stand-in for Nancy 1.x's Nancy.ModelBinding (not served here): this.Bind<T>() and `T x = this.Bind();` from
// a JSON body (Newtonsoft) or from the form fields, route parameters and query, by property name ignoring case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            if (request.ContentType != null && request.ContentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                request.Body.Position = 0;
                var json = new StreamReader(request.Body).ReadToEnd();
                request.Body.Position = 0;
                var bound = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject(json, type);
                return bound ?? Activator.CreateInstance(type);
            }

            var model = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.SetMethod == null || !property.SetMethod.IsPublic || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                var values = Lookup(context, property.Name);
                if (values == null)
                {
                    continue;
                }
                object value;
                if (TryConvert(values, property.PropertyType, out value))
                {
                    property.SetValue(model, value);
                }
            }
            return model;
        }

        private static List<string> Lookup(NancyContext context, string name)
        {
            List<string> values;
            if (context.Request.FormValues.TryGetValue(name, out values))
            {
                return values;
            }
            foreach (var source in new[] { context.Parameters, (DynamicDictionary)context.Request.Query })
            {
                var raw = source == null ? null : source.GetRaw(name);
                if (raw != null)
                {
                    return new List<string> { Convert.ToString(raw, CultureInfo.InvariantCulture) };
                }
            }
            return null;
        }

        private static bool TryConvert(List<string> values, Type type, out object result)
        {
            result = null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (target == typeof(string))
                {
                    result = string.Join(",", values);
                    return true;
                }
                if (target == typeof(bool))
                {
                    // A checkbox: "on", "true", or "true,false" (checkbox plus hidden field).
                    result = values.Any(v => v == "on" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
                    return true;
                }
                if (target.IsArray && target.GetElementType() == typeof(string))
                {
                    result = values.ToArray();
                    return true;
                }
                if (target.IsGenericType && target.GetGenericArguments()[0] == typeof(string) && target.IsAssignableFrom(typeof(List<string>)))
                {
                    result = values.ToList();
                    return true;
                }
                var text = values.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }
                if (target == typeof(DateTime))
                {
                    result = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
                    return true;
                }
                var converter = TypeDescriptor.GetConverter(target);
                if (converter.CanConvertFrom(typeof(string)) && !(converter is CollectionConverter))
                {
                    result = converter.ConvertFromInvariantString(text.Trim());
                    return true;
                }
            }
            catch (Exception)
            {
                // A value that does not convert leaves the property as constructed.
            }
            return false;
        }
    }
}
