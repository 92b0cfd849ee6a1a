/*
 * Hosts the update window and turns UpdateManager events into control changes. On first show it
 * builds the manager from the arguments, opens the log in the application folder, subscribes and
 * starts the worker. Handlers run on worker threads, so each goes through AutoInvoke. A user close
 * aborts the worker and, when a backup exists, keeps the form open during rollback; Finished ends
 * the application.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Updater;
using Updater.Properties;

namespace RnD.Apps.Updater
{
    public partial class MainView : Form
    {
        private string[] arguments;
        private UpdateManager updater;

        public MainView(string[] args)
        {
            InitializeComponent();
            Shown += WindowShown;
            FormClosing += WindowIsClosing;
            Application.ThreadException += UnhandledThreadException;
            arguments = args;
        }

        private void WindowShown(object sender, EventArgs e)
        {
            try
            {
                updater = new UpdateManager(arguments);
                // Log.Init must come before any Log.Write, and it needs AppDir, which exists only
                // after the arguments are parsed.
                Log.Init(updater.AppDir);
                Log.Write(String.Format("Init:\r\n AppDir: {0}; AppExe: {1}; App process name: {2};", updater.AppDir, updater.ParentExe, updater.ProcessName));

                updater.UpdateStatusChanged += UpdateStatusString;
                updater.ProgressBarTypeChanged += ChangeProgressBarType;
                updater.ProgressBarUpdate += UpdateProgress;                
                updater.Finished += WorkFinished;
                Log.Write("Starting update process...");
                updater.Start();             
            }
            catch(Exception ex)
            {
                // Any failure here, such as a malformed argument, is shown and the update is not
                // started.
                MessageBox.Show(ex.ToString());
            }
        }

        private void WindowIsClosing(object sender, FormClosingEventArgs e)
        {
            // Application.Exit in WorkFinished closes with a different reason, so the exit after a
            // rollback skips this block.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                //пытаемся закрыть только если юзер сам хочет закрыть всё
                try
                {
                    Log.Write("User had canceled update. Aborting update process...");
                    updater.Stop(); //если ещё процесс работает, то прибиваем                    
                }
                catch (ThreadAbortException)
                {
                    //просто чтобы ошибку не выбросило                   
                }

                // Hides the close button so the user cannot close again while the rollback runs.
                this.ControlBox = false;

                try
                {
                    Log.Write("Checking if rollback needed");
                    if (updater.DoneBackup)
                    {
                        // Rollback runs off the UI thread so the form keeps responding while files
                        // are restored; it ends by raising Finished, which exits the application.
                        var thread = new Thread(() =>
                        {
                            updater.Rollback();
                        });
                        thread.Start();
                        // Cancelling keeps the form open until that Finished arrives; without a
                        // backup the close goes ahead.
                        e.Cancel = true;                        
                    }                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        private void UpdateStatusString(string status)
        {
            AutoInvoke(() =>
            {
                lblStatus.Text = status;
            });            
        }

        private void ChangeProgressBarType(bool infinite, int min, int max)
        {
            AutoInvoke(() =>
            {
                if (infinite)
                {
                    progressBar.Style = ProgressBarStyle.Marquee;
                    progressBar.MarqueeAnimationSpeed = 100;
                }
                else
                {
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Minimum = min;
                    progressBar.Maximum = max;
                    progressBar.Value = 0;
                }
            });
        }

        private void UpdateProgress(object sender, EventArgs e)
        {
            AutoInvoke(() =>
            {
                // Advances by one per entry; the maximum was set from an archive's entry count.
                progressBar.Value++;
            });            
        }

        private void WorkFinished(bool restart)
        {
            AutoInvoke(() =>
            {
                if (restart)
                {
                    Log.Write("Restaring parrent app");

                    var startInfo = new ProcessStartInfo("cmd.exe", "/C choice /C Y /D Y /T 3 & cd .. & rd /S /Q \"" + updater.WorkDir + "\"" + String.Format(" & \"{0}\\{1}\"", updater.AppDir, updater.ParentExe));
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    Process.Start(startInfo);
                }
                
                Log.Write("Closing update process");
                Application.Exit();
            });
        }

        private void AutoInvoke(Action action)
        {
            // Invoke is synchronous, so the raising worker thread waits until the control change
            // is done.
            if (this.InvokeRequired)
                this.Invoke(new MethodInvoker(action));
            else
                action();
        }

        private void UnhandledThreadException(object sender, ThreadExceptionEventArgs e)
        {
            MessageBox.Show(e.ToString());                            
        }
    }
}
