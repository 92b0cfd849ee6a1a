/*
 * Updates an application folder on a background thread and reports progress through events. Start
 * kills the target's processes, zips the folder into backup.zip, loads operations.list and
 * update.zip from the updater's own folder, removes leftover temp files, then deletes and extracts
 * the listed files and raises Finished with restart requested. Any failure except a thread abort
 * sends control to Rollback, which restores backup.zip over the folder and raises Finished itself.
 * AppDir, ProcessName and ParentExe come only from the command-line arguments; DoneBackup tells
 * Rollback whether files may have changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;

namespace Updater
{
    public class UpdateManager
    {
        public delegate void UpdateStatusChangedEventHandler(string status);
        /// <summary>
        /// min and max matter only when infinite is false.
        /// </summary>
        public delegate void ProgressBarTypeChangedEventHandler(bool infinite, int min, int max);
        public delegate void FinishedEventHandler(bool restart);

        public event UpdateStatusChangedEventHandler UpdateStatusChanged;
        public event ProgressBarTypeChangedEventHandler ProgressBarTypeChanged;
        /// <summary>
        /// Raised once per extracted or restored entry, always with null sender and args.
        /// </summary>
        public event EventHandler ProgressBarUpdate;
        public event FinishedEventHandler Finished;

        /// <summary>
        /// Each Raise method calls its event synchronously on the calling thread, usually the
        /// worker, and does nothing when there are no subscribers.
        /// </summary>
        private void RaiseUpdateStatusChanged(string status)
        {
            if (UpdateStatusChanged != null)
                UpdateStatusChanged(status);
        }

        private void RaiseProgressBarTypeChangedEvent(bool infinite, int min = 0, int max = 0)
        {
            if (ProgressBarTypeChanged != null)
                ProgressBarTypeChanged(infinite, min, max);
        }

        private void RaiseProgressBarUpdateEvent()
        {
            if (ProgressBarUpdate != null)
                ProgressBarUpdate(null, null);
        }

        private void RaiseFinishedEvent(bool restart)
        {
            if (Finished != null)
                Finished(restart);
        }

        /// <summary>
        /// WorkDir is the updater's startup folder holding operations.list and update.zip; AppDir
        /// is the folder being updated.
        /// </summary>
        public string WorkDir { get; set; }
        public string AppDir { get; private set; }     
        public string ProcessName { get; private set; }
        public string ParentExe { get; private set; }
        /// <summary>
        /// Set only after backup.zip is saved; while false, Rollback restores nothing and asks for
        /// no restart.
        /// </summary>
        public bool DoneBackup { get; private set; }

        private ZipFile update;
        private string operations;
        private Thread worker;

        /// <summary>
        /// Создает новый объект класса UpdateManager с рабочим каталогом = текущий расположению запущенного exe
        /// </summary>
        /// <param name="args">параметры: /process - имя рабочего процесса, /path - путь к каталогу с файлами приложения, /exe - имя exe приложения</param>
        public UpdateManager(string[] args)
        {
            WorkDir = Application.StartupPath;
            // ParseArgs can throw on a malformed argument, so construction can fail.
            ParseArgs(args);
        }

        /// <summary>
        /// Начинает процесс обновления
        /// </summary>
        public void Start()
        {
            // Processes are killed before Backup and DoUpdate touch the files, and Backup finishes
            // before any file changes so Rollback has something to restore.
            worker = new Thread(() =>
                {
                    try
                    {
                        Init();
                        Log.Write("Checking for current running app processes to kill");
                        // GetProcessesByName matches names without the .exe extension, so /process
                        // must be given that way; when none match nothing is killed.
                        var processes = Process.GetProcessesByName(ProcessName);
                        Log.Write(String.Format("Found {0} process(es)", processes.Count()));
                        foreach (var p in processes)
                        {
                            try
                            {
                                // A failed Kill is logged and the loop goes on to the next
                                // process.
                                p.Kill();
                            }
                            catch (Exception)
                            {
                                Log.Write("App process(es) stoped");
                            }
                        }
                        Backup();
                        PreUpdate();
                        DoUpdate();
                    }
                    catch (ThreadAbortException)
                    {
                        //ошибка пренудительного завершения треда, ок
                    }
                    catch (Exception e)
                    {
                        //любая другая ошибка - откатываем обновление
                        Log.Write(e.ToString());
                        // Runs on the worker thread and raises Finished, which closes the window.
                        Rollback();
                    }
                });
            worker.Start();
        }

        public void Stop()
        {
            // Thread.Abort raises ThreadAbortException in the worker wherever it is running.
            worker.Abort();
        }

        private string ResolveInAppDir(string relativePath)
        {
            // An empty AppDir resolves against the current directory. The trailing separator keeps
            // a sibling such as C:\App2 from passing the prefix test for C:\App.
            var baseDir = Path.GetFullPath(String.IsNullOrEmpty(AppDir) ? "." : AppDir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            // Example: AppDir C:\App with ..\x.dll gives C:\x.dll, which lacks the prefix C:\App\
            // and is rejected; bin\a.dll gives C:\App\bin\a.dll and is returned.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Path is outside of application folder: " + relativePath);
            return fullPath;
        }

        private void ParseArgs(string[] args)
        {
            try
            {
                foreach (var arg in args)
                {
                    // Splits at the first colon only, so values may hold colons: /path:C:\App
                    // gives key /path and value C:\App. An argument with no colon makes Substring
                    // get length -1 and throw; unknown keys are ignored.
                    int colon = arg.IndexOf(':');
                    var key = arg.Substring(0, colon);
                    colon++;
                    var value = arg.Substring(colon, arg.Length - colon);
                    if (key == "/process")
                        ProcessName = value;
                    else if (key == "/path")
                        AppDir = value;
                    else if (key == "/exe")
                        ParentExe = value;
                }
            }
            catch
            {
                throw;
            }
        }

        private void Init()
        {
            try
            {                              
                RaiseUpdateStatusChanged("Waiting for app close...");

                // Puts the bar in marquee mode while processes are killed and the backup is built.
                RaiseProgressBarTypeChangedEvent(true);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void Backup()
        {
            try
            {                
                RaiseUpdateStatusChanged("Creating backup...");

                string backupFileName = Path.Combine(AppDir, "backup.zip");
                var backup = new ZipFile(Encoding.UTF8);

                // Paths are made relative by cutting AppDir's length: with AppDir C:\App,
                // C:\App\bin\a.dll becomes \bin\a.dll and is stored under the archive folder \bin.
                string[] fileNames = Directory.GetFiles(AppDir, "*", SearchOption.AllDirectories).Select(x => x.Substring(AppDir.Length)).ToArray();

                //не кладем в бекап файлы бекапа и файлы обновления
                var fileList = fileNames.Where(x => !x.Contains("backup") && !x.Contains("update") && !x.Contains("vshost"));

                // The filter is a case-sensitive substring test on the whole relative path, so
                // every file under a folder whose name contains update is also left out.
                foreach (var fileName in fileList)
                    backup.AddFile(AppDir + fileName, Path.GetDirectoryName(fileName));
                try
                {
                    // сохраняем архив бэкапа
                    Log.Write("Saving new backup...");
                    // If saving fails DoneBackup stays false, so the Rollback that follows
                    // restores nothing.
                    backup.Save(backupFileName);
                    //обозначем факт создания бекапа
                    DoneBackup = true;
                }
                catch (Exception ex)
                {
                    Log.Write("Backup error: can't create backup file\r\n" + ex.ToString());
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }            
        }

        private void PreUpdate()
        {
            try
            {
                Log.Write("Preparing update...");

                Log.Write("Loading operations.list");
                // Both inputs are read from WorkDir, not AppDir; a missing file is logged and
                // rethrown, and since the backup already exists this leads to a full restore.
                operations = File.ReadAllText(Path.Combine(WorkDir, "operations.list"));

                Log.Write("Loading update archive");
                update = ZipFile.Read(Path.Combine(WorkDir, "update.zip"));
            }
            catch(Exception ex)
            {
                Log.Write("PreUpdate error: can't find/open update files \r\n" + ex.ToString());
                throw;
            }

            // Runs after the inputs load and before any file is touched; a failure in it is
            // rethrown as well.
            Cleanup();

            try
            {                                
                RaiseUpdateStatusChanged("Starting update...");

                // The bar reaches its end when each archive entry is listed once with +, since
                // DoUpdate advances it once per + line.
                RaiseProgressBarTypeChangedEvent(false, max: update.Entries.Count);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void DoUpdate()
        {
            // Each operation is an action character and a path up to a semicolon:
            // -old.dll;+\bin\new.dll; yields (-, old.dll) and (+, \bin\new.dll). Only - and + are
            // acted on below; the lazy sequence is enumerated once per loop.
            var matches = Regex.Matches(operations, @"(?<Action>[!+-])(?<File>[^;]*);").Cast<Match>();
            try
            {
                Log.Write("Removing files...");
                
                // All deletions happen before any extraction; a missing file is skipped, but one
                // that cannot be deleted stops the update and leads to rollback.
                foreach (var match in matches.Where(x => x.Groups["Action"].Value == "-"))
                {
                    var file = ResolveInAppDir(match.Groups["File"].Value.TrimStart('\\'));
                    RaiseUpdateStatusChanged("Deleting file: " + file);
                    if (File.Exists(file))
                    {
                        try
                        {                            
                            // Clearing attributes first lets read-only files be deleted.
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                            Log.Write("Removed file: " + file);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Update error: can't delete file " + file + "\r\n" + ex.ToString());
                            throw;
                        }                        
                    }                    
                }
            }
            catch (Exception)
            {
                throw;
            }

            string fileName = string.Empty;
            try
            {
                Log.Write("Unpacking update files...");
                
                foreach (var match in matches.Where(x => x.Groups["Action"].Value == "+"))
                {                    
                    // An abort here is caught by the empty handler below, but the runtime rethrows
                    // ThreadAbortException at the end of that handler, so it still reaches Start's
                    // abort handler.
                    try
                    {
                        fileName = match.Groups["File"].Value.TrimStart('\\');
                        // Archive names use forward slashes, so \bin\new.dll is looked up as
                        // bin/new.dll; if no entry matches, First throws and the update is rolled
                        // back.
                        var entry = update.Entries.First(x => x.FileName == fileName.TrimStart('\\').Replace('\\', '/'));

                        //продвигаем прогрессбар
                        RaiseProgressBarUpdateEvent();

                        Log.Write("Extracting file: " + entry.FileName);

                        string file = ResolveInAppDir(entry.FileName);
                        RaiseUpdateStatusChanged("Extracting file: " + file);

                        // Directory entries only make sure the folder exists.
                        if (entry.IsDirectory)
                        {
                            Utils.CreateDirectory(file);
                            continue;
                        }

                        // An existing target is deleted after its attributes are cleared;
                        // otherwise its parent folder is created so the stream can open.
                        if (File.Exists(file))
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }                            
                        else
                            Utils.CreateDirectory(Path.GetDirectoryName(file));

                        // FileMode.Create writes the entry's bytes into a fresh file at the
                        // resolved path.
                        using (var output = new FileStream(file, FileMode.Create, FileAccess.Write))
                            entry.Extract(output);

                        Log.Write("File extracted: " + entry.FileName);
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Update error:\r\n" + "Can't extract file: " + fileName + "\r\n" + ex.ToString());
                        throw;
                    }
                }                
            }
            catch (Exception)
            {
                throw;
            }
                        
            // Reached only when every listed file was handled; the window then restarts the parent
            // app.
            RaiseFinishedEvent(true);
        }

        /// <summary>
        /// Очищает оставшиеся временные или ненужные файлы (файлы с расширением .tmp и .PendingOverwrite). 
        /// </summary>
        private void Cleanup()
        {
            Log.Write("Staring cleanup");

            try
            {                                
                // Only the top level of AppDir is searched; the first file that cannot be deleted
                // stops the cleanup by rethrowing.
                var tmpFiles = Directory.GetFiles(AppDir, "*.tmp");
                Log.Write("Removing old temp files...");
                foreach (var tmpFile in tmpFiles)
                {
                    try
                    {
                        File.Delete(tmpFile);
                        Log.Write("Removed temp file: " + tmpFile);
                    }
                    catch(Exception ex)
                    {
                        Log.Write("Can't remove temp file: " + tmpFile + "\r\n" + ex.ToString());
                        throw;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            try
            {                                
                // The same pass for *.PendingOverwrite files, skipped when the temp pass threw.
                var pendingFiles = Directory.GetFiles(AppDir, "*.PendingOverwrite");
                Log.Write("Removing old pending files...");
                foreach (var pendingFile in pendingFiles)
                {
                    try
                    {
                        File.Delete(pendingFile);
                        Log.Write("Removed pending file: " + pendingFile);
                    }
                    catch(Exception ex)
                    {
                        Log.Write("Can't remove pending file: " + pendingFile + "\r\n" + ex.ToString());
                        throw;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Восстанавливает последнее состояние приложения из бекапа
        /// </summary>
        public void Rollback()
        {
            // restart starts true and is cleared when no backup exists, a restore fails or an
            // error occurs; finally passes it to Finished, so every path ends with that event.
            bool restart = true;
            
            try
            {
                Log.Write("Staring rollback changes");

                if (!DoneBackup)
                {
                    //нечего тут делать - файлы не изменены
                    Log.Write("Rollback is not needed. Finishing...");
                    restart = false;
                    return;
                }
                //сначала чистимся
                try
                {
                    // A cleanup failure ends the rollback before anything is restored, with
                    // restart still true.
                    Cleanup();
                }
                catch(Exception ex)
                {
                    Log.Write("Cleanup error:" + ex.ToString());                    
                    return;
                }
                // A missing backup.zip also ends the rollback with restart still true.
                if (!File.Exists(Path.Combine(AppDir, "backup.zip")))
                {
                    //нет файла бекапа
                    Log.Write("Can't find backup file. Finishing...");
                    return;
                }

                Log.Write("Loading backup file...");
                var updateBackup = ZipFile.Read(Path.Combine(AppDir, "backup.zip"));
                Log.Write("Backup file loaded");

                Log.Write("Changing status");
                //заменяем проггресбар
                RaiseProgressBarTypeChangedEvent(false, max: updateBackup.Entries.Count);
                Log.Write("Status changed");

                //распаковываем все - перезаписываем
                foreach (var entry in updateBackup.Entries)
                {
                    Log.Write("Changing status");
                    RaiseUpdateStatusChanged("Восстанавливаем файл: " + entry.FileName);

                    //продвигаем прогрессбар
                    RaiseProgressBarUpdateEvent();
                    Log.Write("Status changed");

                    try
                    {
                        // Entries are resolved inside AppDir like update entries; each backed-up
                        // file is overwritten, while files added by the update and absent from the
                        // backup stay in place.
                        var file = ResolveInAppDir(entry.FileName);

                        if (entry.IsDirectory)
                        {
                            Utils.CreateDirectory(file);
                            continue;
                        }

                        if (File.Exists(file))
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }                            
                        else
                            Utils.CreateDirectory(Path.GetDirectoryName(file));

                        using (var output = new FileStream(file, FileMode.Create, FileAccess.Write))
                            entry.Extract(output);

                        Log.Write("Restored file: " + entry.FileName);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Rollback error:\r\n" + "Can't extract file: " + entry.FileName + "\r\n" + ex.ToString());
                        // The first file that fails ends the restore; files already restored stay
                        // as they are and the app is not restarted.
                        restart = false;
                        //прерываем откат
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Rollback error:\r\n" + ex.ToString());                
                // Shown on the thread running Rollback, either the worker or the closing handler's
                // thread.
                MessageBox.Show("Error while trying to restore application from backup.\nYou can try to restore backup manually.");
                restart = false;
            }
            finally
            {
                Log.Write("Finishing update process");
                //закрываем окно
                RaiseFinishedEvent(restart);
            }
        }
    }
}
