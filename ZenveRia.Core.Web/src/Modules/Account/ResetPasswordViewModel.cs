/*
 * Holds a reset code, a new password and its confirmation, each set to an empty string rather than
 * null.
 */
namespace ZenveRia.Core.Web.Modules.Account
{
    public class ResetPasswordViewModel
    {
        public ResetPasswordViewModel()
        {
            Code = string.Empty;
            Password = string.Empty;
            ConfirmPassword = string.Empty;
        }

        public string Code { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
    }
}
