/*
 * Serves the account pages under the /account prefix: sign-in and sign-out through Nancy forms
 * authentication, profile and password editing, per-user email notification settings, and password
 * reset by an emailed link. Each route handler is a private method. It reads the signed-in user
 * from the request context, looks up or updates that user through IUserStore, and reads or writes
 * sessions, reset tokens and notification settings through IDataStore. The reset flow needs three
 * calls in order: PostForgot stores a token and mails a link, GetRecover checks the token and
 * shows the form, and PostRecover checks it again, sets the password and deletes the token.
 */
using System;
using System.Net.Mail;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Nancy.Authentication.Forms;
using NLog;
using SendGrid;
using System.Net;
using HttpStatusCode = Nancy.HttpStatusCode;
using System.Collections.Generic;
using ZenveRia.Core.Data;
using static ZenveRia.Core.Web.Configuration.Settings;
using ZenveRia.Core.Web.Services.Authentication;
using ZenveRia.Core.Web.Services.EmailNotificationServices;
using PasswordHashTool;
using MongoDB.Bson;
using System.Linq;

namespace ZenveRia.Core.Web.Modules.Account
{
    /// <summary>
    /// Nancy module whose constructor only stores the injected services and maps routes to
    /// handlers. Each handler works from the request context and these services and stores nothing
    /// in fields between requests.
    /// </summary>
    public class AccountModule : NancyModule
    {
        /// <summary>
        /// Looks up users by name, id or email, validates a login and saves profile changes,
        /// including password changes.
        /// </summary>
        private readonly IUserStore userStore;
        /// <summary>
        /// Holds notification settings, password reset tokens, login sessions and the alarm email
        /// counter that the handlers below read and write.
        /// </summary>
        private readonly IDataStore db;
        private readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used only by SendTestEmail, which passes it a sample chamber status to render and send.
        /// </summary>
        private readonly EmailNotificationService emailNotificationService;

        /// <summary>
        /// The base path "account" prefixes every route registered below, so "/login" is served at
        /// /account/login and "/Manage" at /account/Manage.
        /// </summary>
        public AccountModule(IUserStore userStore, IDataStore db, EmailNotificationService emailNotificationService)
            : base("account")
        {
            log.Trace("HomeModule: Registering routes.");

            this.userStore = userStore;
            this.db = db;
            this.emailNotificationService = emailNotificationService;

            Get["/login"] = Login;
            Post["/login"] = LoginPost;
            Get["/logout"] = Logout;

            // The chained assignment gives /account/Index and /account/ the same lambda, and both
            // redirect to the manage page.
            Get["/Index"] = Get["/"] = _ => Response.AsRedirect("/account/manage");
            Get["/Manage"] = GetManage;
            Post["/Manage"] = PostManage;

            Get["/Forgot"] = GetForgot;
            Post["/Forgot"] = PostForgot;
            // The {token} segment reaches GetRecover as parameters.token, and the link that
            // PostForgot mails is built to point at this route.
            Get["/Recover/{token}/"] = GetRecover;
            Post["/Recover"] = PostRecover;

            Post["/SaveNotificationSettings"] = SaveNotificationSettings;
            Post["/SendTestEmail"] = SendTestEmail;
            Post["/ResetAlarmEmails"] = ResetAlarmEmails;
        }

