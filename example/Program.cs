/*
 * Runs each file path given on the command line through one routing agent, then writes the
 * resulting MIME beside the input as its name plus ".out.eml" and prints the envelope sender.
 */
using System;
using System.IO;
using EvveLix;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Example
{
	// Does the host's part: one agent, and OnCategorizedMessage for each .eml file
	class Program
	{
		static void Main(string[] args)
		{
			RoutingAgent oAgent = new DKSignerFactory().CreateAgent(new SmtpServer());

			foreach (string strFile in args)
			{
				MailItem oMailItem;

				using (FileStream fs = File.OpenRead(strFile))
					oMailItem = new MailItem(fs);

				// The output is read only after this event, so it reflects whatever the agent did
				// to the item.
				oAgent.RaiseCategorizedMessage(oMailItem);

				using (Stream ms = oMailItem.GetMimeReadStream())
				using (FileStream fs = File.Create(strFile + ".out.eml"))
					ms.CopyTo(fs);

				Console.WriteLine("{0}: MAIL FROM <{1}>", strFile, oMailItem.FromAddress);
			}
		}
	}
}
