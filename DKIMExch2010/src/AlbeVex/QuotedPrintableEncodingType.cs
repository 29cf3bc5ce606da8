/*
 * Internal quoted-printable modes that tell text, binary and header content apart.
 */
namespace AlbeVex
{
    internal enum QuotedPrintableEncodingType
    {
        EncodingText = 0,
        EncodingBinary = 1,
        EncodingHeader = 2
    }

}
