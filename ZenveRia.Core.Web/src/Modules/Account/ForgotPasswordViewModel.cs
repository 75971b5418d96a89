/*
 * Carries the email address for a password reset request, initially empty.
 */
namespace ZenveRia.Core.Web.Modules.Account
{
	public class ForgotPasswordViewModel
	{
		public ForgotPasswordViewModel()
		{
			Email = string.Empty;
		}

		public string Email { get; set; }
	}
}
