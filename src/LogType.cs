/*
 * Severity levels, each mapped to one log4net format method by AddEntryLog.
 */
namespace EPiServer.OfficePublish
{
    public enum LogType
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
