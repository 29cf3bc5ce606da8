/*
 * Declares two int-backed enums: message priority and header encoding choice.
 */
namespace EvveLix
{
public   enum MailPriority : int
{
    Normal = 0, 
    High = 1, 
    Low = 2
}

public   enum HeaderEncodingType : int
{
    EncodingAuto = 0,
    EncodingQuotedPrintable = 1,
    EncodingBase64 = 2,
    EncodingNone = 3
}
}
