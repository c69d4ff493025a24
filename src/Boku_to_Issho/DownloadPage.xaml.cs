using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;

namespace Boku_to_Issho
{
    public partial class DownloadPage : PhoneApplicationPage
    {
        /// <summary>
        /// Set while transfers are processed on navigation and read afterwards to show at most one
        /// message per waiting reason, however many transfers share it.
        /// </summary>
        private bool WaitingForExternalPower;
        private bool WaitingForExternalPowerDueToBatterySaverMode;
        private bool WaitingForNonVoiceBlockingNetwork;
        private bool WaitingForWiFi;

        public DownloadPage()
        {
            InitializeComponent();
        }
               
        /// <summary>
        /// Despite its name this builds no list: it only disposes the request objects the service
        /// hands out, and every later read of Requests gets fresh ones.
        /// </summary>
        private void UpdateRequestsList()
        {
            // The Requests property returns new references each time,
            // so make sure to dispose the old ones first.
            if (BackgroundTransferService.Requests != null)
            {
                foreach (var transfer in BackgroundTransferService.Requests)
                {
                    transfer.Dispose();
                }
            }
        }

        // Update the UI with information about each transfer.
        private void UpdateUI()
        {
            UpdateRequestsList();
            // Requests is read again here, so the count and the bound list come from separate
            // snapshots of the queue.
            if (BackgroundTransferService.Requests.Count() > 0)
            {
                EmptyTextBlock.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                EmptyTextBlock.Visibility = System.Windows.Visibility.Visible;
            }
            // Binding to a fresh Requests snapshot on every progress or status event re-creates
            // the list rows each time.
            TransferListBox.ItemsSource = BackgroundTransferService.Requests;
        }

        // Page is navigated to.
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Reset on each navigation so a warning is shown only for transfers still waiting now.
            WaitingForExternalPower = false;
            WaitingForExternalPowerDueToBatterySaverMode = false;
            WaitingForNonVoiceBlockingNetwork = false;
            WaitingForWiFi = false;
            // Must run before UpdateUI, because processing can remove finished or failed requests
            // that should then not be listed.
            InitialTransferStatusCheck();
            UpdateUI();
        }

        private void InitialTransferStatusCheck()
        {
            UpdateRequestsList();
            // Handlers are wired on the same objects ProcessTransfer then receives, so later
            // events reach this page instance.
            foreach (var transfer in BackgroundTransferService.Requests)
            {
                // Its necessary to re-wire these events on navigation.
                transfer.TransferStatusChanged += new
                    EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                transfer.TransferProgressChanged += new
                    EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);

                // Process the transfer.
                ProcessTransfer(transfer);
            }

            if (WaitingForExternalPower)
            {
                MessageBox.Show("You have one or more file transfers waiting for external power. " +
                    "Connect your device to external power to continue transferring.");
            }

            if (WaitingForExternalPowerDueToBatterySaverMode)
            {
                MessageBox.Show("You have one or more file transfers waiting for external power. " +
                    "Connect your device to external power or disable Battery Saver Mode to continue transferring.");
            }

            if (WaitingForNonVoiceBlockingNetwork)
            {
                MessageBox.Show("You have one or more file transfers waiting for a network that " +
                    "supports simultaneous voice and data.");
            }

