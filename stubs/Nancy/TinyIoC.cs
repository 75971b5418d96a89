// Stand-in for Nancy 1.x's TinyIoC (not served here): registration of instances and of interface-to-type
// singletons, and construction of unregistered classes (the modules) by constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Nancy.TinyIoc
{
    public sealed class TinyIoCContainer
    {
        private readonly Dictionary<Type, Func<object>> registrations = new Dictionary<Type, Func<object>>();
        private readonly object sync = new object();

        public void Register<RegisterType>(RegisterType instance)
            where RegisterType : class
        {
            lock (sync)
            {
                registrations[typeof(RegisterType)] = () => instance;
            }
        }

        /// <summary>RegisterImplementation is built once, on first use, by constructor injection.</summary>
        public void Register<RegisterType, RegisterImplementation>()
            where RegisterType : class
            where RegisterImplementation : class, RegisterType
        {
            var singleton = new Lazy<object>(() => Construct(typeof(RegisterImplementation)));
            lock (sync)
            {
                registrations[typeof(RegisterType)] = () => singleton.Value;
            }
        }

        public RegisterType Resolve<RegisterType>()
            where RegisterType : class
        {
            return (RegisterType)Resolve(typeof(RegisterType));
        }

        public object Resolve(Type resolveType)
        {
            Func<object> factory;
            lock (sync)
            {
                registrations.TryGetValue(resolveType, out factory);
            }
            if (factory != null)
            {
                return factory();
            }
            if (!IsConstructible(resolveType))
            {
                throw new InvalidOperationException("Unable to resolve type: " + resolveType.FullName);
            }
            return Construct(resolveType);
        }

        private object Construct(Type type)
        {
            var constructors = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length);
            var constructor = constructors.FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p.ParameterType, 0)));
            if (constructor == null)
            {
                throw new InvalidOperationException("Unable to resolve type: " + type.FullName + " (no constructor whose parameters are all registered)");
            }
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private bool CanResolve(Type type, int depth)
        {
            lock (sync)
            {
                if (registrations.ContainsKey(type))
                {
                    return true;
                }
            }
            return depth < 8 && IsConstructible(type)
                && type.GetConstructors().Any(c => c.GetParameters().All(p => CanResolve(p.ParameterType, depth + 1)));
        }

        private static bool IsConstructible(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition && type != typeof(string)
                && !typeof(Delegate).IsAssignableFrom(type);
        }
    }
}
