using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;

namespace VellaNo.Tests
{
    // Starts the built monitor from a temporary folder with a config of the test's own, under faketime.
    // All tests share one stubs/ mail server and tell their mails apart by recipient.
    static class Monitor
    {
        public const string Username = "monitor@localhost", Password = "monitor-password";
        static readonly string Root = Path.GetDirectoryName(typeof(Monitor).Assembly.Location) + "/../../../..";
        static readonly string Maildir = TempFolder() + "/mail";
        static readonly int SmtpPort = FreePort();
        static readonly Process Server = StartServer();

        public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        // Valid settings whose last eventsList entry reads an empty log, so that its "Checkig" line shows
        // that the checks before it are done. A null value leaves the key out. The two-day window holds entries
        // written now, whatever the hour, when the clock starts at At(1).
        public static Dictionary<string, string> Settings(string notifyList, string entry = null) => new Dictionary<string, string>
        {
            ["SmtpServer"] = "localhost", ["SmtpPort"] = SmtpPort.ToString(), ["SmtpUsername"] = Username,
            ["SmtpPassword"] = Password, ["runEveryMinutes"] = "5", ["notifyList"] = notifyList, ["monitorADLDS"] = "false",
            ["monitorAPI"] = "false", ["monitorReplication"] = "true", ["checkLastDays"] = "2",
            ["eventsList"] = $"[{entry}{(entry == null ? "" : ",")}{{\"LogName\":\"ADAM (GalteMex)\",\"EventId\":7}}]",
        };

        public static DateTime At(int days) => DateTime.Today.AddDays(days).AddHours(10);

        // Runs the monitor for ten seconds at most, its clock starting at `at`; Ended: it ended by itself, with exit code 0.
        public static (string Output, bool Ended) Run(Dictionary<string, string> settings, DateTime at,
            string serviceStatusDir = null, string eventLogDir = null)
        {
            string folder = TempFolder();
            foreach (string file in Directory.GetFiles(Root + "/src/bin/Debug/net48"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.WriteAllText(folder + "/VellaNo.exe.config", "<configuration><appSettings>" + string.Concat(settings.Where(s => s.Value != null)
                .Select(s => $"<add key=\"{s.Key}\" value=\"{SecurityElement.Escape(s.Value)}\" />")) + "</appSettings></configuration>");

            var start = new ProcessStartInfo("timeout", $"10 faketime -f \"@{at:yyyy-MM-dd HH:mm:ss}\" mono VellaNo.exe")
            { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables.Remove("MONO_EVENTLOG_TYPE");
            start.EnvironmentVariables["SERVICE_STATUS_DIR"] = serviceStatusDir ?? folder;
            if (eventLogDir != null) start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogDir;
            using (var monitor = Process.Start(start))
            {
                string output = monitor.StandardOutput.ReadToEnd();
                monitor.WaitForExit();
                return (output, monitor.ExitCode == 0);
            }
        }

        public static string[] MailTo(string recipient) => Directory.GetFiles(Maildir + "/new")
            .Select(File.ReadAllText).Where(m => m.Contains($"X-RcptTo: {recipient}\n")).ToArray();

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process StartServer()
        {
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Root}/stubs/smtp_server.py\" {SmtpPort} {Username} {Password} {Maildir}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            if (server.StandardOutput.ReadLine() == null) throw new InvalidOperationException("The mail server did not start.");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
            return server;
        }
    }
}
