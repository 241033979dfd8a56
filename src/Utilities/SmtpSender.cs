/*
 * Builds one mail from Sender, Subject, Body and every address in MailList, and sends it through
 * the SMTP server given at construction. PostAddress pairs a display name with an address.
 * Failures are not thrown; they end up in Status.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace AlmeZo.CALLEDOR.Utilities
{
    public class PostAddress
    {
        public PostAddress(string displayName, string address)
        {
            DisplayName = displayName;
            Address = address;
        }

        public string DisplayName { get; private set; }
        public string Address { get; private set; }
    }

    /// <summary>One mail to every address of MailList through an SMTP server; Status is "DONE" or why it failed.</summary>
    public class SmtpSender
    {
        private readonly string m_server;
        private readonly int m_port;

        public SmtpSender(string server, int port)
        {
            m_server = server;
            m_port = port;
            MailList = new List<PostAddress>();
            // Status stays empty until Send runs, so an empty value means no send was tried.
            Status = string.Empty;
        }

        public PostAddress Sender { get; set; }
        public List<PostAddress> MailList { get; private set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Status { get; private set; }

        public void Send()
        {
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient(m_server, m_port))
                {
                    // Sender must be set before Send. A null Sender, a malformed address or an
                    // empty MailList ends in the catch, which leaves the exception's message in
                    // Status.
                    message.From = new MailAddress(Sender.Address, Sender.DisplayName);
                    foreach (PostAddress to in MailList) message.To.Add(new MailAddress(to.Address, to.DisplayName));
                    message.Subject = Subject;
                    message.Body = Body;
                    client.Send(message);
                }
                // "DONE" is set only after client.Send returns, so any earlier failure skips it.
                Status = "DONE";
            }
            catch (Exception e)
            {
                Status = e.Message;
            }
        }
    }
}
