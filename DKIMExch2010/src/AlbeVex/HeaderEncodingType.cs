/*
 * Lists header encoding choices: automatic, quoted-printable, Base64 or none, with automatic as
 * zero.
 */
namespace AlbeVex
{
    public enum HeaderEncodingType
    {
        EncodingAuto = 0,
        EncodingQuotedPrintable = 1,
        EncodingBase64 = 2,
        EncodingNone = 3
    }

}
