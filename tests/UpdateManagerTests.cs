using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Xunit;

namespace Updater.Tests
{
    // Log статический: тесты этого класса идут друг за другом
    public class UpdateManagerTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "update-" + Path.GetRandomFileName());
        /// <summary>
        /// Finished may fire on another thread; the event lets the test wait for it.
        /// </summary>
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim();
        private bool restart;

        private UpdateManager Prepare(string operations, int extraEntries = 0)
        {
            Directory.CreateDirectory(Path.Combine(root, "app"));
            Directory.CreateDirectory(Path.Combine(root, "work"));
            File.WriteAllText(Path.Combine(root, "app", "old.txt"), "old");
            File.WriteAllText(Path.Combine(root, "app", "a.txt"), "old a");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "app", "sub")).FullName, "b.txt"), "old b");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("a.txt", "new a");
                zip.AddEntry("sub/b.txt", "new b");
                for (int i = 0; i < extraEntries; i++)
                    zip.AddEntry("f" + i + ".txt", new string('x', 10000));
                zip.Save(Path.Combine(root, "work", "update.zip"));
            }
            File.WriteAllText(Path.Combine(root, "work", "operations.list"), operations);

            // No process with this name exists, so there is nothing to wait for.
            var updater = new UpdateManager(new[] { "/process:nosuchapp", "/path:" + Path.Combine(root, "app"), "/exe:app.exe" });
            updater.WorkDir = Path.Combine(root, "work");
            // AppDir comes from /path, so the log can only be set up after the constructor.
            Log.Init(updater.AppDir);
            updater.Finished += r => { restart = r; finished.Set(); };
            return updater;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private void AssertAppAsItWas()
        {
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "app", "old.txt")));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(root, "app", "a.txt")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(root, "app", "sub", "b.txt")));
        }

        [Fact]
        public void FailedUpdateIsRolledBack()
        {
            // missing.txt is not in the zip, so the update fails after the backup. It is rolled
            // back, and the app is still restarted.
            Prepare("-old.txt;+a.txt;+sub\\b.txt;+missing.txt;").Start();

            Assert.True(finished.Wait(30000));
            Assert.True(restart);
            AssertAppAsItWas();
        }

        [Fact]
        public void CancelAfterBackupRollsBack()
        {
            var updater = Prepare("-old.txt;+a.txt;" + string.Concat(Enumerable.Range(0, 300).Select(i => "+f" + i + ".txt;")), 300);
            updater.Start();
            // old.txt disappears only after the backup, which is why DoneBackup must already be
            // true.
            SpinWait.SpinUntil(() => !File.Exists(Path.Combine(root, "app", "old.txt")), 30000);

            // как MainView.WindowIsClosing
            Assert.True(updater.DoneBackup);
            updater.Stop();
            updater.Rollback();

            Assert.True(finished.Wait(30000));
            AssertAppAsItWas();
        }

        [Fact]
        public void PathOutsideAppFolderIsRefused()
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(root).FullName, "evil.txt"), "evil");
            // "../evil.txt" points outside the app folder. The whole update is refused and rolled
            // back, so old.txt also survives.
            Prepare("-old.txt;-../evil.txt;+a.txt;").Start();

            Assert.True(finished.Wait(30000));
            Assert.True(File.Exists(Path.Combine(root, "evil.txt")));
            AssertAppAsItWas();
        }

        [Fact]
        public void NoBackupNoRollback()
        {
            var updater = Prepare("-old.txt;+a.txt;");
            // A folder named backup.zip stops the backup from being written. The update fails
            // before any change, so there is no rollback and no restart.
            Directory.CreateDirectory(Path.Combine(root, "app", "backup.zip"));
            updater.Start();

            Assert.True(finished.Wait(30000));
            Assert.False(restart);
            AssertAppAsItWas();
            Assert.Contains("Rollback is not needed", File.ReadAllText(Path.Combine(root, "app", "last_update.log")));
        }
    }
}
