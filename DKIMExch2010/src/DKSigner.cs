/*
 * Signs outgoing mail as an Exchange transport routing agent. The factory hands each agent it
 * creates one shared SignerCache, a small lock-guarded pool of DKIMSignerClass objects, so
 * concurrent messages borrow a signer and give it back. On each categorized message the agent
 * skips system, oversized and TNEF messages, builds a plain header block from From, Subject, To
 * and Cc, and asks the signer for a sender rule or a domain for the sender address. If either is
 * found it reads the whole MIME stream, passes it to SignContent and, when bytes come back, writes
 * them over the message's MIME content. Logging goes through the signer's own log, or a dated file
 * beside the assembly when there is no signer.
 */
using System;
using Microsoft.Exchange.Data.Transport;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using System.Security.Cryptography;
using EADKIMMgrObjLib;
using System.Globalization;

namespace EvveLix
{
    public sealed class DKSignerFactory : RoutingAgentFactory
    {
        /// <summary>
        /// One pool per factory, shared by every agent it creates, so signers are reused across
        /// messages.
        /// </summary>
        private SignerCache m_oSignerCache = new SignerCache();

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            DKSigner oDKSigner;

            oDKSigner = new DKSigner();
            // Replaces the agent's own default cache with the shared one; without this each agent
            // would pool only its own signers.
            oDKSigner.m_oSignerCache = this.m_oSignerCache;

