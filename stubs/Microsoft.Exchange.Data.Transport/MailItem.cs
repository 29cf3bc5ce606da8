// Stand-in for Exchange Server's transport API (Microsoft.Exchange.Data.Transport), which only the
// Exchange host has: just the members that the agent and its host call.
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
	// A message in the transport, made from its MIME stream
	public class MailItem
	{
		private byte[] m_arContent;
		private EmailMessage m_oMessage;

		public MailItem(Stream oMimeStream)
		{
			MemoryStream oms = new MemoryStream();

			oMimeStream.CopyTo(oms);
			_SetContent(oms.ToArray());

			FromAddress = new RoutingAddress(m_oMessage.From != null ? m_oMessage.From.SmtpAddress : "");
		}

		// MAIL FROM
		public RoutingAddress FromAddress { get; set; }

		public EmailMessage Message
		{
			get { return m_oMessage; }
		}

		public long MimeStreamLength
		{
			get { return m_arContent.Length; }
		}

		public Stream GetMimeReadStream()
		{
			return new MemoryStream(m_arContent, false);
		}

		// What is written replaces the content when the stream is closed
		public Stream GetMimeWriteStream()
		{
			return new MimeWriteStream(this);
		}

		private void _SetContent(byte[] arContent)
		{
			m_arContent = arContent;
			m_oMessage = new EmailMessage(MimeKit.MimeMessage.Load(new MemoryStream(arContent, false)));
		}

		private class MimeWriteStream : MemoryStream
		{
			private MailItem m_oItem;

			public MimeWriteStream(MailItem oItem)
			{
				m_oItem = oItem;
			}

			protected override void Dispose(bool disposing)
			{
				if (m_oItem != null)
				{
					m_oItem._SetContent(this.ToArray());
					m_oItem = null;
				}

				base.Dispose(disposing);
			}
		}
	}

	// An SMTP address of the envelope
	public struct RoutingAddress
	{
		/// <summary>
		/// Only the string is kept, unlike Exchange's RoutingAddress, which also splits and
		/// validates it.
		/// </summary>
		private string m_strAddress;

		public RoutingAddress(string strAddress)
		{
			m_strAddress = strAddress;
		}

		public override string ToString()
		{
			return m_strAddress;
		}
	}
}
