/*
 * Runs the upgrade flow for a dialog window. The upgrade button resolves an upgrade address, then
 * does one of two things: it opens the address in a browser, or it downloads the binary with live
 * progress, checks its signature and installs it. MSI packages go through RunMsiInstallationAsync,
 * which may fetch the package again, installs it, finds the installed executable, checks its
 * signature and launches it unelevated. Other binaries are handed to the shared installer start.
 * The download service and cancellation token source live in fields only for one click, so the
 * cancel button and the MSI helpers can reach them. Failure paths show an error box and call
 * ResetDownloadUI.
 */
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.ShutUp10.WinApp.WinSys;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
    public partial class PremiumPromotionDialog : Window
    {
        /// <summary>
        /// Created fresh on each upgrade click, then disposed and set to null in that click's
        /// finally block. Null therefore means no flow is running.
        /// </summary>
        private UpgradeDownloadService _downloadService;
        /// <summary>
        /// Cancelled by CancelDownloadButton_Click. Its token is passed to the resolve, download
        /// and MSI install calls, and the click handler catches OperationCanceledException.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Blocks a second flow from starting. It is set only once a binary download begins and
        /// cleared by ResetDownloadUI.
        /// </summary>
        private bool _isDownloading;

        public PremiumPromotionDialog()
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);
        }

        /// <summary>
        /// This async void handler catches exceptions itself, in this order: cancellation,
        /// untrusted source, then everything else.
        /// </summary>
        private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading) return;

            this.UpgradeButton.IsEnabled = false;
            this._downloadService = new UpgradeDownloadService(SharedGlobals.DownloadPath);
            this._cts = new CancellationTokenSource();

            try
            {
                string upgradeUri = SharedGlobals.GetUpgradeURI();
                UpgradeResolveResult resolveResult = await this._downloadService.ResolveUpgradeUriAsync(upgradeUri, this._cts.Token);

                // A non-binary target is opened in the browser, and the dialog closes as accepted
                // without downloading.
                if (!resolveResult.IsBinaryDownload)
                {
                    MelsaRa.Shared.Lib.Base.Online.Browser.OpenURI(resolveResult.ResolvedUri.ToString());
                    this.DialogResult = true;
                    this.Close();
                    return;
                }

                // From here on the progress panel replaces the close panel until ResetDownloadUI
                // runs or the dialog closes.
                this._isDownloading = true;
                this.DownloadProgressPanel.Visibility = Visibility.Visible;
                this.ClosePanel.Visibility = Visibility.Collapsed;
                this.DownloadStatusText.Text = Properties.Resources.PremiumPromo_DownloadStarting;

                // Progress<T> captures the UI synchronization context when it is constructed here
                // on the UI thread, so the callback can update controls directly.
                var progress = new System.Progress<(long bytesReceived, long totalBytes)>(p =>
                {
                    if (p.totalBytes > 0)
                    {
                        // Multiplying by 100 in long before dividing keeps integer precision:
                        // 512,000 of 2,048,000 bytes gives 51,200,000 / 2,048,000 = 25 percent.
                        int percent = (int)((p.bytesReceived * 100L) / p.totalBytes);
                        this.DownloadProgressBar.Value = percent;
                        this.DownloadStatusText.Text = string.Format(
                            Properties.Resources.PremiumPromo_DownloadProgress,
                            percent,
                            FormatBytes(p.bytesReceived),
                            FormatBytes(p.totalBytes));
                    }
                    else
                    {
                        // When the total is unknown (zero or negative), the bar is left unchanged
                        // and only the received byte count is reported.
                        this.DownloadStatusText.Text = string.Format(
                            Properties.Resources.PremiumPromo_DownloadProgressNoTotal,
                            FormatBytes(p.bytesReceived));
                    }
                });

                string downloadedFile = await this._downloadService.DownloadAsync(resolveResult, progress, this._cts.Token);

                this.DownloadStatusText.Text = Properties.Resources.PremiumPromo_VerifyingSignature;
                // The signature check runs on a thread-pool thread so the UI stays responsive. The
                // file is used only if it passes.
                bool signatureValid = await Task.Run(() => this._downloadService.VerifySignature(downloadedFile));

                if (!signatureValid)
                {
                    // Cleanup removes the rejected download before the error is shown.
                    this._downloadService.Cleanup();
                    MessageBox.Show(
                        Properties.Resources.PremiumPromo_Error_InvalidSignature,
                        SharedGlobals.ProductNameLong,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    this.ResetDownloadUI();
                    return;
                }

                // The MSI path reuses _downloadService and _cts, so it is awaited here, before the
                // finally block disposes them.
                if (resolveResult.IsMsi)
                {
                    await this.RunMsiInstallationAsync(downloadedFile, resolveResult);
                    return;
                }

                // Other binaries are started through the shared installer. Only whether it started
                // is checked, not how it ends.
                bool installStarted = Shared.Lib.Install.Install.StartInstallation(downloadedFile, null);
                if (!installStarted)
                {
                    MessageBox.Show(
                        Properties.Resources.PremiumPromo_Error_InstallFailed,
                        SharedGlobals.ProductNameLong,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    this.ResetDownloadUI();
                    return;
                }

                // Installer started: close the dialog.
                this.DialogResult = true;
                this.Close();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is silent: the partial download is cleaned up and the UI is reset
                // without a message.
                this._downloadService?.Cleanup();
                this.ResetDownloadUI();
            }
            catch (UntrustedUpdateSourceException)
            {
                // A resolved source that is not accepted gets its own error message.
                MessageBox.Show(
                    Properties.Resources.PremiumPromo_Error_InvalidDomain,
                    SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.ResetDownloadUI();
            }
            catch (Exception)
            {
                this._downloadService?.Cleanup();
                MessageBox.Show(
                    Properties.Resources.PremiumPromo_Error_DownloadFailed,
                    SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.ResetDownloadUI();
            }
            finally
            {
                // Runs on every exit from the try, including the browser case and the early
                // returns, so the next click builds a new service and token source.
                this._downloadService?.Dispose();
                this._downloadService = null;
                this._cts?.Dispose();
                this._cts = null;
            }
        }

        /// <summary>
        /// Exceptions from the re-download or the install are not caught here. They reach the click
        /// handler's catch blocks.
        /// </summary>
        private async Task RunMsiInstallationAsync(string msiFilePath, UpgradeResolveResult resolveResult)
        {
            // The downloaded package is no longer there: fetch and verify it again.
            if (!File.Exists(msiFilePath))
            {
                // Null or empty means the re-download failed its signature check (already
                // reported) or no flow was active, so there is nothing to install.
                string reDownloaded = await ReDownloadAndVerifyAsync(resolveResult);
                if (string.IsNullOrEmpty(reDownloaded))
                {
                    return;
                }

                msiFilePath = reDownloaded;
            }

            var installer = new Shared.Lib.Install.MsiInstaller();

            this.DownloadProgressBar.Value = 0;
            // Installation reports stages, not percentages, so the bar runs indeterminate while
            // stage text replaces the status line.
            this.DownloadProgressBar.IsIndeterminate = true;
            this.DownloadStatusText.Text = Properties.Resources.PremiumPromo_InstallingStarting;

            var stageProgress = new System.Progress<string>(stage => this.DownloadStatusText.Text = stage);

            // The verbose log is written next to the package, or to the temp folder when
            // GetDirectoryName returns null.
            string logPath = Path.Combine(
                Path.GetDirectoryName(msiFilePath) ?? Path.GetTempPath(),
                "MIREVIK_Install.log");

            MsiInstallResult msiResult;
            try
            {
                msiResult = await installer.InstallAsync(
                    msiFilePath,
                    logPath,
                    stageProgress,
                    this._cts.Token);
            }
            finally
            {
                // Clears the indeterminate state even when the install throws, before the
                // exception travels up to the click handler.
                this.DownloadProgressBar.IsIndeterminate = false;
            }

            if (!msiResult.Success)
            {
                // The logger is called null-conditionally, so the user still sees the error when
                // no logger is set.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(
                    "Premium upgrade MSI installation failed. msiexec exit code: {0}. Verbose log: {1}",
                    msiResult.ExitCode,
                    msiResult.LogPath ?? "(none)");

                MessageBox.Show(
                    Properties.Resources.PremiumPromo_Error_InstallFailed,
                    SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.ResetDownloadUI();
                return;
            }

            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                "Premium upgrade MSI installation succeeded (exit code {0}{1}).",
                msiResult.ExitCode,
                msiResult.RebootRequired ? ", reboot required" : string.Empty);

            // Package installed. Delete the downloaded package and verify the installed
            // binary before launching it.
            this._downloadService?.Cleanup();
            // At this point the install has reported success and the downloaded package has been
            // cleaned up.
            this.DownloadStatusText.Text = Properties.Resources.PremiumPromo_VerifyingInstallation;

            // The installed executable is located on a worker thread. A null or empty path means
            // nothing installed could be found.
            string installedExePath = await Task.Run(PremiumInstallLocation.DetectInstalledExePath);

            if (string.IsNullOrEmpty(installedExePath))
            {
                MessageBox.Show(
                    Properties.Resources.PremiumPromo_Error_InstallNotFound,
                    SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.ResetDownloadUI();
                return;
            }

            this.DownloadStatusText.Text = Properties.Resources.PremiumPromo_VerifyingSignature;
            bool installedSignatureValid = await Task.Run(() =>
            {
                // A separate service with no download path is built only for this check and
                // disposed inside the worker lambda. It is independent of _downloadService.
                using var svc = new UpgradeDownloadService(null);
                return svc.VerifySignature(installedExePath);
            });

            if (!installedSignatureValid)
            {
                MessageBox.Show(
                    Properties.Resources.PremiumPromo_Error_InvalidSignature,
                    SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.ResetDownloadUI();
                return;
            }

            // Launch the installed program unelevated in the desktop session.
            UnelevatedProcessLauncher.LaunchAsDesktopUser(installedExePath, string.Empty);

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Repeats the download and signature check using the click's service and token. Returns
        /// the verified file path, or null after reporting a bad signature or when no flow is
        /// active.
        /// </summary>
        private async Task<string> ReDownloadAndVerifyAsync(UpgradeResolveResult resolveResult)
        {
            // Both fields are set only while UpgradeButton_Click is running.
            if (this._downloadService == null || this._cts == null)
            {
                return null;
            }

            this.DownloadProgressBar.Value = 0;
            this.DownloadStatusText.Text = Properties.Resources.PremiumPromo_DownloadStarting;

            // Updates only the percentage. Unlike the first download, no byte counts are shown.
            var progress = new System.Progress<(long bytesReceived, long totalBytes)>(p =>
            {
                if (p.totalBytes > 0)
                {
                    this.DownloadProgressBar.Value = (int)((p.bytesReceived * 100L) / p.totalBytes);
                }
            });

            string downloadedFile = await this._downloadService.DownloadAsync(resolveResult, progress, this._cts.Token);

            this.DownloadStatusText.Text = Properties.Resources.PremiumPromo_VerifyingSignature;
            bool signatureValid = await Task.Run(() => this._downloadService.VerifySignature(downloadedFile));

            if (!signatureValid)
            {
                this._downloadService.Cleanup();
                MessageBox.Show(
                    Properties.Resources.PremiumPromo_Error_InvalidSignature,
                    SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.ResetDownloadUI();
                return null;
            }

            return downloadedFile;
        }

        private void CancelDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Null-conditional because the button can be clicked when no flow is running.
            // Otherwise the token cancels whichever operation is being awaited.
            this._cts?.Cancel();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Restores the state before the download, including re-enabling UpgradeButton and clearing
        /// _isDownloading, so the user can retry.
        /// </summary>
        private void ResetDownloadUI()
        {
            this._isDownloading = false;
            this.DownloadProgressPanel.Visibility = Visibility.Collapsed;
            this.ClosePanel.Visibility = Visibility.Visible;
            this.DownloadProgressBar.IsIndeterminate = false;
            this.DownloadProgressBar.Value = 0;
            this.DownloadStatusText.Text = string.Empty;
            this.UpgradeButton.IsEnabled = true;
        }

        /// <summary>
        /// Uses binary units: 1,536 bytes gives 1536 / 1024.0 = 1.5 KB, and 3,145,728 bytes gives
        /// 3.0 MB. Anything from 1 MiB up is shown in MB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
    }
}
