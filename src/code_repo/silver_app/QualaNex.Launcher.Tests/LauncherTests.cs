/*
 * Tests run the built launcher under mono in a throwaway folder where shell-script fakes stand in
 * for the programs it starts. RunLauncher builds that folder, optionally binds ports 3306 and 8866
 * with listeners, and requires the launcher to exit with code 0 within 30 seconds. It then returns
 * the fakes' log lines with the temp path shown as APP. One test checks all four starts, with
 * their folders and arguments; the other checks that neither server starts while listeners hold
 * their ports, yet the browser still opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace QualaNex
{
    public class LauncherTests
    {
        // Runs the built QualaNex.exe with mono from an empty folder laid out like the installed folder, with
        // recording fakes in place of the programs it starts. Each start is written down as name|folder|arguments.
        static string[] RunLauncher(bool portsAnswer)
        {
            // A GUID-named folder keeps each run separate, and the finally block deletes it.
            string appDir = Path.Combine(Path.GetTempPath(), "QualaNex-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(appDir, "started.log");
            Directory.CreateDirectory(Path.Combine(appDir, "Silver"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QualaNex.exe"), Path.Combine(appDir, "QualaNex.exe"));

            // Mono checks these paths literally but starts them with '/' for '\' and without "C:", so each goes under both names.
            string chmodArgs = "+x";
            foreach (string name in new[] {
                "mariadb\\mariadb-11.2.2-winx64\\bin\\mysqld.exe", "mariadb/mariadb-11.2.2-winx64/bin/mysqld.exe",
                "php_temp\\php.exe", "php_temp/php.exe", "bin/tailscale.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe", "/Program Files/Google/Chrome/Application/chrome.exe" })
            {
                string path = Path.Combine(appDir, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each fake appends its own file name, working directory and arguments to the
                // shared log, so php run from APP/Silver logs a line like
                // "php.exe|APP/Silver|artisan serve ...".
                File.WriteAllText(path, "#!/bin/sh\necho \"$(basename \"$0\")|$PWD|$*\" >> \"" + log + "\"\n");
                chmodArgs += " \"" + path + "\"";
            }
            // A single chmod marks every fake executable, and the wait ensures this finishes
            // before the launcher can start any of them.
            Process.Start("chmod", chmodArgs).WaitForExit();

            // Both listeners are created in either case so the finally block can stop them
            // unconditionally, but they only bind when portsAnswer is true.
            TcpListener db = new TcpListener(IPAddress.Loopback, 3306);
            TcpListener app = new TcpListener(IPAddress.Loopback, 8866);
            if (portsAnswer)
            {
                db.Start();
                app.Start();
            }
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("mono", "QualaNex.exe") { WorkingDirectory = appDir, UseShellExecute = false };
                // Putting APP/bin first on PATH lets a program started by bare name resolve to the
                // fake tailscale.exe.
                info.EnvironmentVariables["PATH"] = Path.Combine(appDir, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
                using (Process launcher = Process.Start(info))
                {
                    Assert.True(launcher.WaitForExit(30000));
                    Assert.Equal(0, launcher.ExitCode);
                }
                // The fakes may still be writing after the launcher exits, so the test pauses
                // before reading the log.
                Thread.Sleep(1000);
                // Replacing the temp path with APP lets the tests compare against fixed strings,
                // and RemoveEmptyEntries drops the blank entry after the final newline.
                return File.ReadAllText(log).Replace(appDir, "APP").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            finally
            {
                db.Stop();
                app.Stop();
                Directory.Delete(appDir, true);
            }
        }

        [Fact]
        public void StartsEachJobFromTheInstalledFolder()
        {
            string[] started = RunLauncher(false);

            Assert.Contains("mysqld.exe|APP|--defaults-file=APP/mariadb\\mariadb-11.2.2-winx64\\my.ini", started);
            Assert.Contains("php.exe|APP/Silver|artisan serve --host=0.0.0.0 --port=8866", started);
            Assert.Contains("tailscale.exe|APP|serve --bg 8866", started);
            Assert.Contains("chrome.exe|APP|--app=https://clinic-portal.example/login --window-size=1366,768", started);
        }

        [Fact]
        public void StartsNeitherServerWhenTheirPortsAlreadyAnswer()
        {
            string[] started = RunLauncher(true);

            Assert.DoesNotContain(started, s => s.StartsWith("mysqld.exe|") || s.StartsWith("php.exe|"));
            Assert.Contains("chrome.exe|APP|--app=https://clinic-portal.example/login --window-size=1366,768", started);
        }
    }
}
