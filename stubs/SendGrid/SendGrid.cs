// Stand-in for the SendGrid 6.x API (not served here): MailBuilder builds a SendGridMessage and
// SendGrid.Web.Deliver sends it over SMTP to the app settings SendGrid.SmtpHost (default 127.0.0.1) and
// SendGrid.SmtpPort (default 2525). The credentials given to Web are SendGrid's, so they are not sent.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Net.Mail;

namespace SendGrid
{
    public class SendGridMessage
    {
        public MailAddress From { get; set; }

        public List<MailAddress> To { get; } = new List<MailAddress>();

        public string Subject { get; set; }

        public string Html { get; set; }
    }

    public class MailBuilder
    {
        private readonly SendGridMessage message = new SendGridMessage();

        public static MailBuilder Create()
        {
            return new MailBuilder();
        }

        public MailBuilder From(MailAddress address)
        {
            message.From = address;
            return this;
        }

        public MailBuilder To(string address)
        {
            message.To.Add(new MailAddress(address));
            return this;
        }

        public MailBuilder Subject(string subject)
        {
            message.Subject = subject;
            return this;
        }

        public MailBuilder Html(string html)
        {
            message.Html = html;
            return this;
        }

        public SendGridMessage Build()
        {
            return message;
        }
    }

    public class Web
    {
        public Web(NetworkCredential credentials)
        {
            // SendGrid's account: meaningless to the SMTP server the mail goes to instead.
        }

        /// <summary>Sends over SMTP; a recipient the server refuses gives InvalidApiRequestException, as a refused API call would.</summary>
        public void Deliver(SendGridMessage message)
        {
            var host = ConfigurationManager.AppSettings["SendGrid.SmtpHost"];
            var portSetting = ConfigurationManager.AppSettings["SendGrid.SmtpPort"];
            int port;
            if (!int.TryParse(portSetting, NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                port = 2525;
            }

            using (var mail = new MailMessage())
            using (var client = new SmtpClient(string.IsNullOrEmpty(host) ? "127.0.0.1" : host, port))
            {
                mail.From = message.From;
                foreach (var to in message.To)
                {
                    mail.To.Add(to);
                }
                mail.Subject = message.Subject;
                mail.Body = message.Html;
                mail.IsBodyHtml = true;
                try
                {
                    client.Send(mail);
                }
                catch (SmtpFailedRecipientException e)
                {
                    throw new Exceptions.InvalidApiRequestException(e.Message, e);
                }
            }
        }
    }
}

namespace Exceptions
{
    /// <summary>SendGrid 6.x's exception for a refused request (top-level namespace Exceptions, as the callers name it).</summary>
    public class InvalidApiRequestException : Exception
    {
        public InvalidApiRequestException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
