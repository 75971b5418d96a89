// Stand-in for Nancy 1.x's TinyIoC (not served here): registration of instances, and construction of
// unregistered classes (the modules) by constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nancy.TinyIoc
{
    public sealed class TinyIoCContainer
    {
        // Filled at start-up, before the host serves requests, and only read afterwards.
        private readonly Dictionary<Type, object> registrations = new Dictionary<Type, object>();

        public void Register<RegisterType>(RegisterType instance)
            where RegisterType : class
        {
            registrations[typeof(RegisterType)] = instance;
        }

        public RegisterType Resolve<RegisterType>()
            where RegisterType : class
        {
            return (RegisterType)Resolve(typeof(RegisterType));
        }

        public object Resolve(Type resolveType)
        {
            object instance;
            if (registrations.TryGetValue(resolveType, out instance))
            {
                return instance;
            }
            var constructor = resolveType.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
                .First(c => c.GetParameters().All(p => registrations.ContainsKey(p.ParameterType)));
            return constructor.Invoke(constructor.GetParameters().Select(p => registrations[p.ParameterType]).ToArray());
        }
    }
}
