using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using DBViewModel.ViewModel;
using System.Data.Linq;
using DBDataContext.Model;
using Microsoft.Phone.BackgroundTransfer;
using System;
using System.IO.IsolatedStorage;
using System.IO;
using System.Collections.Generic;

namespace Boku_to_Issho
{
    public partial class App : Application
    {
        private static DBViewModel.ViewModel.MangaForYouViewModel _viewModel = null;

        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Provides static access to the view model that lists the manga.
        /// </summary>
        /// <returns>The view model of the Application.</returns>
        public static MangaForYouViewModel ViewModel
        {
            get
            {
                // Null until the constructor has built the view model, and it stays null if that
                // failed.
                return _viewModel;
            }
        }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;
            
            // Standard Silverlight initialization
            InitializeComponent();
            
            // Phone-specific initialization
            InitializePhoneApplication();

			// Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
            MoveReferenceDatabase();
            // The path must match where MoveReferenceDatabase copies the file, and the copy runs
            // first so the view model opens the local copy rather than a missing one.
            string connectionString = "Data Source=isostore:Shared/Database/MangaForYou.sdf";           
            try
            {
                // If construction or loading throws, _viewModel stays null and every page reading
                // App.ViewModel gets null.
                _viewModel = new MangaForYouViewModel(connectionString);
                _viewModel.LoadAllMangas();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        
        /// <summary>
        /// Move the package database to the isolated storage for next using
        /// </summary>
        public static void MoveReferenceDatabase()
        {
            try
            {
                // Download is the root under which downloaded chapters are kept; it is created on
                // every start if absent.
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                if (!isoStore.DirectoryExists("/Shared/Download"))
                {
                    isoStore.CreateDirectory("/Shared/Download");
                }
                // copy the file to streamResourceInfo
                using (Stream resource = GetResourceStream(new Uri("Database/MangaForYou.sdf", UriKind.Relative)).Stream)
                {
                    // The copy is made whenever the file is missing. It is written under another
                    // name and renamed once complete, so a copy cut short is made again on the
                    // next start.
                    if (!isoStore.DirectoryExists("/Shared/Database"))
                    {
                        isoStore.CreateDirectory("/Shared/Database");
                    }
                    // if the path of isolastestoragefile it does not exit please create it now.
                    //if not the file can't not init 
                    if (!isoStore.FileExists("Shared/Database/MangaForYou.sdf"))
                    {
                        //create a blank copy of the source file since the original file can not move directly. 
                        using (IsolatedStorageFileStream fileStream = isoStore.CreateFile("Shared/Database/MangaForYou.sdf.part"))
                        {
                            // move the data to isolated stored
                            byte[] data = new byte[4096];
                            // Read returns 0 at end of stream, which ends the loop. Only
                            // bytesRead bytes are written, so a short final block is not
                            // padded with stale buffer contents.
                            int bytesRead = -1;

                            while ((bytesRead = resource.Read(data, 0, data.Length)) > 0)
                            {
                                fileStream.Write(data, 0, bytesRead);
                            }
                            //close the fileStream
                        }
                        isoStore.MoveFile("Shared/Database/MangaForYou.sdf.part", "Shared/Database/MangaForYou.sdf");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        
		private void RemoveAllBackgroundRequests()
        {
            // Remove all of the pending requests.
            try
            {
                // Each request is removed from the system-wide transfer queue of this app. A
                // failure here is reported but does not stop the caller.
                foreach (BackgroundTransferRequest transferToRemove in BackgroundTransferService.Requests)
                {
                    BackgroundTransferService.Remove(transferToRemove);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error happed when try to remove background transfer request(s). " + ex.Message);
            }
        }

        private void DeleteAllZipFiles()
        {
            //Initialize the isolated storage file
            try
            {
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // shared/transfers is the folder background downloads are written to, so this
                    // clears finished and partial chapter archives. Errors are swallowed.
                    foreach (string fileName in isoStore.GetFileNames("shared/transfers/*"))                    { isoStore.DeleteFile("shared/transfers/" + fileName); }
                  

                }
            }
            catch (Exception)
            {

            }
        }

		// Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

		// Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

		// Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        //Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }


		// Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }
		// Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            // Guards against wiring the frame events twice if this is called again.
            if (phoneApplicationInitialized)
                return;
            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // RootVisual is set on the first completed navigation, so the splash screen stays
            // until the first page is ready.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
