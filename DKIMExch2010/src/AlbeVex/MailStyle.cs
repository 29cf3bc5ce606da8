/*
 * Internal set of three mail style options; an unset value means EASendMailStyle.
 */
namespace AlbeVex
{
    internal enum MailStyle
    {
        EASendMailStyle = 0,
        OutlookExpressStyle = 1,
        OutlookStyle = 2
    }

}
