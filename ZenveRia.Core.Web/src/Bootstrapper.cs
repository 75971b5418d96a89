/*
 * Wires the web application into Nancy. ConfigureApplicationContainer builds one DataStore from
 * the "DataStore" connection string and shares it with the user store and the e-mail notification
 * service, all registered in the container as ready-made instances. ApplicationStartup runs after
 * the container is filled, so it can resolve the user mapper for forms authentication before
 * turning on CSRF protection. ConfigureConventions serves /Content from resources embedded in this
 * assembly.
 */
using System.Configuration;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Security;
using Nancy.TinyIoc;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Configuration;
using ZenveRia.Core.Web.Extensions;
using ZenveRia.Core.Web.Services.Authentication;
using ZenveRia.Core.Web.Services.EmailNotificationServices;

namespace ZenveRia.Core.Web
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);

            var dataStore = new DataStore(ConfigurationManager.ConnectionStrings["DataStore"].ConnectionString, 30);
            var userStore = new UserStore(dataStore);
            container.Register<IDataStore>(dataStore);
            container.Register<IUserStore>(userStore);
            // The same UserStore instance serves as both IUserStore and the IUserMapper that forms
            // authentication uses to turn a session id into a user.
            container.Register<IUserMapper>(userStore);
            container.Register(new EmailNotificationService(dataStore));
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);

            Configuration.Settings.Load();
            FormsAuthentication.Enable(pipelines, new FormsAuthenticationConfiguration
            {
                RedirectUrl = "~/account/login",
                UserMapper = container.Resolve<IUserMapper>()
            });
            Csrf.Enable(pipelines);
        }

        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            base.ConfigureConventions(nancyConventions);

            // Files under /Content are looked up among embedded resources named from
            // ZenveRia.Core.Web.Content, so they must be compiled in as embedded resources.
            nancyConventions.StaticContentsConventions.Add(
                StaticContentEmbeddedResource.AddEmbeddedResourcePath("/Content", GetType().Assembly, "ZenveRia.Core.Web.Content"));
        }
    }
}
