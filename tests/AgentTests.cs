/*
 * Tests drive each message end to end. Settings rewrites the XML file and deletes today's log, Run
 * raises the categorized-message event on a new agent, and Content reads back what the agent left.
 * Verify checks the result with MimeKit's DkimVerifier, whose KeyLocator takes the public key from
 * the same PEM file the signer reads. A pass therefore means MimeKit's own canonicalization agrees
 * with the signer's. All tests share the settings file and the log, so they assume one test runs
 * at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvveLix;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Xunit;

namespace DKIMExch2010.Tests
{
	// Each message goes through DKSignerFactory and the Exchange stand-in, as the example host does
	public class AgentTests
	{
		/// <summary>
		/// The key file must lie beside the test assembly, where the signer and KeyLocator both
		/// read it.
		/// </summary>
		private const string Domain = "<Domain Name=\"example.com\" Selector=\"s1\" KeyFile=\"example.com.pem\" />";

		/// <summary>
		/// Six header fields, all in the signer's list, so h= reads
		/// from:subject:date:to:mime-version:content-type.
		/// </summary>
		private const string Message = "From: \"Alice\" <alice@example.com>\r\nTo: bob@example.org\r\nSubject: Hello\r\n" +
			"Date: Thu, 10 Dec 2026 10:00:00 +0000\r\nMIME-Version: 1.0\r\nContent-Type: text/plain\r\n\r\nHello Bob,\r\n\r\nAlice\r\n";

		private static readonly string Folder = Path.GetDirectoryName(typeof(DKSignerFactory).Assembly.Location);
		/// <summary>
		/// Built the same way as the path in DumpLog, so the log tests read the file the signer
		/// appends to.
		/// </summary>
		private static readonly string LogFile = Path.Combine(Folder, "log", DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US")) + ".log.txt");

		[Fact]
		public void SignsMailOfConfiguredDomain()
		{
			Settings("1", Domain);
			MailItem oItem = Run(Message);
			string strSigned = Content(oItem);
			Assert.True(Verify(strSigned));
			Assert.Contains("d=example.com; s=s1;", strSigned);
			// The leading CRLF is the end of the prepended field; the original bytes follow
			// unchanged.
			Assert.EndsWith("\r\n" + Message, strSigned);
			// With no rule, the envelope sender stays the From address the MailItem took.
			Assert.Equal("alice@example.com", oItem.FromAddress.ToString());
		}

		[Fact]
		public void RelaxedCanonicalizationVerifies()
		{
			Settings("1", Domain);
			// Extra spaces after the Subject colon, a folded To with a trailing space, and a body
			// with whitespace runs, whitespace-only lines and trailing empty lines: each must
			// canonicalize as a verifier does.
			string strMessage = "From: alice@example.com\r\nSubject:  Folded\t and\r\n\t spaced  \r\nTo: bob@example.org, \r\n carol@example.org\r\n\r\n" +
				"Runs  of\t\tspaces \t\r\n  leading\r\n\r\n\r\ntext \r\n\r\n \t\r\n\r\n";
			string strSigned = Content(Run(strMessage));

			Assert.True(Verify(strSigned));
			Assert.Contains("h=from:subject:to;", strSigned);
		}

		[Fact]
		public void SenderRuleSignsForInsertedSender()
		{
			// The sender's subdomain has no Domain entry, so only the rule can get the message
			// signed, with d= taken from InsertSenderAddr.
			string strMessage = Message.Replace("alice@example.com", "sam@sales.example.com");

			foreach (bool bChange in new[] { true, false })
			{
				Settings("1", Domain + "<SenderRule Pattern=\"^From:.*@sales\\.example\\.com\" InsertSenderAddr=\"bounce@example.com\" ChangeMailFrom=\"" + (bChange ? "true" : "false") + "\" />");
				MailItem oItem = Run(strMessage);
				string strSigned = Content(oItem);

				Assert.True(Verify(strSigned));
				Assert.Contains("d=example.com; s=s1;", strSigned);
				// ChangeMailFrom true rewrites the envelope sender to InsertSenderAddr; false
				// keeps the From address.
				Assert.Equal(bChange ? "bounce@example.com" : "sam@sales.example.com", oItem.FromAddress.ToString());
			}
		}

		[Fact]
		public void SystemAndTnefMessagesAreNotSigned()
		{
			Settings("1", Domain);
			string strReport = "From: alice@example.com\r\nTo: bob@example.org\r\nMIME-Version: 1.0\r\nContent-Type: multipart/report; report-type=delivery-status; boundary=\"b\"\r\n\r\n" +
				"--b\r\nContent-Type: text/plain\r\n\r\nNot delivered\r\n--b\r\nContent-Type: message/delivery-status\r\n\r\nReporting-MTA: dns; example.com\r\n\r\nFinal-Recipient: rfc822; x@example.org\r\nAction: failed\r\nStatus: 5.0.0\r\n\r\n--b--\r\n";
			string strTnef = "From: alice@example.com\r\nTo: bob@example.org\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
				"--b\r\nContent-Type: text/plain\r\n\r\nHello\r\n--b\r\nContent-Type: application/ms-tnef\r\nContent-Transfer-Encoding: base64\r\n\r\neJ8+IgAA\r\n--b--\r\n";

			// A multipart/report counts as a system message and a message with an ms-tnef part has
			// a TnefPart; each must come back byte for byte.
			Assert.Equal(strReport, Content(Run(strReport)));
			Assert.Equal(strTnef, Content(Run(strTnef)));
		}

		[Fact]
		public void SenderWithoutDomainEntryIsNotSigned()
		{
			Settings("1", Domain);
			string strMessage = Message.Replace("alice@example.com", "alice@example.net");

			// No Domain matches the sender's domain, so the message passes unsigned.
			Assert.Equal(strMessage, Content(Run(strMessage)));
		}

		[Fact]
		public void LogHoldsStatusLinesAndErrors()
		{
			Settings("1", Domain);
			Run(Message);
			string strLog = File.ReadAllText(LogFile);
			Assert.Contains("[Status] - Sender/From: alice@example.com", strLog);
			Assert.Contains("[Status] - Start to sign message", strLog);

			// A key file that can't be read: unsigned, and the error logged even at LogLevel 0
			Settings("0", "<Domain Name=\"example.com\" Selector=\"s1\" KeyFile=\"missing.pem\" />");
			Assert.Equal(Message, Content(Run(Message)));
			strLog = File.ReadAllText(LogFile);
			Assert.Contains("[Error] - Can't read key file missing.pem", strLog);
			// Settings deleted the earlier log, so this checks only the run at level 0.
			Assert.DoesNotContain("[Status]", strLog);

			// No settings: no signer can be made, and DKSigner writes the error itself
			Settings("1", Domain);
			// Without the file the signer's constructor throws on load.
			File.Delete(Path.Combine(Folder, "DKIMSettings.xml"));
			Assert.Equal(Message, Content(Run(Message)));
			Assert.Contains("[Error] - ", File.ReadAllText(LogFile));
		}

		[Fact]
		public void HexAndUUCodingTakeAnyInput()
		{
			// Characters above 0x7FFF, as in a computer name of CJK characters
			Assert.Equal("pc9f8d", Utilites.EncodeHex("pc\u9F8D"));

			// UU data that ends with a line feed
			byte[] arData = Encoding.ASCII.GetBytes("#0V%T\n");
			byte[] arDecoded = new byte[6];
			Utilites.DecodeUU(arData, 0, arData.Length, ref arDecoded);
			Assert.Equal("Cat", Encoding.ASCII.GetString(arDecoded, 0, 3));
		}

		// Writes DKIMSettings.xml beside the agent and starts a new log
		private static void Settings(string strLogLevel, string strEntries)
		{
			// Deleting the log makes every log assertion see only lines from this test.
			File.WriteAllText(Path.Combine(Folder, "DKIMSettings.xml"), "<DKIMSettings LogLevel=\"" + strLogLevel + "\">" + strEntries + "</DKIMSettings>");

			if (File.Exists(LogFile))
				File.Delete(LogFile);
		}

		private static MailItem Run(string strMessage)
		{
			MailItem oItem = new MailItem(new MemoryStream(Encoding.ASCII.GetBytes(strMessage)));
			// A new agent is made for every message; the stub raises the event synchronously, so
			// the MailItem holds the result on return.
			RoutingAgent oAgent = new DKSignerFactory().CreateAgent(new SmtpServer());

			oAgent.RaiseCategorizedMessage(oItem);
			return oItem;
		}

		private static string Content(MailItem oItem)
		{
			// ASCII matches the encoding Run used, so the text compares byte for byte.
			using (StreamReader oReader = new StreamReader(oItem.GetMimeReadStream(), Encoding.ASCII))
				return oReader.ReadToEnd();
		}

		private static bool Verify(string strMessage)
		{
			MimeMessage oMessage = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(strMessage)));
			// IndexOf gives -1 when no DKIM-Signature exists, and the indexer then throws, so an
			// unsigned message fails with an exception rather than false.
			Header oSignature = oMessage.Headers[oMessage.Headers.IndexOf(HeaderId.DkimSignature)];

			return new DkimVerifier(new KeyLocator()).Verify(oMessage, oSignature);
		}

		// The public half of the example key, for s1._domainkey.example.com
		private class KeyLocator : IDkimPublicKeyLocator
		{
			public AsymmetricKeyParameter LocatePublicKey(string methods, string domain, string selector, CancellationToken cancellationToken = default(CancellationToken))
			{
				// Checks that the d= and s= values the verifier asks for are the configured ones.
				Assert.Equal("example.com/s1", domain + "/" + selector);

				using (StreamReader oReader = new StreamReader(Path.Combine(Folder, "example.com.pem")))
				{
					// The cast needs the PEM to hold a bare key, as an unencrypted PKCS#8 block
					// gives; the signer also accepts a key pair.
					RsaPrivateCrtKeyParameters oKey = (RsaPrivateCrtKeyParameters)new PemReader(oReader).ReadObject();
					return new RsaKeyParameters(false, oKey.Modulus, oKey.PublicExponent);
				}
			}

			public Task<AsymmetricKeyParameter> LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken cancellationToken = default(CancellationToken))
			{
				return Task.FromResult(LocatePublicKey(methods, domain, selector, cancellationToken));
			}
		}
	}
}
