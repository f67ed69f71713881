/*
 * Sends mail with a subject and body from a sender to a recipient, optionally with cc, bcc and
 * attachment strings.
 */
using System;

namespace Swaf.Notification
{
  public interface INotification {
	void sendMail(String from, String to, String subject, String body);
	void sendMail(String from, String to, String cc, String bcc, String subject, String body);
	void sendMail(String from, String to, String cc, String bcc, String subject, String body, String[] attachments);
  }
}
