// Stand-in for Nancy 1.x's Nancy.Authentication.Forms (not served here): a cookie "_ncfa" holding the user
// identifier, signed with an HMAC whose key is random per process, mapped on each request through the
// IUserMapper into Context.CurrentUser; LoginAndRedirect / LogoutAndRedirect.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Responses;
using Nancy.Security;

namespace Nancy.Authentication.Forms
{
    public interface IUserMapper
    {
        IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context);
    }

    /// <summary>
    /// Only the two settings used here are present; Nancy's configuration also has others, such as
    /// RequiresSSL and CryptographyConfiguration.
    /// </summary>
    public class FormsAuthenticationConfiguration
    {
        /// <summary>The login page ("~/account/login"); denied requests go there with ?returnUrl=.</summary>
        public string RedirectUrl { get; set; }

        public IUserMapper UserMapper { get; set; }
    }

    public static class FormsAuthentication
    {
        internal const string CookieName = "_ncfa";
        private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

        public static void Enable(IPipelines pipelines, FormsAuthenticationConfiguration configuration)
        {
            pipelines.BeforeRequest.Add(context =>
            {
                context.LoginRedirectUrl = configuration.RedirectUrl;
                string cookie;
                Guid identifier;
                if (context.Request.Cookies.TryGetValue(CookieName, out cookie) && TryReadCookie(cookie, out identifier))
                {
                    context.CurrentUser = configuration.UserMapper.GetUserFromIdentifier(identifier, context);
                }
                return null;
            });
        }

        internal static string MakeCookie(Guid identifier)
        {
            var id = identifier.ToString("N");
            // The identifier travels as readable hex with an HMAC-SHA256 signature in URL-safe
            // Base64, while Nancy's FormsAuthentication also encrypts the cookie.
            return id + "." + Sign(id);
        }

        private static bool TryReadCookie(string cookie, out Guid identifier)
        {
            identifier = Guid.Empty;
            var dot = cookie.IndexOf('.');
            if (dot < 0)
            {
                return false;
            }
            var id = cookie.Substring(0, dot);
            var signature = Encoding.ASCII.GetBytes(cookie.Substring(dot + 1));
            return CryptographicOperations.FixedTimeEquals(signature, Encoding.ASCII.GetBytes(Sign(id)))
                && Guid.TryParseExact(id, "N", out identifier);
        }

        private static string Sign(string value)
        {
            using (var hmac = new HMACSHA256(Key))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(value))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }

    public static class FormsAuthenticationModuleExtensions
    {
        /// <summary>Sets the cookie (a session cookie when no expiry) and goes to the local returnUrl, else "/".</summary>
        public static Response LoginAndRedirect(this NancyModule module, Guid userIdentifier, DateTime? cookieExpiry)
        {
            string returnUrl = module.Request.Query["returnUrl"];
            // A missing or non-local returnUrl always goes to "/", where Nancy's method takes a
            // fallbackRedirectUrl argument.
            var response = new RedirectResponse(IsLocal(returnUrl) ? returnUrl : "/");
            var cookie = FormsAuthentication.CookieName + "=" + FormsAuthentication.MakeCookie(userIdentifier) + "; Path=/; HttpOnly; SameSite=Lax";
            if (cookieExpiry.HasValue)
            {
                cookie += "; Expires=" + cookieExpiry.Value.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture);
            }
            response.Cookies.Add(cookie);
            return response;
        }

        public static Response LogoutAndRedirect(this NancyModule module, string redirectUrl)
        {
            var response = new RedirectResponse(module.Context.ResolvePath(redirectUrl));
            response.Cookies.Add(FormsAuthentication.CookieName + "=; Path=/; HttpOnly; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
            return response;
        }

        /// <summary>A path on this site: "/x", not "//host/x" or "/\host/x" (no open redirect).</summary>
        private static bool IsLocal(string url)
        {
            return !string.IsNullOrEmpty(url) && url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));
        }
    }
}