            return oDKSigner;
        }
    }

    public class SignerCache
    {
        private DKIMSignerClass[] m_arSigner;
        /// <summary>
        /// Pool capacity; PutSigner never grows the array beyond these three slots.
        /// </summary>
        private int m_cbSigner = 3;

        public SignerCache()
        {
            m_arSigner = new DKIMSignerClass[m_cbSigner];

            for (int i = 0; i < m_cbSigner; i++)
                m_arSigner[i] = null;
        }

        public DKIMSignerClass GetSigner()
        {
            DKIMSignerClass oSigner;
            int i;

            oSigner = null;

            // Locking the cache makes taking a slot and clearing it one step, so two agents cannot
            // receive the same pooled signer.
            lock (this)
            {
                for (i = 0; i < m_cbSigner; i++)
                {
                    // The first filled slot is taken and emptied; if all are empty a new signer is
                    // created inside the lock.
                    if (m_arSigner[i] != null)
                    {
                        oSigner = m_arSigner[i];
                        m_arSigner[i] = null;
                        break;
                    }
                }

                if (oSigner == null)
                {
                    oSigner = new DKIMSignerClass();
                }
            }

            return oSigner;
        }

        public void PutSigner(DKIMSignerClass oSigner)
        {
            bool bFounded;
            int i;

            lock (this)
            {
                bFounded = false;

                for (i = 0; i < m_cbSigner; i++)
                {
                    // Returned signers fill the first empty slot.
                    if (m_arSigner[i] == null)
                    {
                        m_arSigner[i] = oSigner;

                        bFounded = true;
                        break;
                    }
                }


                if (!bFounded)
                {
                    // With all three slots full, slot 0 is overwritten and the signer held there
                    // drops out of the pool.
                    m_arSigner[0] = oSigner;
                }
            }
        }
    }

    // DomainKeys Signer
    public class DKSigner : RoutingAgent
    {
        ////////////////////////////////////////////////////////////////////////////
        //
        // Public Members
        //
        ////////////////////////////////////////////////////////////////////////////
        public SignerCache m_oSignerCache = new SignerCache();


        ////////////////////////////////////////////////////////////////////////////
        //
        // Construction & Destruction
        //
        ////////////////////////////////////////////////////////////////////////////
        public DKSigner()
			: base()
        {
            // Registration in the constructor means every agent the factory creates handles
            // OnCategorizedMessage.
            this.OnCategorizedMessage += new CategorizedMessageEventHandler(OnCategorizedMessageEvent);
        }

        ////////////////////////////////////////////////////////////////////////////
        //
        // Public Methods
        //
        ////////////////////////////////////////////////////////////////////////////
        public void WriteLog(string s)
        {
			// Empty text writes nothing; otherwise the text is appended as given, with no line
			// break added.
			if (s.Length == 0)
				return;

			try
			{
                System.Reflection.Assembly oAssembly = System.Reflection.Assembly.GetAssembly(this.GetType());
                string sPath = oAssembly.Location;

                // Get Directory
                int iPos = sPath.LastIndexOf(Path.DirectorySeparatorChar);

                if (iPos != -1)
                {
                    // Keeps the assembly's directory, so the log folder sits next to the agent
                    // DLL.
                    sPath = sPath.Substring(0, iPos);
                }

                CultureInfo oCultureInfo = new CultureInfo("en-US");
                DateTime oDate = System.DateTime.Now;

                sPath = Path.Combine(sPath, "log");
                Directory.CreateDirectory(sPath);
                sPath += Path.DirectorySeparatorChar;

                // The fixed en-US culture keeps the yyyyMMdd file name in Gregorian digits, giving
                // one file per local calendar day.
                sPath += oDate.ToString("yyyyMMdd", oCultureInfo);

                sPath += ".log.txt";

				// Any failure to create or write the file is ignored by the catch below, so
				// logging does not interrupt message handling.
				FileStream fs = new FileStream(sPath, FileMode.Append, FileAccess.Write);

                byte[] arTemp = Encoding.Default.GetBytes(s);

				fs.Write(arTemp, 0, arTemp.Length);

				fs.Close();
			}

			catch( Exception  )
			{
			}
        }

        /// <summary>
        /// One address per line, CRLF-terminated, in To, Cc, Bcc order; an address on two lists
        /// appears twice, and Bcc is listed here though _GeneralHeader leaves it out.
        /// </summary>
        private string _GetRecipients(EmailMessage message)
        {
            StringBuilder sb = new StringBuilder();
            EmailRecipientCollection recipients;

            recipients = message.To;

            if (recipients != null)
            {
                int iCount;
                int i;

                iCount = recipients.Count;

                for (i = 0; i < iCount; i++)
                {
                    EmailRecipient r;
                    r = recipients[i];

                    sb.Append(string.Format("{0}\r\n", r.SmtpAddress));
                }
            }

            recipients = message.Cc;

            if (recipients != null)
            {
                int iCount;
                int i;

                iCount = recipients.Count;

                for (i = 0; i < iCount; i++)
                {
                    EmailRecipient r;
                    r = recipients[i];

                    sb.Append(string.Format("{0}\r\n", r.SmtpAddress));
                }
            }

            recipients = message.Bcc;

            if (recipients != null)
            {
                int iCount;
                int i;

                iCount = recipients.Count;

                for (i = 0; i < iCount; i++)
                {
                    EmailRecipient r;
                    r = recipients[i];

                    sb.Append(string.Format("{0}\r\n", r.SmtpAddress));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a header-like text block that the signer matches against its sender rules: a From
        /// line, Subject, and To/Cc lines, each ending in CRLF, followed by an empty line.
        /// </summary>
        private string _GeneralHeader(EmailMessage message )
		{
			StringBuilder sb = new StringBuilder();
            EmailRecipientCollection recipients;

			// FROM
			if( message.From != null )
			{
                // With a display name the line reads From: "Name" <addr>; without one only the
                // angle-bracket address is written; with no address there is no From line.
                if( message.From.DisplayName != null && message.From.SmtpAddress != null )
					sb.Append( string.Format( "From: \"{0}\" <{1}>\r\n", message.From.DisplayName, message.From.SmtpAddress ) );
				else if( message.From.SmtpAddress != null )
					sb.Append( string.Format( "From: <{0}>\r\n", message.From.SmtpAddress ) );
			}

			// SUBJECT
			if( message.Subject != null )
			{
				sb.Append( string.Format( "Subject: {0}\r\n", message.Subject ) );
			}


			// TO
            recipients = message.To;

			if( recipients != null && recipients.Count > 0 )
			{
				sb.Append( "To: " );

                int iCount;
                int i;

                iCount = recipients.Count;

                for (i = 0; i < iCount; i++)
                {
                    EmailRecipient r;

                    r = recipients[i];

                    sb.Append(string.Format("\"{0}\" <{1}>", r.DisplayName, r.SmtpAddress));

                    // The separator goes between entries only: two recipients give To: "A" <a@x>,
                    // "B" <b@x>.
                    if (i < iCount - 1)
                    {
                        sb.Append(", ");
                    }
				}

				sb.Append("\r\n");
			}

			// CC
            recipients = message.Cc;

			if( recipients != null && recipients.Count > 0 )
			{
				sb.Append( "Cc: " );

                int iCount;
                int i;

                iCount = recipients.Count;

                for (i = 0; i < iCount; i++)
                {
                    EmailRecipient r;

                    r = recipients[i];

                    sb.Append(string.Format("\"{0}\" <{1}>", r.DisplayName, r.SmtpAddress));

                    if (i < iCount - 1)
                    {
                        sb.Append( ", " );
                    }
				}

				sb.Append( "\r\n" );
			}

			// The trailing empty line closes the block the way a blank line ends a real header
			// section.
			sb.Append( "\r\n" );

			return sb.ToString();
        }

        public void OnCategorizedMessageEvent(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            DKIMSignerClass oSigner = null;

            try
            {
                // The borrowed signer goes back through PutSigner on each normal exit, including
                // every early return below.
                oSigner = m_oSignerCache.GetSigner();

                // Clears the log first because the same signer object is reused across messages.
                oSigner.ClearLog();

                int log_level = oSigner.GetLogLevel();

                if( log_level > 0 )
                {
                    oSigner.AppendLog( "[Status] - Detect message type\r\n" );
                }

                // Is System Message
                if( e.MailItem.Message.IsSystemMessage )
                {
                    if( log_level > 0 )
                    {
                        oSigner.AppendLog( "[Status] - Is System Message, do not sign\r\n" );
                        oSigner.DumpLog();
                    }

                    m_oSignerCache.PutSigner(oSigner);

                    return;
                }

                // Is Mail Too Large
                if( e.MailItem.MimeStreamLength > 1048576 * 100 )
                {
                    if( log_level > 0 )
                    {
                        oSigner.AppendLog( "[Status] - Message size is greater than 100MB, do not sign\r\n" );
                        oSigner.DumpLog();
                    }

                    m_oSignerCache.PutSigner(oSigner);

                    return;
                }

                // TNEF
                if( e.MailItem.Message.TnefPart!=null )
                {
                    if( log_level > 0 )
                    {
                        oSigner.AppendLog( "[Status] - Is internal MAPI Message, do not sign\r\n" );
                        oSigner.DumpLog();
                    }

                    m_oSignerCache.PutSigner(oSigner);

                    return;
                }

                string strGeneralHdr;

                strGeneralHdr = this._GeneralHeader(e.MailItem.Message);
                
                if (log_level > 0)
                {
                    oSigner.AppendLog(strGeneralHdr);
                }
                
                // The rule lookup uses the synthetic header text built above, not the message's
                // raw MIME headers.
                SenderRule oSenderRule = oSigner.GetRuleByHeader(strGeneralHdr);

                if (oSenderRule != null)
                {
                    if( oSenderRule.ChangeMailFrom )
                    {
                        if( log_level > 0 )
                        {
                            oSigner.AppendLog( "[Status] - Change new MAIL From by sender rule\r\n" );
                            oSigner.AppendLog( string.Format( "[Status] - New Sender: {0}\r\n", oSenderRule.InsertSenderAddr ) );
                        }

                        // Changes only the SMTP envelope sender; the From header inside the
                        // content is not touched here.
                        e.MailItem.FromAddress = new RoutingAddress( oSenderRule.InsertSenderAddr );
                    }
                }


                string strSender = "";

                // The Sender address is used when it contains '@', otherwise From; with no Sender
                // header strSender stays "", which has no '@', so From is used, and a null result
                // becomes "".
                if( e.MailItem.Message.Sender!=null )
                    strSender = e.MailItem.Message.Sender.SmtpAddress;
                
                if (strSender != null)
                {
                    if (strSender.IndexOf("@") == -1)
                    {
                        if (e.MailItem.Message.From != null)
                            strSender = e.MailItem.Message.From.SmtpAddress;
                    }
                }
                else
                {
                    if (e.MailItem.Message.From != null)
                        strSender = e.MailItem.Message.From.SmtpAddress;
                }

                if( strSender == null )
                    strSender = "";

                if( log_level > 0 )
                {
                    oSigner.AppendLog(string.Format("[Status] - Sender/From: {0}\r\n", strSender));
                }


                Domain oDomain = null;

                // A matching rule takes priority: the domain lookup runs only without one, and
                // SignContent later receives the rule, or null when signing by domain.
                if (oSenderRule == null)
                {
                    oDomain = oSigner.GetDKIMBySender(strSender);
                }
                
                // Without a rule or a domain the message is left unsigned; the log is dumped and
                // the signer returned.
                if( oDomain == null )
                {
                    // 如果没有Sender并且没有SenderRule规则则不签发
                    if( oSenderRule == null )
                    {
                        if( log_level > 0 )
                        {
                            oSigner.DumpLog();
                        }
        
                        m_oSignerCache.PutSigner(oSigner);

                        return;
                    }
                }
                    

                if( log_level > 0 )
                {
                    oSigner.AppendLog( "[Status] - Start to sign message\r\n" );
                }

                // Recipients List
                string strRcptList;

                strRcptList = _GetRecipients( e.MailItem.Message );
                // The signer receives the full To, Cc and Bcc list before signing.
                oSigner.RcptList = strRcptList;

                if( log_level > 0 )
                {
                    oSigner.AppendLog( "[Status] - Query current recipients\r\n" );
                    oSigner.AppendLog( strRcptList );
                    oSigner.AppendLog( "\r\n" );
                }

                // Reads the complete MIME content into memory; the size check above caps this at
                // 100 MB.
                byte[] mail_data = _GetMailContent( e.MailItem, false );

                // Sign
                byte[] signed_data;
                signed_data = (byte[]) oSigner.SignContent( mail_data, oSenderRule );

                // A null result keeps the original content; otherwise the signed bytes are written
                // through the MIME write stream in its place.
                if( signed_data!=null )
                {
                    Stream oms;
                    oms = e.MailItem.GetMimeWriteStream();
                    oms.Write(signed_data, 0, signed_data.Length);
                    oms.Close();
                }

                oSigner.DumpLog();

                m_oSignerCache.PutSigner(oSigner);
            }
            catch (Exception ex)
            {
                // The error text carries the exception message and stack trace; on this path the
                // signer is logged to but not put back into the cache.
                string strError = string.Format("[Error] - {0}\r\n{1}\r\nQuit\r\n", ex.Message, ex.StackTrace);

                if (oSigner != null)
                {
                    oSigner.AppendLog(strError);
                    oSigner.DumpLog();
                }
                else
                {
                    // Without a signer, for instance when GetSigner itself threw, the error goes
                    // to the daily file instead.
                    WriteLog(strError);
                }
            }
		}

        private void WriteLog(Stream fs, string s)
        {
            // Locks the agent so writes from concurrent calls on this instance do not interleave;
            // write errors are ignored.
            lock (this)
            {
				try
				{
					byte[] buf = System.Text.Encoding.Default.GetBytes( s );

					fs.Write( buf, 0, buf.Length );
				}
				catch( Exception )
				{
				}
			}
		}

		private byte[] _GetMailContent( MailItem item, bool convertTNEF )
		{
			Stream ms = item.GetMimeReadStream();

			// The buffer is sized from the stream's Length up front, so the whole message is held
			// in one array.
			byte[] buf = new byte[ ms.Length ];
			int nRead = 0, n;

			// Read may return fewer bytes than asked for
			while( nRead < buf.Length && ( n = ms.Read( buf, nRead, buf.Length - nRead ) ) > 0 )
				nRead += n;

			ms.Close();

			return buf;
		}
	}
}
