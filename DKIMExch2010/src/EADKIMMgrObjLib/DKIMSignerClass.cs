/*
 * Signs outgoing mail with DKIM, using settings read once from an XML file beside the assembly:
 * domains with a selector and a PEM key file, and sender rules whose regular expressions pick
 * another signing address. A caller picks the domain in one of two ways. GetDKIMBySender stores a
 * domain in the instance, or SignContent is given a rule from GetRuleByHeader, in which case the
 * stored domain is ignored. SignContent hashes the relaxed body, builds the relaxed header block
 * from a fixed field list, signs it with RSA-SHA256 through BouncyCastle and returns a new byte
 * array that starts with the DKIM-Signature field. Failures give null plus a line in an in-memory
 * log, which DumpLog appends to a daily file under a lock shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using EvveLix;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace EADKIMMgrObjLib
{
	// DKIM signer (RFC 6376): rsa-sha256, relaxed/relaxed, with the settings of DKIMSettings.xml
	public class DKIMSignerClass
	{
		// Header fields to sign, in this order, when the message has them
		private static readonly string[] m_arSignHeader = { "From", "Sender", "Reply-To", "Subject", "Date", "To", "Cc",
			"Message-ID", "MIME-Version", "Content-Type", "Content-Transfer-Encoding" };

		/// <summary>
		/// Static, so appends from every instance in the process to the same daily file are
		/// serialized.
		/// </summary>
		private static object m_oLogLock = new object();

		private string m_strFolder;
		private int m_nLogLevel = 0;
		private List<Domain> m_arDomain = new List<Domain>();
		private List<SenderRule> m_arRule = new List<SenderRule>();
		private StringBuilder m_sbLog = new StringBuilder();
		/// <summary>
		/// Null until GetDKIMBySender runs; SignContent called without a rule signs with whatever
		/// this holds, so that call must come first.
		/// </summary>
		private Domain m_oDomain = null;

		public string RcptList { get; set; }

		// Reads DKIMSettings.xml in the folder of this assembly
		public DKIMSignerClass()
		{
			// Settings, key files and the log folder are all resolved against the folder of the
			// loaded assembly.
			m_strFolder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(DKIMSignerClass)).Location);

			XmlDocument oDoc = new XmlDocument();
			// A missing or malformed file throws here, so no instance exists without settings.
			oDoc.Load(Path.Combine(m_strFolder, "DKIMSettings.xml"));

			// A missing or non-numeric attribute leaves the level at 0, because TryParse writes 0
			// on failure.
			int.TryParse(oDoc.DocumentElement.GetAttribute("LogLevel"), out m_nLogLevel);

			foreach (XmlElement oNode in oDoc.DocumentElement.SelectNodes("Domain"))
			{
				Domain oDomain = new Domain();
				oDomain.Name = oNode.GetAttribute("Name");
				oDomain.Selector = oNode.GetAttribute("Selector");
				oDomain.KeyFile = oNode.GetAttribute("KeyFile");
				m_arDomain.Add(oDomain);
			}

			foreach (XmlElement oNode in oDoc.DocumentElement.SelectNodes("SenderRule"))
			{
				SenderRule oRule = new SenderRule();
				oRule.Pattern = oNode.GetAttribute("Pattern");
				oRule.InsertSenderAddr = oNode.GetAttribute("InsertSenderAddr");
				// Only "true" in any letter case turns this on; a missing attribute gives "" and
				// so false.
				oRule.ChangeMailFrom = string.Compare(oNode.GetAttribute("ChangeMailFrom"), "true", true) == 0;
				m_arRule.Add(oRule);
			}
		}

		public int GetLogLevel()
		{
			return m_nLogLevel;
		}

		public void ClearLog()
		{
			m_sbLog.Length = 0;
		}

		public void AppendLog(string s)
		{
			m_sbLog.Append(s);
		}

		// Appends the log text to log/yyyyMMdd.log.txt in the folder of this assembly
		public void DumpLog()
		{
			if (m_sbLog.Length == 0)
				return;

			try
			{
				string strPath = Path.Combine(m_strFolder, "log");
				Directory.CreateDirectory(strPath);

				// The en-US culture keeps the Gregorian calendar, so the file name is always year,
				// month and day digits.
				strPath = Path.Combine(strPath, DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US")) + ".log.txt");

				// The buffer is not cleared here; a second call without ClearLog writes the same
				// text again.
				byte[] arTemp = Encoding.Default.GetBytes(m_sbLog.ToString());

				lock (m_oLogLock)
				{
					using (FileStream fs = new FileStream(strPath, FileMode.Append, FileAccess.Write))
						fs.Write(arTemp, 0, arTemp.Length);
				}
			}
			catch (Exception)
			{
			}
		}

		// The first rule whose Pattern matches the header text, else null
		public SenderRule GetRuleByHeader(string strHeader)
		{
			foreach (SenderRule oRule in m_arRule)
			{
				// Multiline lets ^ and $ match at every header line. For example,
				// ^From:.*@sales\.example\.com hits the From line even when it is not the first
				// line. Rules are tried in file order.
				if (Regex.IsMatch(strHeader, oRule.Pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline))
					return oRule;
			}

			return null;
		}

		// The Domain of the sender's domain, kept for SignContent
		public Domain GetDKIMBySender(string strSender)
		{
			m_oDomain = _GetDomain(strSender);
			return m_oDomain;
		}

		// Returns the message with a DKIM-Signature field before its first header field, or null
		public object SignContent(byte[] data, SenderRule oRule)
		{
			// A rule's InsertSenderAddr wins over the stored domain. A rule whose address has no @
			// or no matching Domain gives null and an error line.
			Domain oDomain = (oRule != null) ? _GetDomain(oRule.InsertSenderAddr) : m_oDomain;

			if (oDomain == null)
			{
				AppendLog("[Error] - No DKIM domain to sign with\r\n");
				return null;
			}

			AsymmetricKeyParameter oKey;

			try
			{
				// Path.Combine returns KeyFile unchanged when it is absolute.
				using (StreamReader oReader = new StreamReader(Path.Combine(m_strFolder, oDomain.KeyFile)))
				{
					object oPem = new PemReader(oReader).ReadObject();
					// A traditional RSA PEM block is read as a key pair and a PKCS#8 block as a
					// bare key. Any other object fails the cast and ends in the catch below.
					oKey = (oPem is AsymmetricCipherKeyPair) ? ((AsymmetricCipherKeyPair)oPem).Private : (AsymmetricKeyParameter)oPem;
				}

				if (oKey == null || !oKey.IsPrivate)
					throw new InvalidDataException("no private key");
			}
			catch (Exception ex)
			{
				AppendLog(string.Format("[Error] - Can't read key file {0}: {1}\r\n", oDomain.KeyFile, ex.Message));
				return null;
			}

			// Body
			BufferPtr pBody = ((BufferPtr)data).IndexOfEndDCRLF();
			byte[] arBodyHash;

			using (SHA256 oSha = SHA256.Create())
				arBodyHash = oSha.ComputeHash(_RelaxBody(data, (pBody == null) ? data.Length : pBody.Index));

			// Header fields
			StringBuilder sbHeader = new StringBuilder();
			StringBuilder sbNames = new StringBuilder();

			// Fields go in this array's order, not the message's, and absent ones are skipped:
			// From, Subject and To give h=from:subject:to.
			foreach (string strName in m_arSignHeader)
			{
				string strValue = "";
				int iStart = 0;
				int iEnd = 0;

				if (Utilites.ParseItem(data, strName, ref strValue, ref iStart, ref iEnd))
				{
					sbHeader.Append(_RelaxHeader(strName, strValue) + "\r\n");
					sbNames.Append((sbNames.Length > 0 ? ":" : "") + strName.ToLower());
				}
			}

			// b= stays empty: RFC 6376 signs the field with an empty b value, and the signature is
			// appended afterwards.
			string strSignature = string.Format("v=1; a=rsa-sha256; c=relaxed/relaxed; d={0}; s={1};\r\n\th={2};\r\n\tbh={3};\r\n\tb=",
				oDomain.Name, oDomain.Selector, sbNames, Convert.ToBase64String(arBodyHash));

			// Relaxing strips the CRLF-TAB folds of strSignature, so the verifier's unfolded field
			// matches. No CRLF follows this last field in the signed data.
			sbHeader.Append(_RelaxHeader("DKIM-Signature", strSignature));

			ISigner oRsa = SignerUtilities.GetSigner("SHA-256withRSA");
			byte[] arHeader = Encoding.Default.GetBytes(sbHeader.ToString());

			oRsa.Init(true, oKey);
			oRsa.BlockUpdate(arHeader, 0, arHeader.Length);

			byte[] arSign = Utilites.EncodeBase64(oRsa.GenerateSignature(), Utilites.WrapLineAt, Utilites.CRLFTAB);

			// TrimEnd drops any whitespace the encoder leaves after the last chunk, so the field
			// ends with exactly one CRLF.
			strSignature = "DKIM-Signature: " + strSignature + Encoding.ASCII.GetString(arSign).TrimEnd() + "\r\n";

			byte[] arField = Encoding.Default.GetBytes(strSignature);
			// A new array is built and the input bytes are left as they were; the field is placed
			// before the first header field.
			byte[] arSigned = new byte[arField.Length + data.Length];

			Buffer.BlockCopy(arField, 0, arSigned, 0, arField.Length);
			Buffer.BlockCopy(data, 0, arSigned, arField.Length, data.Length);

			return arSigned;
		}

		private Domain _GetDomain(string strAddress)
		{
			int iPos = strAddress.LastIndexOf('@');

			if (iPos == -1)
				return null;

			string strDomain = strAddress.Substring(iPos + 1);

			return m_arDomain.Find(delegate(Domain oDomain) { return string.Compare(oDomain.Name, strDomain, true) == 0; });
		}

		// Relaxed header canonicalization (RFC 6376 3.4.2), without the CRLF
		private static string _RelaxHeader(string strName, string strValue)
		{
			// CR and LF are removed to unfold, and runs of spaces and tabs become one space.
			// "Folded\t and\r\n\t spaced" becomes "Folded and spaced".
			strValue = Regex.Replace(strValue.Replace("\r", "").Replace("\n", ""), "[ \t]+", " ");

			return strName.ToLower() + ":" + strValue;
		}

		// Relaxed body canonicalization (RFC 6376 3.4.4) of the body that starts at iStart
		private static byte[] _RelaxBody(byte[] data, int iStart)
		{
			// Trace: "Runs  of\t\tspaces \t\r\n  leading\r\n\r\n\r\ntext \r\n\r\n \t\r\n\r\n"
			// yields "Runs of spaces\r\n leading\r\n\r\n\r\ntext\r\n". The trailing empty lines
			// are dropped.
			MemoryStream oms = new MemoryStream();
			int cbEmpty = 0;
			int i = iStart;

			while (i < data.Length)
			{
				bool bSpace = false;
				bool bEmpty = true;

				for (; i < data.Length && data[i] != '\r' && data[i] != '\n'; i++)
				{
					if (data[i] == ' ' || data[i] == '\t')
					{
						bSpace = true;
						continue;
					}

					// Empty lines are written only when a line with text follows
					for (; bEmpty && cbEmpty > 0; cbEmpty--)
						oms.Write(new byte[] { 13, 10 }, 0, 2);

					// A pending run of whitespace is written only when a non-space byte follows,
					// so whitespace at the end of a line is never written.
					if (bSpace)
						oms.WriteByte((byte)' ');

					oms.WriteByte(data[i]);
					bSpace = false;
					bEmpty = false;
				}

				// Lines holding only spaces or tabs count as empty. Empty lines still counted when
				// the data ends are never written.
				if (bEmpty)
					cbEmpty++;
				else
					oms.Write(new byte[] { 13, 10 }, 0, 2);

				// A lone CR, a lone LF or a CRLF each end one line.
				if (i < data.Length && data[i] == '\r')
					i++;

				if (i < data.Length && data[i] == '\n')
					i++;
			}

			return oms.ToArray();
		}
	}
}
