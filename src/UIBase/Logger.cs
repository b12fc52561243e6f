/*
 * Configures log4net once for the process: warnings and errors reach the appenders that are added
 * to the root logger; lower levels are dropped.
 */
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace UIBase
{
    /// <summary>
    /// Logging set-up shared by the program's parts.
    /// </summary>
    public static class Logger
    {
        public static void ConfigureLog4Net()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            if (hierarchy.Configured)
                return;
            hierarchy.Root.Level = Level.Warn;
            hierarchy.Configured = true;
        }
    }
}
