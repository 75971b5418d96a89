// Stand-in for Nancy 1.x (not served here): Nancy.Security - IUserIdentity and its claim checks, the module
// checks RequiresAuthentication/RequiresClaims/RequiresAnyClaim, and CSRF (Csrf.Enable, ValidateCsrfToken).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.Responses;

namespace Nancy.Security
{
    public interface IUserIdentity
    {
        string UserName { get; }

        IEnumerable<string> Claims { get; }
    }

    /// <summary>Claims compare ignoring case ("admin", "Admin").</summary>
    public static class UserIdentityExtensions
    {
        public static bool HasClaim(this IUserIdentity user, string requiredClaim)
        {
            return user.Claims.Any(c => string.Equals(c, requiredClaim, StringComparison.OrdinalIgnoreCase));
        }

        public static bool HasAnyClaim(this IUserIdentity user, IEnumerable<string> requiredClaims)
        {
            return requiredClaims.Any(c => user.HasClaim(c));
        }

        /// <summary>Acts at once: not signed in goes to the login page, lacking every claim gives 403.</summary>
        public static void RequiresAnyClaim(this IUserIdentity user, IEnumerable<string> requiredClaims)
        {
            if (user == null || !user.HasAnyClaim(requiredClaims))
            {
                throw new SecurityDeniedException(user == null);
            }
        }
    }

    /// <summary>
    /// Called in a module's constructor (Context not yet set) a check guards every route of the module;
    /// called in a handler it acts at once.
    /// </summary>
    public static class ModuleSecurity
    {
        public static void RequiresAuthentication(this NancyModule module)
        {
            Require(module, user => user != null);
        }

        public static void RequiresClaims(this NancyModule module, IEnumerable<string> requiredClaims)
        {
            Require(module, user => user != null && requiredClaims.All(c => user.HasClaim(c)));
        }

        public static void RequiresAnyClaim(this NancyModule module, IEnumerable<string> requiredClaims)
        {
            Require(module, user => user != null && user.HasAnyClaim(requiredClaims));
        }

        private static void Require(NancyModule module, Func<IUserIdentity, bool> allowed)
        {
            if (module.Context == null)
            {
                module.Before.Add(context => allowed(context.CurrentUser) ? null : Denied(context, context.CurrentUser == null));
            }
            else if (!allowed(module.Context.CurrentUser))
            {
                throw new SecurityDeniedException(module.Context.CurrentUser == null);
            }
        }

        /// <summary>To the forms-auth login page with ?returnUrl=, or 403 for a signed-in user.</summary>
        internal static Response Denied(NancyContext context, bool notSignedIn)
        {
            if (!notSignedIn)
            {
                return HttpStatusCode.Forbidden;
            }
            var request = context.Request;
            var returnUrl = request.Path + (string.IsNullOrEmpty(request.QueryString) ? string.Empty : "?" + request.QueryString);
            return new RedirectResponse(context.ResolvePath(context.LoginRedirectUrl) + "?returnUrl=" + Uri.EscapeDataString(returnUrl));
        }
    }

    internal sealed class SecurityDeniedException : Exception
    {
        internal SecurityDeniedException(bool notSignedIn)
        {
            NotSignedIn = notSignedIn;
        }

        internal bool NotSignedIn { get; }
    }

    public class CsrfValidationException : Exception
    {
    }

    /// <summary>
    /// A random token per visitor in the cookie NCSRF (set by an after-hook when absent, and known to the
    /// views of that same request); a post must carry the same token in its form field or header NCSRF.
    /// </summary>
    public static class Csrf
    {
        internal const string Name = "NCSRF";

        public static void Enable(IPipelines pipelines)
        {
            pipelines.BeforeRequest.Add(context =>
            {
                string token;
                if (context.Request.Cookies.TryGetValue(Name, out token))
                {
                    context.CsrfToken = token;
                }
                else
                {
                    context.CsrfToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    context.CsrfTokenIsNew = true;
                }
                return null;
            });
            pipelines.AfterRequest.Add(context =>
            {
                if (context.CsrfTokenIsNew)
                {
                    context.Response.Cookies.Add(Name + "=" + context.CsrfToken + "; Path=/; HttpOnly; SameSite=Lax");
                }
            });
        }

        public static void ValidateCsrfToken(this NancyModule module)
        {
            var request = module.Request;
            string cookie;
            request.Cookies.TryGetValue(Name, out cookie);
            var posted = ((DynamicDictionary)request.Form).GetRaw(Name) as string;
            if (string.IsNullOrEmpty(posted))
            {
                posted = request.Headers[Name];
            }
            if (string.IsNullOrEmpty(cookie) || string.IsNullOrEmpty(posted)
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(cookie), Encoding.UTF8.GetBytes(posted)))
            {
                throw new CsrfValidationException();
            }
        }
    }
}
