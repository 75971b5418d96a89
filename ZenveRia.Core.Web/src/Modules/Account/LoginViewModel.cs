/*
 * Login form data; UserName starts empty rather than null, so a view can show it directly.
 */
namespace ZenveRia.Core.Web.Modules.Account
{
    public class LoginViewModel
    {
        public LoginViewModel()
        {
            UserName = string.Empty;
        }

        public string UserName { get; set; }
        public bool EnableForgotPassword { get; set; }
    }
}
