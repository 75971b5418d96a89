// Stand-in for Nancy 1.x (not served here): DefaultNancyBootstrapper with the three overrides the project's
// Bootstrapper uses, INancyBootstrapper and IPipelines (Nancy.Bootstrapper), NancyConventions (Nancy.Conventions).
using System;
using System.Collections.Generic;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.TinyIoc;

namespace Nancy.Bootstrapper
{
    public interface INancyBootstrapper
    {
        internal NancyEngine CreateEngine();
    }

    /// <summary>Application-wide hooks: a before-hook's non-null Response ends the request; after-hooks see Context's response.</summary>
    public interface IPipelines
    {
        IList<Func<NancyContext, Response>> BeforeRequest { get; }

        IList<Action<NancyContext>> AfterRequest { get; }
    }

    internal sealed class Pipelines : IPipelines
    {
        public IList<Func<NancyContext, Response>> BeforeRequest { get; } = new List<Func<NancyContext, Response>>();

        public IList<Action<NancyContext>> AfterRequest { get; } = new List<Action<NancyContext>>();
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
        /// <summary>Tried in order before routing; the string is the application's root folder; null = not handled.</summary>
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; } = new List<Func<NancyContext, string, Response>>();
    }
}

namespace Nancy
{
    public class DefaultNancyBootstrapper : INancyBootstrapper
    {
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        protected virtual void ConfigureConventions(NancyConventions nancyConventions)
        {
        }

        NancyEngine INancyBootstrapper.CreateEngine()
        {
            var conventions = new NancyConventions();
            ConfigureConventions(conventions);
            var container = new TinyIoCContainer();
            ConfigureApplicationContainer(container);
            var pipelines = new Pipelines();
            ApplicationStartup(container, pipelines);
            return new NancyEngine(container, pipelines, conventions);
        }
    }
}
