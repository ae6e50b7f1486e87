/*
 * Starts the local database and web server that an application needs, then opens it in a browser
 * window. Main resolves a base folder, and for ports 3306 and 8866 it probes the port, asks the
 * service controller to start a named service, and launches the bundled executable directly only
 * if the port is still closed. It then asks tailscale to serve port 8866, refreshes a desktop
 * shortcut, waits briefly for port 8866, and opens the login page. The earlier steps swallow their
 * own exceptions so one failure does not stop the rest, but the final browser launch is not
 * guarded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace QualaNex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Uses the first of two fixed folders that exists, otherwise the executable's own
            // directory; every other path below is built from this one.
            string appDir = Directory.Exists(@"D:\S.L") ? @"D:\S.L" : (Directory.Exists(@"E:\S.L") ? @"E:\S.L" : AppDomain.CurrentDomain.BaseDirectory);
            string silverDir = Path.Combine(appDir, "Silver");
            string mysqlExe = Path.Combine(appDir, "mariadb\\mariadb-11.2.2-winx64\\bin\\mysqld.exe");
            string myIni = Path.Combine(appDir, "mariadb\\mariadb-11.2.2-winx64\\my.ini");
            string phpExe = Path.Combine(appDir, "php_temp\\php.exe");

            // 1. تشغيل قاعدة البيانات بصمت تام
            if (!IsPortListening(3306))
            {
                TryStartService("QualaNexDB");
                // The second probe runs after sc.exe has had up to 800 ms, so the direct launch is
                // a fallback when the service did not bring the port up.
                if (!IsPortListening(3306) && File.Exists(mysqlExe))
                {
                    // The ini path is quoted because the base folder may contain spaces, and the
                    // working directory is the ini's folder.
                    StartSilentProcess(mysqlExe, "--defaults-file=\"" + myIni + "\"", Path.GetDirectoryName(myIni));
                }
            }

            // 2. تشغيل سيرفر التطبيق بصمت تام
            if (!IsPortListening(8866))
            {
                TryStartService("QualaNexApp");
                if (!IsPortListening(8866) && File.Exists(phpExe))
                {
                    StartSilentProcess(phpExe, "artisan serve --host=0.0.0.0 --port=8866", silverDir);
                }
            }

            // 3. ضمان توجيه الإنترنت عبر Tailscale Serve
            EnsureTailscaleServe();

            // 4. إنشاء اختصار بسطح المكتب الخاص تلقائياً
            try
            {
                EnsureDesktopShortcut(Path.Combine(appDir, "QualaNex.exe"), Path.Combine(silverDir, "public\\favicon.ico"));
            }
            catch { }

            // 5. انتظار الجاهزية قصيرة الأمد
            for (int i = 0; i < 30 && !IsPortListening(8866); i++)
            {
                Thread.Sleep(100);
            }

            // 6. فتح نافذة التطبيق
            LaunchAppWindow("https://clinic-portal.example/login");
        }

        /// <summary>
        /// Starts tailscale without waiting for it to exit or checking its result, and ignores any
        /// failure such as the executable not being found.
        /// </summary>
        static void EnsureTailscaleServe()
        {
            try
            {
                ProcessStartInfo tailscaleInfo = new ProcessStartInfo
                {
                    FileName = "tailscale.exe",
                    Arguments = "serve --bg 8866",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(tailscaleInfo);
            }
            catch { }
        }

        /// <summary>
        /// Reports true only when a loopback connection completes within 200 ms; a timeout, refusal
        /// or any exception gives false.
        /// </summary>
        static bool IsPortListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var result = client.BeginConnect("127.0.0.1", port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(200);
                    if (success && client.Connected)
                    {
                        // EndConnect completes the pending asynchronous connect before the client
                        // is disposed.
                        client.EndConnect(result);
                        return true;
                    }
                    return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Waits at most 800 ms and never reads the exit code, so an unknown or already running
        /// service passes silently.
        /// </summary>
        static void TryStartService(string serviceName)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = "start " + serviceName,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                var p = Process.Start(info);
                p.WaitForExit(800);
            }
            catch { }
        }

        static void StartSilentProcess(string exe, string args, string workingDir)
        {
            try
            {
                // Rechecking here lets callers pass a path without checking it first.
                if (!File.Exists(exe)) return;
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    WorkingDirectory = workingDir,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(info);
            }
            catch { }
        }

        /// <summary>
        /// True whenever any process named node exists, whatever it is running.
        /// </summary>
        static bool IsTunnelRunnerActive()
        {
            try
            {
                Process[] nodeProcesses = Process.GetProcessesByName("node");
                return nodeProcesses.Length > 0;
            }
            catch { return false; }
        }

        static void EnsureDesktopShortcut(string exePath, string iconPath)
        {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string shortcutPath = Path.Combine(desktopPath, "QualaNex.lnk");

            // Uses the WScript.Shell COM object through late binding; if the ProgID is not
            // registered, no shortcut is made.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;
            dynamic shell = Activator.CreateInstance(shellType);
            // The shortcut is saved at the same desktop path on every run, so each launch rewrites
            // its target and icon.
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            shortcut.Description = "منظومة مختبر سيلفر الطبية المتكاملة";
            if (File.Exists(iconPath))
            {
                // The ",0" suffix selects the first icon resource in the file.
                shortcut.IconLocation = iconPath + ",0";
            }
            else
            {
                shortcut.IconLocation = exePath + ",0";
            }
            shortcut.Save();
        }

        static void LaunchAppWindow(string url)
        {
            string edgePath = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            if (!File.Exists(edgePath)) edgePath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
            string chromePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            if (!File.Exists(chromePath)) chromePath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";

            // Edge wins over Chrome; each is looked for at two fixed install paths, and null means
            // neither was found.
            string targetBrowser = File.Exists(edgePath) ? edgePath : (File.Exists(chromePath) ? chromePath : null);

            if (targetBrowser != null)
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = targetBrowser,
                    Arguments = "--app=\"" + url + "\" --window-size=1366,768",
                    UseShellExecute = true
                };
                Process.Start(info);
            }
            else
            {
                Process.Start(url);
            }
        }
    }
}
