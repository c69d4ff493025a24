/*
 * Drives a page that shows the default manga's chapters and downloads them as zip files through
 * the phone's background transfer service. OnNavigatedTo loads the manga and its chapters from
 * App.ViewModel, then hooks and processes every queued request. downloadChapter queues a request
 * whose Tag packs chapter id, manga folder and file name, and ProcessTransfer reads that Tag back
 * when the status changes. It then either marks the chapter downloaded and hands the zip to
 * ISHelper, or puts the chapter back through DownloadError. The manga field set on navigation
 * supplies the folder name for downloads, reading and deleting, so those buttons depend on
 * OnNavigatedTo having run first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Collections.Generic;
using System.Linq;
using DBViewModel.ViewModel;
using DBDataContext.Model;
using Microsoft.Phone.BackgroundTransfer;
using System;
using System.IO;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using MangaForYou.Class;

namespace Boku_to_Issho
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the manga shown on the page. Until OnNavigatedTo replaces it, this is an empty
        /// Manga, so FolderName in download tags and navigation URIs comes from this field.
        /// </summary>
        private Manga manga = new Manga();
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            
            // Set the data context of the listbox control to the sample data
            this.DataContext = App.ViewModel;            
        }

        /// <summary>
        /// Runs on every arrival at the page, including coming back from another page, so the
        /// chapter list and the transfer event hooks are set up again each time.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs args)
        {
            try
            {
                // The id of the default manga is the key for both the chapter list and the details
                // read below; any failure here skips the rest of the setup and only shows a
                // message.
                int mangaId = App.ViewModel.LoadMangaDefault().MangaId;
                //Load all chapter to the listbox at the first time
                App.ViewModel.GetChapterListByMangaId(mangaId);
                                
                //Bind all the chapter of a default manga to listbox
                ListChapter.ItemsSource = App.ViewModel.AllChapters;

                //Init manga information
                manga = App.ViewModel.GetMangaById(mangaId);
                // The three text blocks are filled from the manga re-read by id, not from the
                // object LoadMangaDefault returned.
                txtMangaName.Text = manga.Name;               
                txtDescription.Text = manga.Description;
                if (manga.IsCompleted) txtIsCompleted.Text = "Status: Completed."; else txtIsCompleted.Text = "Status: Ongoing";

                // Transfers queued earlier, even in an earlier run, are hooked and processed here.
                InitialTransferStatusCheck();
            }
            catch (OutOfMemoryException ex)
            {
                MessageBox.Show(ex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
#region Check and update status of downloaded chapter
        /// <summary>
        /// UpdateRequestsList runs before the loop, which then hooks both events on each request
        /// from a fresh enumeration of BackgroundTransferService.Requests and processes it once, so
        /// a request that finished while the page was away is handled now.
        /// </summary>
        private void InitialTransferStatusCheck()
        {
            UpdateRequestsList();
            // Verify the current transfer status for each transfer.
            foreach (var transfer in BackgroundTransferService.Requests)
            {     
                // These handlers are attached with +=, so a request that is hooked again on a
                // later arrival at the page gets one more subscription each time.
                transfer.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                transfer.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);                     
                ProcessTransfer(transfer);
            }
        }        

        /// <summary>
        /// Every status change goes through the same ProcessTransfer path used at start-up and just
        /// after queuing.
        /// </summary>
        private void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            ProcessTransfer(e.Request);
        }

        private void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            
        }
        
        /// <summary>
        /// Disposes each request object enumerated from BackgroundTransferService.Requests; when
        /// the count is zero the loop is skipped.
        /// </summary>
        private void UpdateRequestsList()
        {
            if (BackgroundTransferService.Requests.Count() > 0)
            {
                foreach (BackgroundTransferRequest transfer in BackgroundTransferService.Requests)
                {
                    transfer.Dispose();
                }
            }
        }

        private void UpdateUI()
        {
            UpdateRequestsList();
        }

        /// <summary>
        /// Looks the request up by id, so an id that is no longer queued gives null and nothing is
        /// done.
        /// </summary>
        private void RemoveTransferRequest(string transferID)
        {
            // Use Find to retrieve the transfer request with the specified ID.
            BackgroundTransferRequest transferToRemove = BackgroundTransferService.Find(transferID);

            // Remove the transfer request.
            if (null != transferToRemove)
            {
                try
                {
                    // A new delegate to the same instance method compares equal to the one added,
                    // so this unhooks the status handler before removal; the progress handler is
                    // left attached.
                    transferToRemove.TransferStatusChanged -= new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                    BackgroundTransferService.Remove(transferToRemove);
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }       

        /// <summary>
        /// Chooses the outcome of a request from its status and HTTP code. A request still None,
        /// Transferring or Unknown is left queued, so this method can be called again safely on
        /// later changes.
        /// </summary>
        private void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            int index = 0;
            switch (transfer.TransferStatus)
            {
                case TransferStatus.Completed:
                    // If the status code of a completed transfer is 200 or 206, the
                    // transfer was successful
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        string tag = transfer.Tag;
                        string[] temp = tag.Split('@');

                        // int.Parse throws on a Tag whose first part is not a number; nothing in
                        // this branch catches that, so the exception goes to the caller.
                        int chapterId = int.Parse(temp[0]);
                        string folderName = temp[1];
                        string fileName = temp[2];
                        string chapterFileName = fileName.Substring(0, fileName.LastIndexOf("."));          
                        Chapter chapter = App.ViewModel.GetChaptersById(chapterId);         
                        // Only a chapter whose IsDownloaded is 2 is marked as downloaded and has
                        // its zip processed; otherwise the request is just removed.
                        if(chapter.IsDownloaded == 2)
                        {
                            App.ViewModel.UpdateIsDownloadedByChapterId(chapter.ChapterId);
                            ISHelper.WorkWithZipFile(transfer.Tag);
                        }
                        // The request is removed in both cases once a 200 or 206 completion has
                        // been seen, so the same completion is not processed twice.
                        RemoveTransferRequest(transfer.RequestId);
                    }                                         
                    else if(0== transfer.StatusCode)
                    {
                        // No response arrived, as when no server answered: the chapter goes back
                        // to state 0 and the request is removed.
                        DownloadError(transfer, index);
                    }
                    else // the download failed, so the chapter is put back and the request is removed
                    {
                        DownloadError(transfer, index);
                    }
                    break;
                // Each waiting state shows a message and then goes through DownloadError, so the
                // request is dropped and the chapter put back instead of waiting for the condition
                // to pass.
                case TransferStatus.WaitingForExternalPower:
                    MessageBox.Show("The request is waiting for external power to be connected.");
                    DownloadError(transfer,index);
                    break;
                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                    MessageBox.Show("The request is waiting for the device to be connected to external power because the user has enabled Battery Saver mode on this device");
                    DownloadError(transfer, index);
                    break;
                case TransferStatus.WaitingForWiFi:
                    MessageBox.Show("This device does not have wifi or  network connection.");
                    DownloadError(transfer, index);
                    break;
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    MessageBox.Show("This device does not have wifi or network connection.");
                    DownloadError(transfer, index);
                    break;
                // These states fall through to default and change nothing; the request stays
                // queued until its next status change.
                case TransferStatus.None:

                case TransferStatus.Transferring:

                case TransferStatus.Unknown:

                default:
                    break;
            }
        }
        /// <summary>
        /// Resets the chapter named in the Tag and removes the request. A Tag that cannot be split
        /// into three parts or parsed makes the whole step fail at once and only show a message, so
        /// then neither the chapter nor the request is changed.
        /// </summary>
        private void DownloadError(BackgroundTransferRequest transfer, int index)
        {
            //Get chapterId, mangaName and fileName from tag
            try { 
            string tag = transfer.Tag;
            string[] temp = tag.Split('@');

            int chapterId = int.Parse(temp[0]);
            string folderName = temp[1];
            string fileName = temp[2];
            string chapterFileName = fileName.Substring(0, fileName.LastIndexOf("."));
            // The chapter is reset before the request is removed, so if removal fails the chapter
            // is already available for another download.
            App.ViewModel.UpdateNeedToDownloadByChapterId(chapterId);
            RemoveTransferRequest(transfer.RequestId);
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

#endregion
#region Chapter and File Path process

        /// <summary>
        /// Returns true only when the new request is still queued after its first status check,
        /// which is the condition btnDownload uses before marking the chapter as downloading.
        /// </summary>
        private bool downloadChapter(Chapter chapter)
        {
            // The cap is compared with exact equality to three queued requests for this
            // application.
            if ((BackgroundTransferService.Requests.Count()) == 3)
            {
                MessageBox.Show("The maximum number of background file transfer requests for this application has been exceeded. ");            
                return false;
            }            
            string downloadString = chapter.ChapterFileLink;
            // Escaping the link first lets a ChapterFileLink with spaces or other unescaped
            // characters form a valid Uri.
            Uri downloadUri = new Uri(Uri.EscapeUriString(downloadString), UriKind.RelativeOrAbsolute);
            BackgroundTransferRequest downloadRequest = new BackgroundTransferRequest(downloadUri);
            
            downloadRequest.Method = "GET";
            // The file name is the text after the last slash of the link; for a link ending in
            // /c12.zip it is c12.zip, and a link without a slash keeps its whole text.
            String downloadFileName = downloadString.Substring(downloadString.LastIndexOf("/") + 1);

            // use chapterId, manga folder and file name as the tag            
            string downloadTag = string.Format("{0}@{1}@{2}", chapter.ChapterId, manga.FolderName, downloadFileName);

            Uri fileLocation = new Uri("shared/transfers/" + downloadTag, UriKind.RelativeOrAbsolute);  

            downloadRequest.DownloadLocation = fileLocation;
            downloadRequest.Tag = downloadTag;
            // Allowing cellular and battery still leaves the waiting states for power and network
            // possible, which ProcessTransfer turns into errors.
            downloadRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;

            try
            {
                // Events are hooked only after Add succeeds, and the status is processed once
                // because it may already have changed. A request that processing removed, such as
                // one already waiting, is reported as not queued.
                BackgroundTransferService.Add(downloadRequest);
                // Hook the status change event
                downloadRequest.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                downloadRequest.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                ProcessTransfer(downloadRequest);
                return BackgroundTransferService.Find(downloadRequest.RequestId) != null;
            }
            catch
            {
                // On failure, any queued request with the same URI is removed, so a partly added
                // request does not hold one of the three places.
                foreach (BackgroundTransferRequest transfer in BackgroundTransferService.Requests)
                {
                    if (transfer.RequestUri == downloadRequest.RequestUri)
                    {
                        BackgroundTransferService.Remove(transfer);
                        break;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Get path of chapter
        /// </summary>
        /// <param name="fileName">path of file in the source database</param>
        /// <returns></returns>
        private string GetFileNameFromFile(String fileName)
        {
            try
            {
                int index1 = 0;
                int index2 = 0;
                int index3 = 0;
                index1 = fileName.LastIndexOf("/");
                index2 = fileName.LastIndexOf("@");
                index3 = fileName.LastIndexOf(".");
                return fileName.Substring(0, index1 + 1)  + fileName.Substring(index2 + 1, index3 - index2 - 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same computation as GetFileNameFromFile: the folder prefix plus the name between the
        /// last @ and the last dot.
        /// </summary>
        private string GetPathOfChapterFromRequestTag(String fileName)
        {
            try
            {
                int index1 = 0;
                int index2 = 0;
                int index3 = 0;
                index1 = fileName.LastIndexOf("/");
                index2 = fileName.LastIndexOf("@");
                index3 = fileName.LastIndexOf(".");
                return fileName.Substring(0, index1 + 1) + fileName.Substring(index2 + 1, index3 - index2 - 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return null;
        }

        private string GetMangaNameFromRequestTag(String fileName)
        {
            try
            {
                int index1 = 0;
                int index2 = 0;
                index1 = fileName.LastIndexOf("/");
                index2 = fileName.LastIndexOf("@");
                return fileName.Substring(index1 + 1, index2 - index1 -1 );
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return null;
        }
#endregion


#region Button event
        private void btnDownload_Click(Object sender, RoutedEventArgs e)
        {   
            try
            {
                // The clicked button sits inside a list item template, so its item is found by
                // walking up to the ListBoxItem and asking the generator for that container's
                // index.
                Button button = (Button)sender;
                ListBoxItem listBoxItem = UIHelper.FindAncestor<ListBoxItem>(button);

                int index = ListChapter.ItemContainerGenerator.IndexFromContainer(listBoxItem);

                Chapter chapter = (Chapter)ListChapter.Items[index];
                // Only a chapter in state 0 may be queued; the ViewModel update that follows runs
                // only when the request is still queued after its first check.
                if (chapter.IsDownloaded == 0)
                {
                    //Ask user to confirm
                    MessageBoxResult mgb = MessageBox.Show("Do you want to download this content?", "Confirm", MessageBoxButton.OKCancel);
                    if (mgb == MessageBoxResult.OK)
                    {
                        if (downloadChapter(chapter))
                            App.ViewModel.UpdateDownloadingById(chapter.ChapterId);
                        else
                            MessageBox.Show("Cannot download this content. Try again.");
                    }
                }else MessageBox.Show("Logic was wrong");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }        

        private void btnMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = (Button)sender;
                // The button's Tag is read through ToString and parsed, so it works whether the
                // Tag holds a number or its text.
                int chapterId = int.Parse(btn.Tag.ToString());
                //take the currentindex from database           
                Chapter chapter = App.ViewModel.GetChaptersById(chapterId);
                // The reader page gets folder, chapter id, chapter file name and the saved page
                // index as query values; with folder MyManga, chapter 12, file c12 and index 3 the
                // URI ends with mangaName=MyManga&chapterId=12&chapterFileName=c12&curIndex=3.
                String uri = String.Format("/ContentPage.xaml?mangaName={0}&chapterId={1}&chapterFileName={2}&curIndex={3}", manga.FolderName, chapter.ChapterId, chapter.ChapterFileName, chapter.CurrentIndex);
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void btnDelete_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult mgb = MessageBox.Show("Do you want to delete this content?", "Confirm", MessageBoxButton.OKCancel);
                if (mgb == MessageBoxResult.OK)
                {
                    Button button = (Button)sender;
                    // This cast unboxes the Tag directly, so here the Tag must hold a boxed int.
                    int chapterId = (int)button.Tag;

                    Chapter chapter = App.ViewModel.GetChaptersById(chapterId);                    

                    String chapterFileName = chapter.ChapterFileName;
                    String mangaFolderName = manga.FolderName;
 
                    // Files are removed before the chapter is reset to state 0 and its reading
                    // position set to 0; if deletion throws, the ViewModel is left unchanged.
                    DeleteFiles(mangaFolderName, chapterFileName);
                    App.ViewModel.UpdateNeedToDownloadByChapterId(chapterId);
                    //When delete current index set to 0
                    App.ViewModel.UpdateCurrentIndexByChapterID(chapterId,0);
                                      
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void DeleteFiles(String mangaFolderName, String chapterFileName)
        {
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The chapter's files live under Shared/Download/folder/chapter, for example
                // Shared/Download/MyManga/c12.
                string path = String.Format("Shared/Download/{0}/{1}", mangaFolderName, chapterFileName);
                foreach (String fileName in isoStore.GetFileNames(path+"/*"))
                { isoStore.DeleteFile(path + "/" + fileName); }

                // GetAllDirectories returns paths relative to the chapter folder, each parent
                // listed before its own sub directories.
                List<String> dirs = FindingExistingFilesAndDirectories.GetAllDirectories(path + "/*",isoStore);
                // Sub directories come after their parents, so delete from the deepest one
                dirs.Reverse();
                // Each directory is emptied of files before it is deleted, since a directory that
                // still holds files cannot be removed.
                foreach(String dir in dirs)
                {
                    foreach (String fileName in isoStore.GetFileNames(path + "/" + dir + "/*"))
                    { isoStore.DeleteFile(path + "/" + dir + "/" + fileName); }
                    
                    isoStore.DeleteDirectory(path + "/" + dir);
                }
                // The chapter folder is deleted last, after all its files and sub directories are
                // gone.
                isoStore.DeleteDirectory(path);
                isoStore.Dispose();
            }
        }

        // Load manga directory when the user clicks on the appbar home button.
        private void ApplicationBarIconButton_Click(Object sender, EventArgs e)
        {
            // Ask user to confirm                 
            MessageBoxResult mgb = MessageBox.Show("All requests will be removed when you go back Home Page, do you really want to go?", "Confirm", MessageBoxButton.OKCancel);
            if (mgb == MessageBoxResult.OK)
            {
                // Remove all of the pending requests.
                foreach (BackgroundTransferRequest transferToRemove in BackgroundTransferService.Requests)
                {
                    // Leaving for the home page drops every queued download, including ones for
                    // other chapters, as the prompt warns, and puts their chapters back to state 0.
                    DownloadError(transferToRemove, 0);
                }                
                // Navigation happens only after every request has been reset and removed, and only
                // when the user confirms.
                String uri = String.Format("/DirectoryPage.xaml");
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }

        // Load download page when the user clicks on the appbar page button.
        private void downloadPageButton_Click(Object sender, EventArgs e)
        {
            // Moving to the download page does not touch queued requests; their handlers here stay
            // attached.
            String uri = String.Format("/DownloadPage.xaml");
            this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        // Load about page when the user clicks on the appbar page button.
        private void aboutPageButton_Click(Object sender, EventArgs e)
        {
            String uri = String.Format("/AboutPage.xaml");
            this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }
        #endregion
    }
}
