using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace EppCsvConverter
{
    /// <summary>
    /// Installs a downloaded build. Schedule starts the staged program with --apply-miladex-update;
    /// Apply waits for the old process, copies the staged file over the program and starts it with
    /// --finish-miladex-update, whose Finish removes the stage.
    /// </summary>
    internal static class AppUpdate
    {
        internal const string StagePrefix = "KonwerterEppCsv-update-";

        public static string DisplayVersion(Version version)
        {
            return version == null ? "" : version.ToString(version.Revision > 0 ? 4 : 3);
        }

        /// <summary>
        /// Missing parts become 0, so "1.16.5" equals the assembly's 1.16.5.0.
        /// </summary>
        public static Version NormalizeVersion(string text)
        {
            Version parsed;
            if (!Version.TryParse((text ?? "").Trim(), out parsed)) throw new InvalidDataException("Nieprawidłowy numer wersji w manifeście aktualizacji: „" + text + "”.");
            return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        }

        public static WebRequest CreateRequest(Uri address)
        {
            WebRequest request = WebRequest.Create(address);
            request.Timeout = 30000;
            var http = request as HttpWebRequest;
            if (http != null) { http.UserAgent = "Miladex-Konwerter/" + DisplayVersion(Assembly.GetExecutingAssembly().GetName().Version); http.ReadWriteTimeout = 30000; }
            return request;
        }

        public static void Schedule(string stage, string applicationPath)
        {
            string staged = Path.Combine(stage, Path.GetFileName(applicationPath));
            if (!File.Exists(staged)) throw new FileNotFoundException("Brak pobranej wersji programu.", staged);
            int current = Process.GetCurrentProcess().Id;
            Process.Start(new ProcessStartInfo(staged, "--apply-miladex-update " + current + " " + Quote(stage) + " " + Quote(applicationPath)) { UseShellExecute = false });
        }

        /// <summary>
        /// Only folders this class names as stages are removed.
        /// </summary>
        public static void CleanupStage(string stage)
        {
            try { if (!string.IsNullOrWhiteSpace(stage) && Path.GetFileName(stage.TrimEnd(Path.DirectorySeparatorChar)).StartsWith(StagePrefix, StringComparison.Ordinal) && Directory.Exists(stage)) Directory.Delete(stage, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Arguments: --apply-miladex-update PID STAGE TARGET. Returns 0 once the new build is in
        /// place and started, 2 for bad arguments and 1 when it could not be installed.
        /// </summary>
        public static int Apply(string[] args)
        {
            int pid;
            if (args.Length < 4 || !int.TryParse(args[1], out pid)) return 2;
            string stage = args[2], target = args[3];
            try
            {
                try { using (Process old = Process.GetProcessById(pid)) old.WaitForExit(60000); }
                catch (ArgumentException) { }
                // The old program may hold its file for a moment after it has ended.
                for (int attempt = 1; ; attempt++)
                {
                    try { File.Copy(Path.Combine(stage, Path.GetFileName(target)), target, true); break; }
                    catch (IOException) { if (attempt >= 20) throw; Thread.Sleep(500); }
                }
                Process.Start(new ProcessStartInfo(target, "--finish-miladex-update " + Quote(stage)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
                return 0;
            }
            catch (Exception ex) { if (!(ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception)) throw; return 1; }
        }

        /// <summary>
        /// Runs once the restarted window is shown: removes the stage and tells the user the new
        /// version.
        /// </summary>
        public static void Finish(string[] args)
        {
            if (args.Length > 1) CleanupStage(args[1]);
            MessageBox.Show("Zainstalowano wersję " + DisplayVersion(Assembly.GetExecutingAssembly().GetName().Version) + ".", "Aktualizacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string Quote(string value) { return "\"" + value + "\""; }
    }
}
