/*
 * The main window. It shows whether the pinned Node.js runtime is ready and sets it up on request.
 * A runtime that it finds or installs stays open through its verified stream for as long as the
 * window lives, so the bytes that were checked cannot change underneath it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SpareMesh.Desktop
{
    internal class DesktopWindow : Form
    {
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button setup = new Button();
        private readonly Button cancel = new Button();
        private FileStream runtime;
        private CancellationTokenSource cancellation;

        internal DesktopWindow()
        {
            Text = "Daltato AI";
            ClientSize = new Size(520, 140);
            status.SetBounds(12, 12, 496, 48);
            progress.SetBounds(12, 66, 496, 23);
            progress.Minimum = 0;
            progress.Maximum = 100;
            setup.Text = "Set up Node.js";
            setup.SetBounds(12, 100, 120, 28);
            setup.Click += SetupClick;
            cancel.Text = "Cancel";
            cancel.SetBounds(138, 100, 90, 28);
            cancel.Enabled = false;
            cancel.Click += CancelClick;
            Controls.AddRange(new Control[] { status, progress, setup, cancel });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string path = PortableNodeRuntime.FindVerified();
            if (path != null) runtime = PortableNodeRuntime.OpenVerified(path);
            ShowRuntime();
        }

        private void ShowRuntime()
        {
            // The stream's name is the full path of the file that was verified when it was opened.
            if (runtime != null)
            {
                status.Text = "Node.js " + PortableNodeRuntime.Version + " is ready: " + runtime.Name;
                progress.Value = 100;
            }
            else
                status.Text = "Node.js " + PortableNodeRuntime.Version + " is not set up. Setup downloads " +
                    (PortableNodeRuntime.DownloadBytes / (1024 * 1024)) + " MB.";
            setup.Enabled = runtime == null;
        }

        private async void SetupClick(object sender, EventArgs e)
        {
            setup.Enabled = false;
            cancel.Enabled = true;
            progress.Value = 0;
            status.Text = "Setting up Node.js " + PortableNodeRuntime.Version + "...";
            if (cancellation != null) cancellation.Dispose();
            cancellation = new CancellationTokenSource();
            try
            {
                // Progress<int> reports on the UI thread, since it was created there.
                string path = await PortableNodeRuntime.InstallAsync(
                    new Progress<int>(value => progress.Value = value), cancellation.Token);
                runtime = PortableNodeRuntime.OpenVerified(path);
                ShowRuntime();
            }
            catch (OperationCanceledException)
            {
                status.Text = "Node.js setup was cancelled.";
                setup.Enabled = true;
            }
            catch (IOException exception) { ShowFailure(exception); }
            catch (TimeoutException exception) { ShowFailure(exception); }
            catch (UnauthorizedAccessException exception) { ShowFailure(exception); }
            finally { cancel.Enabled = false; }
        }

        private void ShowFailure(Exception exception)
        {
            status.Text = exception.Message;
            setup.Enabled = true;
        }

        private void CancelClick(object sender, EventArgs e)
        {
            cancellation.Cancel();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
            if (runtime != null) runtime.Dispose();
            base.OnFormClosed(e);
        }
    }
}
