using System;

namespace SolvoZo.SMS.Error
{
    /// <summary>
    /// Writes error reports to standard error
    /// </summary>
    static class Logger
    {
        /// <summary>
        /// Writes one line: the source, ": ", then the message
        /// </summary>
        /// <param name="source">Where the error was raised</param>
        /// <param name="message">What went wrong</param>
        public static void Error(string source, string message)
        {
            Console.Error.WriteLine(source + ": " + message);
        }
    }
}
