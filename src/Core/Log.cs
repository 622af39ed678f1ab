using System;
using System.IO;

namespace TLink.Core
{
    public static class Log
    {
        // Machine-wide, so maquina.txt and the log are shared by every user of the PC.
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TLink");

        static readonly object Lock = new object();

        // Logging must never be the reason something else fails.
        public static void Write(string line)
        {
            try
            {
                lock (Lock)
                {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path.Combine(Dir, "tlink.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
