/*
 * Reset-password form data on top of the shared layout data; the parameterless constructor lets
 * model binding create it, and the other hands the request to LayoutViewModel.
 */
using Nancy;
using ZenveRia.Core.Web.Modules.Shared;

namespace ZenveRia.Core.Web.Modules.User
{
    public class ResetPasswordViewModel : LayoutViewModel
    {
        public ResetPasswordViewModel()
        {
        }

        public ResetPasswordViewModel(NancyContext context) : base(context)
        {
        }

        public string UserId { get; set; }
        public string UserName { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
    }
}
