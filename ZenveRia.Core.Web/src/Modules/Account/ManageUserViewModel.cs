/*
 * Holds the fields of the account management form: password change, profile, notification
 * addresses and schedule, and SMTP settings. The model either carries a NancyContext to its
 * LayoutViewModel base or is built without one.
 */
using Nancy;
using ZenveRia.Core.Web.Modules.Shared;

namespace ZenveRia.Core.Web.Modules.Account
{
    public class ManageUserViewModel : LayoutViewModel
    {
        public ManageUserViewModel() : base () { }
        public ManageUserViewModel(NancyContext context) : base(context) { }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
        public string EmailAddress { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public string StatusMessage { get; set; }

        public string NotificationEmail1 { get; set; }
        public string NotificationEmail2 { get; set; }
        public string NotificationEmail3 { get; set; }
        public string NotificationEmail4 { get; set; }
        public int StatusUpdateFrequency { get; set; }
        public bool StatusNotificationsEnabled { get; set; }
        public int AlarmNotificationFrequency { get; set; }
        /// <summary>
        /// Only code in this assembly can set InitialHour.
        /// </summary>
        public int InitialHour { get; internal set; }
        public int MaxAlarmEmails { get; set; }

        public string SmtpHost { get; set; }
        /// <summary>
        /// Nullable, so an unset port stays apart from zero.
        /// </summary>
        public int? SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
    }
}
