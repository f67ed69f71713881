using System;
using System.IO;
using System.Net.Mail;

namespace Swaf.Messaging
{
	/// <summary>
	/// Sends an EmailMessage through the SMTP server named by its HostName ("host" or "host:port").
	/// </summary>
	public class SmtpHelper
	{
		public void SendSmtpMessage(EmailMessage msg)
		{
			using (MailMessage mail = new MailMessage())
			{
				mail.From = new MailAddress(msg.From);
				// MailAddressCollection.Add splits on commas, so ';' separators are turned into
				// ','. ReplyTo is added as given.
				mail.To.Add(msg.To.Replace(';', ','));
				if (!String.IsNullOrEmpty(msg.Cc))
					mail.CC.Add(msg.Cc.Replace(';', ','));
				if (!String.IsNullOrEmpty(msg.Bcc))
					mail.Bcc.Add(msg.Bcc.Replace(';', ','));
				if (!String.IsNullOrEmpty(msg.ReplyTo))
					mail.ReplyToList.Add(msg.ReplyTo);
				mail.Subject = msg.Subject;
				mail.Body = msg.Body;
				// Both are matched ignoring case. Anything other than HTML or HIGH gives plain
				// text and normal priority.
				mail.IsBodyHtml = String.Compare(msg.Format, "HTML", true) == 0;
				mail.Priority = String.Compare(msg.Priority, "HIGH", true) == 0 ? MailPriority.High : MailPriority.Normal;
				foreach (IMessageAttachment att in msg.Attachments)
				{
					if (att.Data != null)
						mail.Attachments.Add(new Attachment(new MemoryStream(att.Data), att.Name));
					else
						mail.Attachments.Add(new Attachment(att.Path));
				}

				// For example, "mail.local:2525" uses port 2525, while a bare host uses
				// SmtpClient's default port. A non-numeric port throws FormatException.
				string[] host = msg.HostName.Split(':');
				SmtpClient client = host.Length > 1 ? new SmtpClient(host[0], int.Parse(host[1])) : new SmtpClient(host[0]);
				client.Send(mail);
			}
		}
	}
}
