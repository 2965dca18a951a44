using System;

namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// Writes one line per event (time, level, source, message) to standard error.
    /// </summary>
    public class Logger
    {
        private static Logger _instance;

        public static Logger GetInstance()
        {
            return _instance ?? (_instance = new Logger());
        }

        private Logger()
        {
        }

        public void LogEvent(string source, LogLevel level, string message)
        {
            Console.Error.WriteLine("{0:O} {1} {2}: {3}", DateTime.Now, level, source, message);
        }
    }
}
