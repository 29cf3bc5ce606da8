// Stand-in for Exchange Server's transport API (Microsoft.Exchange.Data.Transport.Email), which only
// the Exchange host has: just the members that the agent calls, read from the message with MimeKit.
using System.Collections.ObjectModel;
using System.Linq;
using MimeKit;

namespace Microsoft.Exchange.Data.Transport.Email
{
	public class EmailMessage
	{
		public EmailMessage(MimeMessage oMessage)
		{
			From = EmailRecipient.Create(oMessage.From.Mailboxes.FirstOrDefault());
			Sender = EmailRecipient.Create(oMessage.Sender);
			To = new EmailRecipientCollection(oMessage.To);
			Cc = new EmailRecipientCollection(oMessage.Cc);
			Bcc = new EmailRecipientCollection(oMessage.Bcc);
			Subject = oMessage.Subject;

			// A delivery or read report
			IsSystemMessage = oMessage.Body != null && oMessage.Body.ContentType.IsMimeType("multipart", "report");
			TnefPart = oMessage.BodyParts.OfType<MimePart>().FirstOrDefault(p => p.ContentType.IsMimeType("application", "ms-tnef"));
		}

		public bool IsSystemMessage { get; private set; }
		public MimePart TnefPart { get; private set; }
		public EmailRecipient From { get; private set; }
		public EmailRecipient Sender { get; private set; }
		public string Subject { get; private set; }
		public EmailRecipientCollection To { get; private set; }
		public EmailRecipientCollection Cc { get; private set; }
		public EmailRecipientCollection Bcc { get; private set; }
	}

	public class EmailRecipient
	{
		public string DisplayName { get; private set; }
		public string SmtpAddress { get; private set; }

		internal static EmailRecipient Create(MailboxAddress oMailbox)
		{
			if (oMailbox == null)
				return null;

			return new EmailRecipient { DisplayName = oMailbox.Name, SmtpAddress = oMailbox.Address };
		}
	}

	/// <summary>
	/// Read-only here and filled once from the parsed message; Exchange's collection also lets an
	/// agent add and remove recipients.
	/// </summary>
	public class EmailRecipientCollection : ReadOnlyCollection<EmailRecipient>
	{
		internal EmailRecipientCollection(InternetAddressList oList)
			: base(oList.Mailboxes.Select(EmailRecipient.Create).ToList())
		{
		}
	}
}
