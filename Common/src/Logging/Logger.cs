/*
 * Logs each message to both the console and the Windows event log, under the Application source,
 * through one shared instance.
 */
using System.Diagnostics;

namespace Common.Logging
{
    public class Logger
    {
        public static readonly Logger Shared = new Logger();
        public static readonly int EventIdBase = 34800;

        private readonly EventLog eventLog = new EventLog();

        private Logger()
        {
            this.eventLog.Source = "Application";
        }

        public void LogInfo(Category category, string info)
        {
            System.Console.WriteLine(category.ToString() + ": " + info);
            // The event id is the base plus the category's integer value, so a category with value
            // 2 gives 34802.
            eventLog.WriteEntry(info, EventLogEntryType.Information, EventIdBase + ((int)category));
        }

        public void LogError(Category category, string error)
        {
            System.Console.WriteLine(category.ToString() + ": " + error);
            eventLog.WriteEntry(error, EventLogEntryType.Error, EventIdBase + ((int)category));
        }
    }
}
