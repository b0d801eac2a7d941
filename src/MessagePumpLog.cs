/*
 * Appends formatted log lines to a per-process file under the local application data folder and
 * echoes each line to standard error, doing nothing when logging is off. A lock serializes the
 * file appends across threads. File errors are swallowed, so a logging failure never interrupts
 * the caller.
 */
using System;
using System.IO;

namespace Torritix.NamedPipeRPC
{
    public class MessagePumpLog
    {
        string processName;

        bool enableLogging;

        object logLock = new object();

        public MessagePumpLog(string processName, bool enableLogging)
        {
            this.processName = processName;
            this.enableLogging = enableLogging;
        }

        public void WriteLog(string output, params object[] parameters)
        {
            if (enableLogging)
            {
                lock (logLock)
                {
                    try
                    {
                        string filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        filePath = Path.Combine(filePath, "Northwind Labs");
                        // The file name is processName without its extension, so "host.exe" gives
                        // "host.log".
                        filePath = Path.Combine(filePath, Path.GetFileNameWithoutExtension(processName) + ".log");
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        using (TextWriter writer = File.AppendText(filePath))
                        {
                            writer.WriteLine(output, parameters);
                        }
                    }
                    catch
                    {
                    }
                }
                // The standard error echo runs outside the lock, so lines from several threads may
                // interleave there.
                Console.Error.WriteLine(output, parameters);
            }
        }
    }
}
