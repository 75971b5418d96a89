// Stand-in for Nancy 1.x (not served here): DynamicDictionary and DynamicDictionaryValue, the dynamic bags of
// Request.Query, Request.Form, route parameters and ViewBag, with what the callers do with their values.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;

namespace Nancy
{
    /// <summary>Case-insensitive name/value bag usable through dynamic (member access and indexer).</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get
            {
                object value;
                values.TryGetValue(name, out value);
                return new DynamicDictionaryValue(value);
            }
            set { values[name] = (object)value; }
        }

        public IEnumerable<string> Keys
        {
            get { return values.Keys; }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        internal object GetRaw(string name)
        {
            object value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        internal ExpandoObject ToExpando()
        {
            var expando = new ExpandoObject();
            var target = (IDictionary<string, object>)expando;
            foreach (var pair in values)
            {
                target[pair.Key] = pair.Value;
            }
            return expando;
        }
    }

    /// <summary>One value of a DynamicDictionary; HasValue is false when the name was absent.</summary>
    public class DynamicDictionaryValue
    {
        internal DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        internal object Value { get; }

        public bool HasValue
        {
            get { return Value != null; }
        }

        // An absent value converts to string.Empty (not null), so that the callers' `form["X"] ?? string.Empty`
        // (where `??` never fires, the value object itself being non-null) still yields an empty string. A
        // comparison with a string (`id != x.Id`) goes through this conversion too.
        public static implicit operator string(DynamicDictionaryValue value)
        {
            if (value.Value == null)
            {
                return string.Empty;
            }
            return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }

        // For concatenation and interpolation (`"id " + x.Id`).
        public override string ToString()
        {
            return this;
        }
    }
}
