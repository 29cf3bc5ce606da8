/*
 * Defines three mail priority levels; Normal is zero, so it is the default value.
 */
namespace AlbeVex
{
    public enum MailPriority
    {
        Normal = 0,
        High = 1,
        Low = 2
    }

}
