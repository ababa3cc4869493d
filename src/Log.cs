/*
 * Appends a line to Error.log or Log.log in the program's base directory. One lock serializes
 * writes from every thread, and any exception, such as a locked or read-only file, is swallowed,
 * so logging never fails its caller.
 */
using System;
using System.IO;

namespace TCPUDP
{
    /// <summary>
    /// Appends lines to Error.log and Log.log beside the program. Writing never throws.
    /// </summary>
    static class Log
    {
        private static object SynObject = new object();

        internal static void WriteError(string text)
        {
            write("Error.log", text);
        }

        internal static void WriteLog(string text)
        {
            write("Log.log", text);
        }

        private static void write(string fileName, string text)
        {
            try
            {
                lock (SynObject)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), text + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
