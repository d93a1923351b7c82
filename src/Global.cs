using System;
using System.IO;

namespace BelneLia.AspenUFS
{
    internal class Global
    {
        internal static void LogDb(string msg)
        {            
#if Logging
#else
            return;
#endif
            string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AspenUFSDb.txt");
            if (!System.IO.File.Exists(logFile))
            {
                return;
            }
            string msgToLog = string.Format("[{0}] {1}\r\n", DateTime.Now, msg);
            try
            {
                System.IO.File.AppendAllText(logFile, msgToLog);
            }
            catch
            {
            }
        }
    }
}
