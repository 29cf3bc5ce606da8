/*
 * Declares three internal int-backed enums choosing a mail style, a transfer encoding and a
 * quoted-printable mode.
 */
using System.Security.Permissions;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Windows.Forms;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

namespace EvveLix
{
    internal enum MailStyle : int
    {

        EASendMailStyle = 0,
        OutlookExpressStyle = 1,
        OutlookStyle = 2
    }
    /// <summary>
    /// The numbers differ from HeaderEncodingType, where quoted-printable is 1 and base64 is 2, so
    /// an integer cast between the two enums mismatches them.
    /// </summary>
    internal enum TransferEncodingType : int
    {

        Encoding7bit = 0,
        Encoding8bit = 1,
        EncodingQuotedPrintable = 2,
        EncodingBase64 = 3
    }

    internal enum QuotedPrintableEncodingType : int
    {

        EncodingText = 0,
        EncodingBinary = 1,
        EncodingHeader = 2

    }


}
