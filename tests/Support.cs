using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KonwerterEppCsv.Tests
{
    /// <summary>
    /// Keeps settings, licence, logs and DPAPI keys of the tests in a temporary folder, which a
    /// shell removes once the test host ends and its standard input closes, also when the host
    /// is killed.
    /// </summary>
    internal static class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "konwerter-tests-" + Guid.NewGuid().ToString("N"));
        // Held for the whole run: its standard input closes only when the test host ends.
        private static readonly Process Remover = Process.Start(new ProcessStartInfo("sh", "-c 'cat >/dev/null; rm -rf \"$0\"' \"" + Root + "\"") { UseShellExecute = false, RedirectStandardInput = true });

        static Sandbox()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        public static void Ensure() { }

        public static string Data(string name) { return Path.Combine(Path.GetDirectoryName(typeof(Sandbox).Assembly.Location), "data", name); }

        public static string NewFolder()
        {
            string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string RepositoryRoot()
        {
            string dir = Path.GetDirectoryName(typeof(Sandbox).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>
    /// Starts stubs/server.py once for the test run and points the program's settings at it. The
    /// server ends when its standard input, held by the test host, closes.
    /// </summary>
    internal static class Stubs
    {
        public static readonly string Updates = Sandbox.NewFolder();
        private static Process server;
        public static readonly string Url = Start();
        public const string AccessKey = "demo-access-key", SecretKey = "demo-secret-key", AppKey = "demo-app-key";

        private static string Start()
        {
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Sandbox.RepositoryRoot(), "stubs", "server.py") + "\" --port 0 --end-with-stdin --updates \"" + Updates + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true });
            string url = server.StandardOutput.ReadLine().Replace("listening on ", "").Trim();
            Environment.SetEnvironmentVariable("KONWERTER_WFIRMA_URL", url + "wfirma/");
            Environment.SetEnvironmentVariable("KONWERTER_FAKTUROWNIA_URL", url + "fakturownia/{0}/");
            Environment.SetEnvironmentVariable("KONWERTER_NBP_URL", url + "nbp/");
            return url;
        }
    }

    public abstract class TestBase
    {
        protected TestBase() { Sandbox.Ensure(); }
    }

    /// <summary>
    /// Runs window code on one long-lived UI thread, as the program has one, closing every modal
    /// dialog the code opens (the licence dialog at start, message boxes) and recording their
    /// captions; handle may take a dialog over instead.
    /// </summary>
    internal static class Ui
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartThread();

        private static System.Collections.Concurrent.BlockingCollection<Action> StartThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static List<string> Run(Action body, Func<Form, bool> handle = null)
        {
            var captions = new List<string>();
            Exception error = null;
            var finished = new ManualResetEventSlim();
            Work.Add(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { if (handle != null && handle(form)) continue; captions.Add(form.Text); form.Close(); }
                };
                timer.Start();
                try { body(); }
                catch (Exception ex) { error = ex is TargetInvocationException ? ex.InnerException : ex; }
                finally { timer.Dispose(); finished.Set(); }
            });
            if (!finished.Wait(120000)) throw new TimeoutException("Window code did not finish.");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return captions;
        }

        public static void Pump(Func<bool> done, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }
    }
}