        /// <summary>
        /// Clears the stored alarm email counter through IDataStore and answers with JSON, so it is
        /// meant for a script call rather than a page load. It checks sign-in first and then the
        /// CSRF token, as the other state-changing handlers do.
        /// </summary>
        private dynamic ResetAlarmEmails(dynamic parameters)
        {
            // Ensure the user is logged in
            if (Context.CurrentUser == null)
            {
                // The redirect target is relative, so a browser on /account/ResetAlarmEmails
                // resolves it to /account/login/ and comes back to the manage page after signing
                // in.
                return Response.AsRedirect("login/?returnUrl=/account/manage");
            }

            // Validate the CSRF token
            try
            {
                // ValidateCsrfToken throws CsrfValidationException when the posted token is
                // missing or does not match the one Nancy issued. The catch below turns that into
                // a 403 text reply before any data is touched.
                this.ValidateCsrfToken();
            }
            catch (CsrfValidationException)
            {
                return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
            }

            // ResetAlarmEmailsSent takes no user argument, so this handler does not pass the
            // signed-in user to it.
            try
            {
                // Reset the alarm email count
                db.ResetAlarmEmailsSent();
                
                // Return success response
                return Response.AsJson(new { success = true, message = "Alarm emails reset successfully!" }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // The JSON is built with status 200 and WithStatusCode then replaces it, so the
                // client gets a 500 whose body still carries success=false, the message and any
                // inner message.
                log.Error(ex, "Error resetting alarm emails");
                // For 500 errors, we need to use a Nancy response object
                return Response.AsJson(new { success = false, message = ex.Message, details = ex.InnerException?.Message }, HttpStatusCode.OK).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Reads the notification form field by field, replaces missing or invalid numbers with
        /// defaults, saves one EmailNotificationSettings record keyed by the user's id, and
        /// re-renders the manage page. On an exception the page is re-rendered from whatever is
        /// already stored, with the error message shown.
        /// </summary>
        private dynamic SaveNotificationSettings(dynamic parameters)
        {
            // Ensure the user is logged in
            if (Context.CurrentUser == null)
            {
                return Response.AsRedirect("login/?returnUrl=/account/manage");
            }

            // Validate the CSRF token
            try
            {
                this.ValidateCsrfToken();
            }
            catch (CsrfValidationException)
            {
                return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
            }

            // Get the current user
            var user = userStore.FindByUserName(Context.CurrentUser.UserName);

            // The user lookup above sits outside this try, so a failure there is not turned into
            // the error view below.
            try
            {
                // Get the form data as a dictionary
                dynamic form = Request.Form;

                // Log the form keys for debugging
                log.Debug("Notification settings form data:");
                // Writes each posted field to the debug log. Only the SmtpPassword key has its
                // value masked.
                foreach (var key in form.Keys)
                {
                    log.Debug($"  {key} = {("SmtpPassword".Equals(key) ? "********" : form[key])}");
                }

                // Default values
                int statusUpdateFrequency = NotificationSchedule.DailyMinutes; // Tagebuchstand default to 1 day
                int initialHour = 0; // Default to midnight
                // Stays false unless the StatusNotificationsEnabled field is present at all,
                // whatever its value. Browsers leave an unchecked checkbox out of the post, so
                // presence alone means checked.
                bool notificationsEnabled = false;

                int alarmNotificationFrequency = NotificationSchedule.HourlyMinutes;

                int maxAlarmEmails = 0;

                // Parse TAGEBUCHSTAND frequency
                if (form["StatusUpdateFrequency"].HasValue && 
                    !int.TryParse(form["StatusUpdateFrequency"], out statusUpdateFrequency))
                {
                    // int.TryParse sets the out value to 0 when it fails, so the default has to be
                    // restored here. For example, "abc" gives 0 and then DailyMinutes. When the
                    // field is missing, the block is skipped and the default set above stays.
                    statusUpdateFrequency = NotificationSchedule.DailyMinutes; // Default to 1 day if parsing fails
                    log.Warn($"Failed to parse StatusUpdateFrequency: {form["StatusUpdateFrequency"]}");
                }

                // Parse initial hour, only for daily, weekly and two-weekly updates
                if ((statusUpdateFrequency == NotificationSchedule.DailyMinutes || statusUpdateFrequency == NotificationSchedule.WeeklyMinutes || statusUpdateFrequency == NotificationSchedule.FourteenDayMinutes) &&
                    form["InitialHour"].HasValue && 
                    (!int.TryParse(form["InitialHour"], out initialHour) || initialHour < 0 || initialHour > 23))
                {
                    // InitialHour is read only for the daily, weekly and fourteen-day frequencies;
                    // for any other frequency it stays 0. "7" is kept as 7. "25" parses but is
                    // above 23, and "x" fails to parse, so both end up as 0.
                    initialHour = 0; // Default to midnight if parsing fails or out of bounds
                    log.Warn($"Failed to parse InitialHour: {form["InitialHour"]}");
                }

                // Parse STATUSNACHRICHTEN enabled checkbox
                notificationsEnabled = form["StatusNotificationsEnabled"].HasValue;

                // Parse ALARM alarm notification frequency
                if (form["AlarmNotificationFrequency"].HasValue && 
                    !int.TryParse(form["AlarmNotificationFrequency"], out alarmNotificationFrequency))
                {
                    // Same reset as for the status frequency: an unparseable value would be left
                    // at 0 by TryParse, so it goes back to HourlyMinutes.
                    alarmNotificationFrequency = NotificationSchedule.HourlyMinutes; // Default to 1 hour if parsing fails
                    log.Warn($"Failed to parse AlarmNotificationFrequency: {form["AlarmNotificationFrequency"]}");
                }

                // Parse MaxAlarmEmails
                if (form["MaxAlarmEmails"].HasValue && 
                    (!int.TryParse(form["MaxAlarmEmails"], out maxAlarmEmails) || maxAlarmEmails < 1))
                {
                    // Values below 1 are treated like unparseable ones. "5" keeps 5, while "0",
                    // "-2" and "abc" all give 0, the same as a missing field.
                    maxAlarmEmails = 0; // Default to 0
                    log.Warn($"Failed to parse MaxAlarmEmails: {form["MaxAlarmEmails"]}");
                }

                // Get SMTP settings
                string smtpHost = form["SmtpHost"] ?? string.Empty;
                // The port stays null unless the field is present and parses as an int. "587"
                // gives 587, while an empty field or "587x" gives null.
                int? smtpPort = null;
                int port = 0;
                if (form["SmtpPort"].HasValue && int.TryParse(form["SmtpPort"], out port))
                {
                    smtpPort = port;
                }
                string smtpUsername = form["SmtpUsername"] ?? string.Empty;
                string smtpPassword = form["SmtpPassword"] ?? string.Empty;

                // Create and save the notification settings
                var notificationSettings = new EmailNotificationSettings
                {
                    UserId = user.UserId.ToString(),
                    NotificationEmail1 = form["NotificationEmail1"] ?? string.Empty,
                    NotificationEmail2 = form["NotificationEmail2"] ?? string.Empty,
                    NotificationEmail3 = form["NotificationEmail3"] ?? string.Empty,
                    NotificationEmail4 = form["NotificationEmail4"] ?? string.Empty,
                    StatusUpdateFrequency = statusUpdateFrequency,
                    InitialHour = initialHour,
                    NotificationsEnabled = notificationsEnabled,
                    AlarmNotificationFrequency = alarmNotificationFrequency,
                    MaxAlarmEmails = maxAlarmEmails,
                    SmtpHost = smtpHost,
                    SmtpPort = smtpPort,
                    SmtpUsername = smtpUsername,
                    SmtpPassword = smtpPassword
                };

                // Save to database
                db.SaveEmailNotificationSettings(notificationSettings);

                // Immediately verify the settings were saved
                var savedSettings = db.GetEmailNotificationSettings(user.UserId.ToString());
                // The read-back is used only for logging. The view below is built from the
                // submitted object, not from what was read back.
                if (savedSettings != null)
                {
                    log.Debug("Settings saved successfully: " + 
                        $"StatusUpdateFrequency={savedSettings.StatusUpdateFrequency} minutes, " +
                        $"NotificationsEnabled={savedSettings.NotificationsEnabled}, " +
                        $"Email1={savedSettings.NotificationEmail1}");
                }
                else
                {
                    log.Warn("Failed to retrieve saved notification settings");
                }

                // Create response view model
                var viewModel = new ManageUserViewModel(Context)
                {
                    EmailAddress = user.EmailAddress,
                    FirstName = user.FirstName,
                    LastName = user.LastName,
                    NotificationEmail1 = notificationSettings.NotificationEmail1,
                    NotificationEmail2 = notificationSettings.NotificationEmail2,
                    NotificationEmail3 = notificationSettings.NotificationEmail3,
                    NotificationEmail4 = notificationSettings.NotificationEmail4,
                    StatusUpdateFrequency = notificationSettings.StatusUpdateFrequency,
                    StatusNotificationsEnabled = notificationSettings.NotificationsEnabled,
                    InitialHour = notificationSettings.InitialHour,
                    AlarmNotificationFrequency = notificationSettings.AlarmNotificationFrequency,
                    MaxAlarmEmails = maxAlarmEmails,
                    SmtpHost = notificationSettings.SmtpHost,
                    SmtpPort = notificationSettings.SmtpPort,
                    SmtpUsername = notificationSettings.SmtpUsername,
                    SmtpPassword = notificationSettings.SmtpPassword,
                    StatusMessage = "Notification settings have been updated."
                };

                // The manage page is rendered again directly rather than through a redirect, so
                // the status message shows in this same response.
                return View["Account/Manage.cshtml", viewModel];
            }
            catch (Exception ex)
            {
                // Use Nancy's redirect response to create a new view with an error message
                log.Error(ex, "Error saving notification settings");
                
                // Create a new ManageUserViewModel with an error message and reload the user's information
                var errorViewModel = new ManageUserViewModel(Context)
                {
                    EmailAddress = user.EmailAddress,
                    FirstName = user.FirstName,
                    LastName = user.LastName,
                    StatusMessage = $"Error saving notification settings: {ex.Message}"
                };
                
                // Try to load existing notification settings
                var existingSettings = db.GetEmailNotificationSettings(user.UserId.ToString());
                // The error view is filled from the last stored settings, not from the rejected
                // input. If nothing is stored, the notification fields keep the view model's own
                // defaults.
                if (existingSettings != null)
                {
                    errorViewModel.NotificationEmail1 = existingSettings.NotificationEmail1;
                    errorViewModel.NotificationEmail2 = existingSettings.NotificationEmail2;
                    errorViewModel.NotificationEmail3 = existingSettings.NotificationEmail3;
                    errorViewModel.NotificationEmail4 = existingSettings.NotificationEmail4;
                    errorViewModel.StatusUpdateFrequency = existingSettings.StatusUpdateFrequency;
                    errorViewModel.StatusNotificationsEnabled = existingSettings.NotificationsEnabled;
                    errorViewModel.AlarmNotificationFrequency = existingSettings.AlarmNotificationFrequency;
                    errorViewModel.InitialHour = existingSettings.InitialHour;
                    errorViewModel.MaxAlarmEmails = existingSettings.MaxAlarmEmails;
                    errorViewModel.SmtpHost = existingSettings.SmtpHost;
                    errorViewModel.SmtpPort = existingSettings.SmtpPort;
                    errorViewModel.SmtpUsername = existingSettings.SmtpUsername;
                    errorViewModel.SmtpPassword = existingSettings.SmtpPassword;
                }
                
                return View["Account/Manage.cshtml", errorViewModel];
            }
        }

        /// <summary>
        /// User clicked the "Send Test Email" button
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic SendTestEmail(dynamic parameters)
        {
            // Ensure the user is logged in
            if (Context.CurrentUser == null)
            {
                return Response.AsRedirect("login/?returnUrl=/account/manage");
            }

            // Validate the CSRF token
            try
            {
                this.ValidateCsrfToken();
            }
            catch (CsrfValidationException)
            {
                return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
            }

            // Get the user who is logged in
            var user = userStore.FindByUserName(Context.CurrentUser.UserName);

            try
            {
                // Get the notification settings
                var notificationSettings = db.GetEmailNotificationSettings(user.UserId.ToString());
                if (notificationSettings == null)
                {
                    // A test send needs stored settings, so the user must save the notification
                    // form first. Without it the reply is JSON with a 400 status.
                    return Response.AsJson(new { success = false, message = "Notification settings not found." }, HttpStatusCode.OK).WithStatusCode(HttpStatusCode.BadRequest);
                }

                // Simulate a chamber status
                var statuses = new List<BsonDocument>
                {
                    new BsonDocument
                    {
                        { "_id", ObjectId.GenerateNewId() },
                        { "Name", "Test Chamber 1" },
                        { "CurrentStatus", new BsonDocument
                            {
                                { "DataValues", new BsonArray
                                    {
                                        new BsonArray { "Temperature", 25 }
                                    }
                                },
                                { "SetPoints", new BsonArray
                                    {
                                        new BsonArray { "Temperature", 22 }
                                    }
                                },
                                { "LightStatus", "ON" },
                                { "AlarmStatus", false }
                            }
                        }
                    }
                };

                // Sends the single made-up status document built above, with CurrentStatus holding
                // DataValues and SetPoints as arrays of name/value pairs plus LightStatus and
                // AlarmStatus, so the user's saved addresses and SMTP values are exercised without
                // real chamber data.
                emailNotificationService.SendNotification(user, notificationSettings, statuses, "TEST EMAIL");
                log.Info("Sent test notification email to " + user.UserName);
                return Response.AsJson(new { success = true }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error sending test notification email to user " + user.UserName);
                // The message joins the outer and inner exception text with " - ". Details repeats
                // the inner text on its own and is null when there is no inner exception.
                var errorDetails = new { 
                    success = false, 
                    message = ex.Message + (ex.InnerException != null ? " - " + ex.InnerException.Message : ""),
                    details = ex.InnerException?.Message
                };
                return Response.AsJson(errorDetails, HttpStatusCode.OK).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// User submitted the new password form.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic PostRecover(dynamic parameters)
        {
            // With email recovery switched off, every recovery route answers 404.
            if (WebToggles.UseEmailForPasswordRecovery)
            {
                // Validate the CSRF token
                try
                {
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
                }

                // Bind the model
                var model = this.Bind<ResetPasswordViewModel>();
                // Guid.TryParse's result is ignored. A failed parse leaves Guid.Empty, so the
                // check below sends malformed codes down the same failure path as unknown ones.
                var recoveryTokenGuid = new Guid();

                // Make sure the token is a valid GUID
                Guid.TryParse(model.Code, out recoveryTokenGuid);
                if (recoveryTokenGuid != Guid.Empty)
                {
                    // See if we can find the stored recovery token 
                    var userId = db.GetUserForResetToken(recoveryTokenGuid);

                    // This token is available
                    if (userId != null)
                    {
                        // Make sure the user still exists
                        var user = userStore.FindById(userId.ToString());
                        // Both fields must be non-blank and identical, compared with
                        // case-sensitive ordinal string equality. For example, "abc" and "ABC"
                        // lead to the failed view, and the token is kept.
                        if (user != null)
                        {
                            // Make sure the new password "works"
                            if (string.IsNullOrWhiteSpace(model.Password)
                                || string.IsNullOrWhiteSpace(model.ConfirmPassword)
                                || !model.Password.Equals(model.ConfirmPassword))
                                return View["Account/ResetPasswordFailed.cshtml"];

                            // Update the recover flag, change the user and send back confirmation
                            user.SetPassword(model.Password);
                            // The user is saved before the token is removed, so the link works
                            // only once. If UpdateUser throws, RemoveResetToken is not reached and
                            // the token stays usable.
                            userStore.UpdateUser(user);
                            db.RemoveResetToken(userId.Value);
                            return View["Account/ResetPasswordConfirmation.cshtml"];
                        }
                    }
                }

                // Every failed check (bad code, unknown token, deleted user) ends in this same
                // view, with no reason given.
                return View["Account/ResetPasswordFailed.cshtml"];
            }
            return HttpStatusCode.NotFound;
        }

        /// <summary>
        /// User clicked the email recovery link, this must be a valid resetGuid.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic GetRecover(dynamic parameters)
        {
            if (WebToggles.UseEmailForPasswordRecovery)
            {
                // Was a reset code provided?
                var resetCode = parameters.token;

                // Was it a URL friendly GUID?
                Guid recoveryTokenGuid = Guid.Empty;
                // parameters.token is dynamic, and a failed parse leaves the Guid empty, which
                // fails the check on the next line.
                Guid.TryParse(resetCode, out recoveryTokenGuid);
                if (recoveryTokenGuid != Guid.Empty)
                {
                    // See if the nonce is valid
                    var userId = db.GetUserForResetToken(recoveryTokenGuid);

                    // Well, it is available
                    if (userId != null)
                    {
                        // Also, make sure the user exists
                        var user = userStore.FindById(userId.ToString());
                        if (user != null)
                        {
                            // The token is re-checked here but not consumed. The code is handed to
                            // the form so that PostRecover, which binds Code, can check it again
                            // before changing anything.
                            var viewModel = new ResetPasswordViewModel { Code = recoveryTokenGuid.ToString() };
                            return View["Account/ResetPassword.cshtml", viewModel];
                        }
                    }
                }

                // Any failed check shows the same failed page as PostRecover does.
                return View["Account/ResetPasswordFailed.cshtml"];
            }
            return HttpStatusCode.NotFound;
        }

        /// <summary>
        /// User submitted an email address to start the password process.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic PostForgot(dynamic parameters)
        {
            if (WebToggles.UseEmailForPasswordRecovery)
            {
                // Validate the CSRF token
                try
                {
                    this.ValidateCsrfToken();
                }
                catch (CsrfValidationException)
                {
                    return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
                }

                var forgotModel = this.Bind<ForgotPasswordViewModel>();
                var user = userStore.FindByEmail(forgotModel.Email);
                // When no user has that address, nothing is stored or sent, but the same
                // confirmation view below is returned either way.
                if (user != null)
                {
                    // It was a valid email, generate a user validation token and send it in an email
                    var recoveryNonce = db.CreatePasswordResetToken(user.UserId);
                    // Builds the scheme from UseSsl, then ServerName, then /account/recover/ and
                    // the token, so the link lands on the route handled by GetRecover.
                    var url = string.Format("{0}{1}/account/recover/{2}", WebConfig.UseSsl ? "https://" : "http://", WebConfig.ServerName, recoveryNonce);

                    // The sender is the configured recovery address, and the HTML body shows the
                    // link both as its target and as its text.
                    var email = MailBuilder.Create()
                        .From(new MailAddress(WebConfig.PasswordRecoveryEmail))
                        .To(forgotModel.Email)
                        .Subject("ZenveRia Password Recovery")
                        .Html($"<p>Click here to reset your password: <a href=\"{url}\">{url}</a></p>")
                        .Build();

                    // A SendGrid Web client is created per request from the configured username
                    // and password.
                    var api = new SendGrid.Web(new NetworkCredential(WebConfig.SendGridUsername, WebConfig.SendGridPassword));

                    try
                    {
                        // Only InvalidApiRequestException is caught and logged, and the user still
                        // sees the confirmation. Any other exception from Deliver propagates out
                        // of the handler.
                        api.Deliver(email);
                    }
                    catch (Exceptions.InvalidApiRequestException ex)
                    {
                        log.Error(ex, "Failed to send the password recovery e-mail");
                    }
                }
                return View["Account/ForgotPasswordConfirmation.cshtml"];
            }
            return HttpStatusCode.NotFound;
        }

        /// <summary>
        /// User clicked the "request a new password" link.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic GetForgot(dynamic parameters)
        {
            if (WebToggles.UseEmailForPasswordRecovery)
            {
                // Starts the reset flow with an empty model; the form posts to PostForgot.
                return View["Account/ForgotPassword.cshtml", new ForgotPasswordViewModel()];
            }
            return HttpStatusCode.NotFound;
        }

        /// <summary>
        /// The user clicked the "Manage" button
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic GetManage(dynamic parameters)
        {
            // Make sure we are logged in
            if (Context.CurrentUser == null)
            {
                // A GET only reads data, so unlike the POST handlers no CSRF check is made here.
                return Response.AsRedirect("login/?returnUrl=/account/manage");
            }
            var user = userStore.FindByUserName(Context.CurrentUser.UserName);

            var viewModel = new ManageUserViewModel(Context)
            {
                EmailAddress = user.EmailAddress,
                FirstName = user.FirstName,
                LastName = user.LastName
            };

            // Get the notification settings
            var notificationSettings = db.GetEmailNotificationSettings(user.UserId.ToString());
            // Copies every stored setting into the form so a later save through
            // SaveNotificationSettings resubmits the current values.
            if (notificationSettings != null)
            {
                // Log what we're loading
                log.Debug("Loading notification settings from database: " + 
                    $"StatusUpdateFrequency={notificationSettings.StatusUpdateFrequency}, " +
                    $"NotificationsEnabled={notificationSettings.NotificationsEnabled}, " +
                    $"Email1={notificationSettings.NotificationEmail1}");
                
                viewModel.NotificationEmail1 = notificationSettings.NotificationEmail1;
                viewModel.NotificationEmail2 = notificationSettings.NotificationEmail2;
                viewModel.NotificationEmail3 = notificationSettings.NotificationEmail3;
                viewModel.NotificationEmail4 = notificationSettings.NotificationEmail4;
                viewModel.StatusUpdateFrequency = notificationSettings.StatusUpdateFrequency;
                viewModel.StatusNotificationsEnabled = notificationSettings.NotificationsEnabled;
                viewModel.AlarmNotificationFrequency = notificationSettings.AlarmNotificationFrequency;
                viewModel.InitialHour = notificationSettings.InitialHour;
                viewModel.MaxAlarmEmails = notificationSettings.MaxAlarmEmails;
                viewModel.SmtpPassword = notificationSettings.SmtpPassword;
                viewModel.SmtpUsername = notificationSettings.SmtpUsername;
                viewModel.SmtpHost = notificationSettings.SmtpHost;
                viewModel.SmtpPort = notificationSettings.SmtpPort;
                viewModel.MaxAlarmEmails = notificationSettings.MaxAlarmEmails;
            }
            else
            {
                // Default notification settings
                log.Debug("No notification settings found in database, using defaults");
                // These defaults match the ones SaveNotificationSettings falls back to when fields
                // are missing, so an untouched form saves the same values it showed.
                viewModel.StatusUpdateFrequency = NotificationSchedule.DailyMinutes;
                viewModel.AlarmNotificationFrequency = NotificationSchedule.HourlyMinutes;
                viewModel.StatusNotificationsEnabled = false;
                viewModel.InitialHour = 0;
                viewModel.SmtpHost = string.Empty;
                viewModel.SmtpPort = null;
                viewModel.MaxAlarmEmails = 0;
            }

            return View["Account/Manage.cshtml", viewModel];
        }

        /// <summary>
        /// The user clicked the "Save" button on the manage page
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic PostManage(dynamic parameters)
        {
            // Ensure the user is logged in
            if (Context.CurrentUser == null)
            {
                return Response.AsRedirect("login/?returnUrl=/account/manage");
            }

            // Bind fills the model from posted fields whose names match its properties.
            ManageUserViewModel managementModel = this.Bind();
            var user = userStore.FindByUserName(Context.CurrentUser.UserName);

            // Validate the CSRF token
            try
            {
                this.ValidateCsrfToken();
            }
            catch (CsrfValidationException)
            {
                return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
            }

            // Name and email are overwritten from the form whatever happens with the password
            // below.
            user.FirstName = managementModel.FirstName;
            user.LastName = managementModel.LastName;
            user.EmailAddress = managementModel.EmailAddress;
            string message = "Your information has been updated";

            // A missing old password becomes an empty string, so ValidatePassword always gets a
            // string. The new password is applied only when the old one validates against the
            // stored hash.
            var oldPassword = managementModel.OldPassword ?? string.Empty;
            // User could not supply old password, dont do a goddamn thing!
            if (PasswordHashManager.ValidatePassword(oldPassword, user.Password))
            {
                // User added a new password, try to apply it
                if (!string.IsNullOrWhiteSpace(managementModel.NewPassword) || !string.IsNullOrWhiteSpace(managementModel.ConfirmPassword))
                {
                    // The new password is applied when either field is non-blank and both are
                    // equal. "" and "x" give the mismatch message. If the old password is wrong,
                    // the message stays "Your information has been updated" even though no
                    // password changed.
                    if (managementModel.NewPassword == managementModel.ConfirmPassword)
                    {
                        user.SetPassword(managementModel.ConfirmPassword);
                        message = "Your password has been changed.";
                    }
                    else
                        message = "Passwords did not match.";
                }
            }

            // Saves the profile changes in every case, together with the new password when one was
            // set above.
            userStore.UpdateUser(user);
            
            // Create the view model
            ManageUserViewModel viewModel = new ManageUserViewModel(Context)
            {
                EmailAddress = user.EmailAddress,
                FirstName = user.FirstName,
                LastName = user.LastName,
                StatusMessage = message
            };
            // Notification settings are reloaded so the re-rendered page shows them next to the
            // profile fields.
            var notificationSettings = db.GetEmailNotificationSettings(user.UserId.ToString());
            if (notificationSettings != null)
            {
                viewModel.NotificationEmail1 = notificationSettings.NotificationEmail1;
                viewModel.NotificationEmail2 = notificationSettings.NotificationEmail2;
                viewModel.NotificationEmail3 = notificationSettings.NotificationEmail3;
                viewModel.NotificationEmail4 = notificationSettings.NotificationEmail4;
                viewModel.StatusUpdateFrequency = notificationSettings.StatusUpdateFrequency;
                viewModel.StatusNotificationsEnabled = notificationSettings.NotificationsEnabled;
                viewModel.AlarmNotificationFrequency = notificationSettings.AlarmNotificationFrequency;
                viewModel.InitialHour = notificationSettings.InitialHour;
                viewModel.MaxAlarmEmails = notificationSettings.MaxAlarmEmails;
                viewModel.SmtpPassword = notificationSettings.SmtpPassword;
                viewModel.SmtpUsername = notificationSettings.SmtpUsername;
                viewModel.SmtpHost = notificationSettings.SmtpHost;
                viewModel.SmtpPort = notificationSettings.SmtpPort;
                viewModel.MaxAlarmEmails = notificationSettings.MaxAlarmEmails;
            }
            else
            {
                // Default notification settings
                viewModel.StatusUpdateFrequency = NotificationSchedule.DailyMinutes;
                // When nothing is stored, the view gets the same frequency, enable and count
                // defaults as GetManage.
                viewModel.AlarmNotificationFrequency = NotificationSchedule.HourlyMinutes;
                viewModel.StatusNotificationsEnabled = false;
                viewModel.MaxAlarmEmails = 0;
                viewModel.InitialHour = 0;
            }

            return View["Account/Manage.cshtml", viewModel];
        }

        /// <summary>
        /// The user clicked the "Login" link.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic Login(dynamic parameters)
        {
            // Stays null unless an error code is in the query. ViewBag.FormMessage is only set
            // when it is non-empty.
            string formMessage = null;
            var viewModel = new LoginViewModel();

            // Was a returnUrl provided?  If so, add it as a hidden field
            string returnUrl = Context.Request.Query["returnUrl"];
            // The form action carries returnUrl, so the posted login request still has it in its
            // query string after the GET.
            string formAction = "/Account/Login";
            if (!string.IsNullOrEmpty(returnUrl))
                formAction = string.Format("{0}?returnUrl={1}", formAction, returnUrl);

            // Were there errors?
            string error = Context.Request.Query["error"];
            // Any non-empty error value shows the generic message. Only "disabled", which
            // LoginPost sends for a disabled account, changes the text and refills the username
            // from the query.
            if (!string.IsNullOrEmpty(error))
            {
                formMessage = "Invalid username and/or password.";
                if (error == "disabled")
                {
                    formMessage = "User account has been disabled.";
                    viewModel.UserName = Context.Request.Query["username"];
                }
            }

            // Populate the view model
            viewModel.EnableForgotPassword = WebToggles.UseEmailForPasswordRecovery;
            // The view reads the form's target from ViewBag rather than from the model.
            ViewBag.FormAction = formAction;
            if (!String.IsNullOrEmpty(formMessage)) ViewBag.FormMessage = formMessage;

            // All done
            return View["Account/Login.cshtml", viewModel];
        }

        /// <summary>
        /// The user clicked the "Login" button.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic LoginPost(dynamic parameters)
        {
            // Validate the CSRF token
            try
            {
                // Login is the only POST here checked for CSRF without a signed-in user, because
                // no one is signed in yet.
                this.ValidateCsrfToken();
            }
            catch (CsrfValidationException)
            {
                return Response.AsText("Csrf Token not valid.").WithStatusCode(HttpStatusCode.Forbidden);
            }

            // Load the view model from injected controls
            string userName = Request.Form.Username;
            // Read straight from the raw form fields rather than through model binding.
            string password = Request.Form.Password;

            // Validate the user and password
            var dbUser = userStore.ValidateUser(userName, password);

            // Let the user know they failed
            if (dbUser == null)
            {
                // GetRedirect resolves the ~ prefix against the application root. Login then shows
                // the generic invalid message for error=invalid.
                return Context.GetRedirect("~/account/login?error=invalid");
            }

            // Is the login enabled?
            var dbUserIdentity = dbUser as UserIdentity;
            // Only a UserIdentity carries the Enabled flag and UserId needed below. Any other
            // non-null result reaches the exception at the end.
            if (dbUserIdentity != null)
            {
                if (!dbUserIdentity.Enabled)
                {
                    // The posted username is escaped so it survives as one query value, and Login
                    // shows it again next to the disabled message.
                    return Context.GetRedirect("~/account/login?error=disabled&username=" + Uri.EscapeDataString((string)Request.Form.Username));
                }

                // See if we should set the expiration date a week in the future
                DateTime? cookieExpiry = null;
                // The RememberMe checkbox is sent only when ticked. Ticking it sets the cookie
                // expiry 7 days from now; otherwise the expiry stays null.
                if (Request.Form.RememberMe.HasValue) cookieExpiry = DateTime.Now.AddDays(7);

                // Good to go, so generate the cookie GUID and return it
                var sessionId = db.CreateUserSession(dbUserIdentity.UserId);
                // The session id from CreateUserSession is what LoginAndRedirect writes to the
                // auth cookie, and Logout later deletes that session by user id.
                return this.LoginAndRedirect(sessionId, cookieExpiry);
            }

            // Er, how did we get here?
            throw new ArgumentException("Invalid username or password");
        }

        /// <summary>
        /// The user requested a logout.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private dynamic Logout(dynamic parameters)
        {
            // Get the username from the context and remove it
            try
            {
                // With no signed-in user, or a user no longer in the store, this throws
                // NullReferenceException. The empty catch swallows it so the logout redirect below
                // still happens.
                var dbUser = userStore.FindByUserName(Context.CurrentUser.UserName);
                db.RemoveUserSession(dbUser.UserId);
            }
            // Whatever, guess you already logged out
            catch (NullReferenceException)
            {
            }

            // Clears the forms-auth cookie and sends the browser back to the login page.
            return this.LogoutAndRedirect("~/account/login");
        }
    }
}
