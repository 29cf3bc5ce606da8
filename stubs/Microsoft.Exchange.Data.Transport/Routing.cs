// Stand-in for Exchange Server's transport API (Microsoft.Exchange.Data.Transport.Routing), which only
// the Exchange host has: just the members that the agent and its host call.
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Microsoft.Exchange.Data.Transport.Routing
{
	public abstract class RoutingAgentFactory
	{
		public abstract RoutingAgent CreateAgent(SmtpServer server);
	}

	public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

	public abstract class RoutingAgent
	{
		protected event CategorizedMessageEventHandler OnCategorizedMessage;

		// The host raises OnCategorizedMessage for a message with this
		public void RaiseCategorizedMessage(MailItem oMailItem)
		{
			if (OnCategorizedMessage != null)
				OnCategorizedMessage(new CategorizedMessageEventSource(), new QueuedMessageEventArgs(oMailItem));
		}
	}

	/// <summary>
	/// Empty here; in Exchange it can defer, fork or delete the message.
	/// </summary>
	public class CategorizedMessageEventSource
	{
	}

	public class QueuedMessageEventArgs
	{
		public QueuedMessageEventArgs(MailItem oMailItem)
		{
			MailItem = oMailItem;
		}

		public MailItem MailItem { get; private set; }
	}
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
	// The server that hands the factory to its agents
	public class SmtpServer
	{
	}
}
