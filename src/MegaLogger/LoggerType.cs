/*
 * Two logger modes; by declaration order, Files is 0 and Dates is 1.
 */
namespace MegaLogger
{
    public enum LoggerType
    {
        Files,
        Dates
    }
}
