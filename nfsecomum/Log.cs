using System;
using System.IO;

namespace nfsecomum
{
    /// <summary>
    /// Appends each line, with date and time, to nfse.log in the working folder.
    /// </summary>
    public static class Log
    {
        private static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
            }
        }
    }
}
