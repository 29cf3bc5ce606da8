/*
 * Internal MIME transfer encodings: 7bit, 8bit, quoted-printable or Base64; 7bit is zero.
 */
namespace AlbeVex
{
    internal enum TransferEncodingType
    {
        Encoding7bit = 0,
        Encoding8bit = 1,
        EncodingQuotedPrintable = 2,
        EncodingBase64 = 3
    }

}
