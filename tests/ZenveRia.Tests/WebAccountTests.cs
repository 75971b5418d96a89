using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PasswordHashTool;
using Xunit;
using ZenveRia.Core.Data;
using ZenveRia.Core.Web.Services.Authentication;

namespace ZenveRia.Tests
{
    [Collection("Web")]
    public class WebAccountTests
    {
        private readonly WebFixture web;
        private readonly DataStore store;

        public WebAccountTests(WebFixture web)
        {
            this.web = web;
            store = web.NewDataStore();
        }

        // A new user with the password "secret", and a visitor signed in as them
        private async Task<(HttpClient, UserIdentity)> NewUser()
        {
            string name = "u" + Guid.NewGuid().ToString("N");
            var user = new UserIdentity(name, PasswordHashManager.CreateHash("secret")) { EmailAddress = name + "@example.test" };
            user.AddClaim("user");
            new UserStore(store).AddUser(user);
            HttpClient visitor = web.NewVisitor();
            await WebFixture.SignIn(visitor, name, "secret");
            return (visitor, user);
        }

        [Fact]
        public async Task TheProfileAndPasswordAreChanged()
        {
            var (visitor, user) = await NewUser();

            HttpResponseMessage answer = await WebFixture.PostForm(visitor, "/account/Manage", new()
            {
                ["FirstName"] = "Ada", ["LastName"] = "Lovelace", ["EmailAddress"] = user.EmailAddress,
                ["OldPassword"] = "secret", ["NewPassword"] = "changed", ["ConfirmPassword"] = "changed"
            });
            string page = await answer.Content.ReadAsStringAsync();
            Assert.Contains("Your password has been changed.", page);
            Assert.Contains("value=\"Lovelace\"", page);
            Assert.Equal("/", await WebFixture.SignIn(web.NewVisitor(), user.UserName, "changed"));
        }

        [Fact]
        public async Task NotificationSettingsAreSavedAndShownAgain()
        {
            var (visitor, user) = await NewUser();

            await WebFixture.PostForm(visitor, "/account/SaveNotificationSettings", new()
            {
                ["NotificationEmail1"] = user.EmailAddress, ["StatusNotificationsEnabled"] = "on", ["StatusUpdateFrequency"] = "10080",
                ["InitialHour"] = "7", ["AlarmNotificationFrequency"] = "30", ["MaxAlarmEmails"] = "3",
                ["SmtpHost"] = "127.0.0.1", ["SmtpPort"] = WebFixture.FreePort().ToString()
            });
            string page = await visitor.GetStringAsync("/account/Manage");
            Assert.Contains($"name=\"NotificationEmail1\" value=\"{user.EmailAddress}\"", page);
            Assert.Contains("name=\"StatusNotificationsEnabled\" checked=\"checked\"", page);
            Assert.Contains("<option value=\"10080\" selected=\"selected\">", page);
            Assert.Contains("name=\"InitialHour\" min=\"0\" max=\"23\" value=\"7\"", page);
            Assert.Contains("name=\"MaxAlarmEmails\" min=\"0\" value=\"3\"", page);
        }

        [Fact]
        public async Task ATestEmailArrives()
        {
            var (visitor, user) = await NewUser();
            int port = WebFixture.FreePort();
            store.SaveEmailNotificationSettings(new EmailNotificationSettings
            {
                UserId = user.UserId.ToString(), NotificationEmail1 = user.EmailAddress, SmtpHost = "127.0.0.1", SmtpPort = port
            });

            using var smtp = new SmtpListener(port);
            HttpResponseMessage answer = await WebFixture.PostForm(visitor, "/account/SendTestEmail", new());
            Assert.Contains("\"success\":true", await answer.Content.ReadAsStringAsync());
            Assert.True(smtp.Messages.TryTake(out string mail, TimeSpan.FromSeconds(10)));
            Assert.Contains("Subject: ZenveRia TEST EMAIL: " + user.UserName, mail);
        }

        [Fact]
        public async Task AlarmEmailCountsAreReset()
        {
            var (visitor, _) = await NewUser();
            Chamber chamber = store.AddChamber("CUST01", "A" + Guid.NewGuid().ToString("N"));
            store.UpdateChamberAlarmEmailsSent(chamber.Id.ToString(), 3);

            HttpResponseMessage answer = await WebFixture.PostForm(visitor, "/account/ResetAlarmEmails", new());
            Assert.Contains("Alarm emails reset successfully!", await answer.Content.ReadAsStringAsync());
            Assert.Equal(0, store.GetChamber(chamber.Id.ToString()).CurrentStatus.AlarmEmailsSent);
        }

        [Fact]
        public async Task AForgottenPasswordIsSetFromTheMailedLink()
        {
            var (_, user) = await NewUser();
            HttpClient visitor = web.NewVisitor();
            string mail;
            using (var smtp = new SmtpListener(web.SmtpPort))
            {
                await WebFixture.PostForm(visitor, "/account/Forgot", new() { ["Email"] = user.EmailAddress });
                Assert.True(smtp.Messages.TryTake(out mail, TimeSpan.FromSeconds(10)));
            }
            Assert.Contains(user.EmailAddress, mail);

            string token = Regex.Match(Regex.Replace(mail, "=\r?\n", ""), "/account/recover/([0-9a-f-]{36})").Groups[1].Value;
            Assert.Contains($"value=\"{token}\"", await visitor.GetStringAsync("/account/recover/" + token));
            HttpResponseMessage answer = await WebFixture.PostForm(visitor, "/account/Recover", new()
            {
                ["Code"] = token, ["Password"] = "recovered", ["ConfirmPassword"] = "recovered"
            });
            Assert.Contains("Password changed", await answer.Content.ReadAsStringAsync());
            Assert.Equal("/", await WebFixture.SignIn(web.NewVisitor(), user.UserName, "recovered"));
        }
    }
}