            if (WaitingForWiFi)
            {
                MessageBox.Show("You have one or more file transfers waiting for a WiFi connection. " +
                    "Connect your device to a WiFi network to continue transferring.");
            }
        }

        /// <summary>
        /// Completed with status 200 or 206 unpacks the archive and drops the request, and any
        /// other code, 0 included, puts the chapter back to state 0 and drops it as failed.
        /// </summary>
        private void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            switch (transfer.TransferStatus)
            {
                case TransferStatus.Completed:

                    // If the status code of a completed transfer is 200 or 206, the
                    // transfer was successful
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        string[] splits = transfer.Tag.Split('@');
                        int chapterId = int.Parse(splits[0]);
                        string zipFolder = splits[1];
                        string zipfileNameDownloaded = splits[2].Substring(0, splits[2].LastIndexOf("."));

                        // WorkWithDB;
                        DBDataContext.Model.Chapter chapter = App.ViewModel.GetChaptersById(chapterId);
                        // Only a chapter whose state is 2 is marked and unpacked, so a second
                        // completed event for the same request does not unpack it twice.
                        if (chapter.IsDownloaded == 2)
                        {
                            App.ViewModel.UpdateIsDownloadedByChapterId(chapter.ChapterId);
                            MangaForYou.Class.ISHelper.WorkWithZipFile(transfer.Tag);                           
                        }

                        // Remove the transfer request in order to make room in the
                        // queue for more transfers. Transfers are not automatically
                        // removed by the system.
                        RemoveTransferRequest(transfer.RequestId);
                    }
                    else if (transfer.StatusCode == 0)
                    {
                        // This does not mean the transfer was successful.
                        // Could be a server or disk space issue.
                        DownloadError(transfer);
                    }
                    else
                    {
                        // The transfer was not successful.
                        DownloadError(transfer);
                    }
                    break;

                case TransferStatus.Transferring:
                    // Nothing to do while the transfer is in progress.
                    break;

                // Every waiting state is noted for its warning and ends the same way: the chapter
                // goes back to needing a download and the request is removed.
                case TransferStatus.WaitingForExternalPower:
                    WaitingForExternalPower = true;
                    DownloadError(transfer);
                    break;

                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                    WaitingForExternalPowerDueToBatterySaverMode = true;
                    DownloadError(transfer);
                    break;

                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    WaitingForNonVoiceBlockingNetwork = true;
                    DownloadError(transfer);
                    break;

                case TransferStatus.WaitingForWiFi:
                    WaitingForWiFi = true;
                    DownloadError(transfer);
                    break;
            }
        }

        /// <summary>
        /// Resets the chapter's download state and drops the request. Errors are shown to the user
        /// and not rethrown, so processing of other transfers goes on.
        /// </summary>
        private void DownloadError(BackgroundTransferRequest transfer)
        {
            try
            {
               string[] splits = transfer.Tag.Split('@');
               int chapterId = int.Parse(splits[0]);
               string zipFolder = splits[1];
               string zipfileNameDownloaded = splits[2].Substring(0, splits[2].LastIndexOf("."));
                // WorkWithDB;
                App.ViewModel.UpdateNeedToDownloadByChapterId(chapterId);
                RemoveTransferRequest(transfer.RequestId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        // Handles the event that is triggered when a transfer's status has changed.
        void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            // The transfer's status has changed. Process the changes.
            ProcessTransfer(e.Request);
            UpdateUI();
        }

        // Handles the event that is triggered when a transfer's progress has changed.
        void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            UpdateUI();
        }

        // Remove a transfer from the background transfer service.
        private void RemoveTransferRequest(string transferID)
        {
            // Use Find to retrieve the transfer request with the specified ID.
            BackgroundTransferRequest transferToRemove = BackgroundTransferService.Find(transferID);
            // Try to remove the transfer from the background transfer service.
            try
            {
                // remove the transfer request, will throw an exception if the  
                // transfer is still in the process of stopping the transfer.  
                if (transferToRemove != null)
                {
                    BackgroundTransferService.Remove(transferToRemove);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }            
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // remove the transfer request, will throw an exception if the  
            // transfer is still in the process of stopping the transfer.  
            try
            {   // Dialog for confirmation 
                MessageBoxResult res = MessageBox.Show("Do you want to delete this content?", "Confirm",
                        MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.OK)
                {
                    // The cancel button's Tag is bound to RequestId in the page markup.
                    string downloadId = (sender as Button).Tag as string;
                    string tag = "";
                    foreach (BackgroundTransferRequest transfer in BackgroundTransferService.Requests)
                    {
                        if (transfer.RequestId == downloadId)
                        {
                            tag = transfer.Tag;
                        }
                    }
                    // If no request matched, tag stays "" and int.Parse throws. The catch below
                    // then shows the error, and nothing changes.
                    string[] splits = tag.Split('@');
                    int chapterId = int.Parse(splits[0]);
                    string zipFolder = splits[1];
                    string zipfileNameDownloaded = splits[2].Substring(0, splits[2].LastIndexOf("."));
                    // WorkWithDB;
                    App.ViewModel.UpdateNeedToDownloadByChapterId(chapterId);
                    // The database is updated before the request is removed. If removal fails, the
                    // chapter is still marked as needing a download.
                    RemoveTransferRequest(downloadId);
                    UpdateUI();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            
        }
        
        #region Footer
        // **************************************************
        // Footer
        // **************************************************
        private void homePageButton_Click(object sender, EventArgs e)
        {
            string URI = string.Format("/MainPage.xaml");
            this.NavigationService.Navigate(new Uri(URI, UriKind.Relative));
        }

        private void downloadPageButton_Click(object sender, EventArgs e)
        {}

        private void aboutPageButton_Click(object sender, EventArgs e)
        {
            string URI = string.Format("/AboutPage.xaml");
            this.NavigationService.Navigate(new Uri(URI, UriKind.Relative));
        }
        #endregion
    }
}
