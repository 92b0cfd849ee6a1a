/*
 * Integration tests that run the built updater as a separate mono process, the way users run it,
 * and check what it leaves on disk. The constructor copies the updater and its zip library into a
 * fresh temp folder for each test, and Dispose deletes that folder. RunUpdater finds the stubs
 * folder and puts it first in PATH. One test prepares an app folder, an update zip, an operations
 * list and a running process named after the app, then checks the replaced and removed files, the
 * backup, the log and the restart. The other runs with no arguments and expects the tool folder to
 * disappear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ionic.Zip;
using Xunit;

namespace Updater.Tests
{
    // запускает собранный Updater.exe под mono, как его запускают пользователи, с stubs/cmd.exe первым в PATH
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random temp root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string tool;

        public ProgramTests()
        {
            tool = Directory.CreateDirectory(Path.Combine(root, "tool")).FullName;
            foreach (var file in new[] { "Updater.exe", "DotNetZip.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(tool, file));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private void RunUpdater(string arguments)
        {
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder until a parent holds "stubs". TrimEnd is needed
            // because the base directory ends in '/': "/x/bin/Debug/" becomes "/x/bin/Debug", then
            // "/x/bin".
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(tool, "Updater.exe") + "\" " + arguments);
            // EnvironmentVariables can only be applied when shell execute is off.
            startInfo.UseShellExecute = false;
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(startInfo))
                Assert.True(process.WaitForExit(60000));
        }

        [Fact]
        public void UpdateRun()
        {
            var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            File.WriteAllText(Path.Combine(app, "old.txt"), "old");
            File.WriteAllText(Path.Combine(app, "a.txt"), "old a");
            File.WriteAllText(Path.Combine(app, "app.sh"), "#!/bin/sh\ntouch " + Path.Combine(root, "restarted") + "\n");
            Process.Start("chmod", "+x " + Path.Combine(app, "app.sh")).WaitForExit();
            using (var zip = new ZipFile())
            {
                zip.AddEntry("a.txt", "new a");
                zip.AddEntry("sub/c.txt", "c");
                zip.Save(Path.Combine(tool, "update.zip"));
            }
            // A leading '-' deletes a file and '+' adds it from the zip, with entries separated by
            // ';'. The assertions show that "sub\c.txt" lands at sub/c.txt.
            File.WriteAllText(Path.Combine(tool, "operations.list"), "-old.txt;+a.txt;+sub\\c.txt;");
            // mono ищет процесс по имени бинарника: копия sleep под именем приложения
            File.Copy("/bin/sleep", Path.Combine(root, "runningapp"));
            Process.Start("chmod", "+x " + Path.Combine(root, "runningapp")).WaitForExit();
            // Sleeps for 60 seconds, so it ends within the 10-second wait only if the updater
            // stops it.
            var running = Process.Start(Path.Combine(root, "runningapp"), "60");

            RunUpdater("/process:runningapp /path:" + app + " /exe:app.sh");

            Assert.True(running.WaitForExit(10000));
            Assert.False(File.Exists(Path.Combine(app, "old.txt")));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(app, "sub", "c.txt")));
            using (var backup = ZipFile.Read(Path.Combine(app, "backup.zip")))
                Assert.Equal("old a", new StreamReader(backup["a.txt"].OpenReader()).ReadToEnd());
            Assert.Contains("Restaring parrent app", File.ReadAllText(Path.Combine(app, "last_update.log")));
            // Polled for up to 15 seconds, because the tool folder's removal and the restart come
            // after the updater process has exited.
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(tool) && File.Exists(Path.Combine(root, "restarted")), 15000));
        }

        [Fact]
        public void CleanupMode()
        {
            // With no arguments, the only expected effect is that the tool folder is removed.
            RunUpdater("");

            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(tool), 15000));
        }
    }
}
