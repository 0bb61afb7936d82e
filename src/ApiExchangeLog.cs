/*
 * Appends each API exchange as a text block to a monthly log file under the local application data
 * folder, and reads the newest log files back as one string for display. Write serializes appends
 * with a lock. ReadRecent shares only the folder path and the api_*.log naming with it.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;

namespace EppCsvConverter
{
    internal static class ApiExchangeLog
    {
        /// <summary>
        /// Shared by all Write calls so that concurrent writers in this process do not interleave
        /// their blocks.
        /// </summary>
        private static readonly object Sync = new object();

        public static string LogDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KonwerterEppCsv", "logs"); }
        }

        public static void Write(string operation, string url, string request, int? httpStatus, string response, string error)
        {
            // Any failure is swallowed by the empty catch, so logging never breaks the caller, but
            // that entry is then lost.
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // The file name holds only the year and month, so a whole month's entries
                    // append to one file.
                    string file = Path.Combine(LogDirectory, "api_" + DateTime.Now.ToString("yyyy-MM") + ".log");
                    var text = new StringBuilder();
                    text.AppendLine(new string('=', 90));
                    text.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + (operation ?? "API"));
                    text.AppendLine("URL: " + (url ?? ""));
                    text.AppendLine("HTTP: " + (httpStatus.HasValue ? httpStatus.Value.ToString() : "brak odpowiedzi"));
                    text.AppendLine("ŻĄDANIE:");
                    text.AppendLine(request ?? "");
                    text.AppendLine("ODPOWIEDŹ:");
                    text.AppendLine(response ?? "");
                    if (!string.IsNullOrWhiteSpace(error)) text.AppendLine("BŁĄD: " + error);
                    File.AppendAllText(file, text.ToString(), new UTF8Encoding(false));
                }
            }
            catch { }
        }

        public static string ReadRecent()
        {
            try
            {
                if (!Directory.Exists(LogDirectory)) return "Brak zapisanych logów API.";
                // The yyyy-MM part of the names makes the sort chronological. The three newest
                // files are taken, then reversed so the output runs from oldest to newest.
                string[] files = Directory.GetFiles(LogDirectory, "api_*.log").OrderByDescending(delegate(string path) { return path; }).Take(3).Reverse().ToArray();
                if (files.Length == 0) return "Brak zapisanych logów API.";
                var result = new StringBuilder();
                foreach (string file in files)
                {
                    result.AppendLine("PLIK: " + Path.GetFileName(file));
                    string text = File.ReadAllText(file, Encoding.UTF8);
                    // Keeps only the last 1,500,000 characters, which is where the newest entries
                    // are.
                    if (text.Length > 1500000) text = text.Substring(text.Length - 1500000);
                    result.AppendLine(text);
                }
                return result.ToString();
            }
            catch (Exception ex) { return "Nie udało się odczytać logów: " + ex.Message; }
        }
    }
}
