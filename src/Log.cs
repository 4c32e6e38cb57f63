/*
 * Sends messages to one shared log4net logger named "EPiServer.OfficePublish". The public
 * AddEntryLog passes that logger, a LogType, a format string and its arguments to a private
 * overload. The overload calls the log4net format method that matches the severity.
 */
using log4net;
using log4net.Config;

namespace EPiServer.OfficePublish
{
    public sealed class Log
    {
        #region LOG
        static private log4net.ILog _log = log4net.LogManager.GetLogger("EPiServer.OfficePublish");

        /// <summary>
        /// The private constructor blocks instances, so callers go through the static method.
        /// </summary>
        private Log() { }
        #endregion


        #region PRIVATE STATIC METHODS
        static void AddEntryLog(log4net.ILog log, LogType type, string format, params object[] args)
        {
            switch (type)
            {
                case LogType.Info:
                    log.InfoFormat(format, args);
                    break;
                case LogType.Warning:
                    log.WarnFormat(format, args);
                    break;
                case LogType.Error:
                    log.ErrorFormat(format, args);
                    break;
                case LogType.Debug:
                    log.DebugFormat(format, args);
                    break;
                case LogType.Fatal:
                    log.FatalFormat(format, args);
                    break;
                // A cast integer outside the five defined values is dropped and nothing is logged.
                default:
                    break;
            }
        }
        #endregion


        #region PUBLIC STATIC METHODS
        public static void AddEntryLog(LogType type, string format, params object[] args)
        {
            AddEntryLog(_log, type, format, args);
        }
        #endregion
    }
}
