/*
 * Shows one chapter's downloaded page images from isolated storage, one at a time, and lets the
 * reader turn pages, pan and zoom. Navigating in reads the manga, chapter folder, starting index
 * and chapter id from the query string and lists and sorts the chapter's files. SetSourceForImage
 * then loads the file at index into the img control. Swipes call MoveToNextPage or
 * MoveToPreviousPage, which shift index and reload. Pinch and drag gestures change the shared
 * transform, and isPinching switches dragging from page turning to panning. Leaving the page hands
 * the chapter id and current index to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

using System.Data.Linq;
using System.Data.Linq.Mapping;

using System.IO;
using System.IO.IsolatedStorage;

using System.Windows.Media.Imaging;

using DBViewModel.ViewModel;

namespace Boku_to_Issho
{
    public partial class ContentPage : PhoneApplicationPage
    {

        String strMangaName = "";
        String strChapterFileName = "";

	// For view image Start

        string[] listFileNames;
        string path = "";
        string searchPattern = "";
        byte[] data;
        int index;

        /// <summary>
        /// Identifies the chapter when the current index is handed to the view model on leaving the
        /// page.
        /// </summary>
        int chapterId;

        /// <summary>
        /// Fixed size given to the image control each time a page is loaded.
        /// </summary>
        double imgWidth = 480.0F;
        double imgHeight = 696.0F;


        double initialAngle, initialScale, radioScale;
        /// <summary>
        /// Set when a pinch starts and cleared only by a double tap or a new navigation to this
        /// page; while it is true, drags pan the image instead of turning pages.
        /// </summary>
        bool isPinching;
	
	// For view image End

        public ContentPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs args)
        {
            IDictionary<string, string> queryStrings = NavigationContext.QueryString;

            strMangaName = queryStrings["mangaName"];
            strChapterFileName = queryStrings["chapterFileName"];
            
            try
            {
                // curIndex lets reading resume at a saved page; a missing or non-numeric value for
                // either key ends up in the catch below.
                index = int.Parse(queryStrings["curIndex"]);
                chapterId = int.Parse(queryStrings["chapterId"]);
            }
            catch
            {
                index = 0;
                MessageBox.Show("ChapterID is incorrect.");

                String uri = String.Format("/MainPage.xaml");
                NavigationService.Navigate(new Uri(uri, UriKind.Relative));

                // Returning here skips listing the folder and loading an image for this visit.
                return;
            }

            // The page images are every file directly under this folder, in the order of their
            // names, and index picks from it.
            path = "Shared/Download/" + strMangaName + "/" + strChapterFileName + "/Resource/";
            // The trailing * matches every file name in the folder.
            searchPattern = path + "*";

            try
            {
                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    listFileNames = isf.GetFileNames(searchPattern);
                    // Isolated storage hands the names out in no set order.
                    Array.Sort(listFileNames, StringComparer.Ordinal);
                }

                // If the folder is empty, listFileNames[index] in SetSourceForImage throws, and
                // that method catches it, shows the error and returns to the main page.
                SetSourceForImage();
            }
            catch (Exception e)
            {
                MessageBox.Show("Erorr: " + e.Message);
            }

            isPinching = false;
        }

        private void SetSourceForImage()
        {
            try
            {
                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // GetFileNames returns bare names, so the folder path is put back in front to
                    // open the file.
                    using (IsolatedStorageFileStream isfs = isf.OpenFile((path + listFileNames[index]),
                        FileMode.Open, FileAccess.Read))
                    {
                        // The whole file is copied into memory so the bitmap decodes from a
                        // MemoryStream that outlives the isolated storage stream closed just
                        // after.
                        data = new byte[isfs.Length];
                        isfs.Read(data, 0, data.Length);
                        isfs.Close();

                        MemoryStream ms = new MemoryStream(data);

                        BitmapImage bitmap = new BitmapImage();
                        bitmap.SetSource(ms);

                        // The size is set again on every load, so each page starts in the same
                        // box.
                        img.Height = imgHeight;
                        img.Width = imgWidth;

                        img.Source = bitmap;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: " + e.Message);

                String uri = String.Format("/MainPage.xaml");
                NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                // Hands the current page index and chapter id to the view model; any exception
                // here, including one from the base call, is shown in a message box rather than
                // thrown.
                App.ViewModel.UpdateCurrentIndexByChapterID(chapterId, index);

                base.OnNavigatedFrom(e);
            } 
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        private void MoveToNextPage()
        {
            // Index moves first and is pulled back if it passes the end: with 10 files, index 9
            // becomes 10, fails the test and returns to 9 without a reload.
            index++;

            if (index < listFileNames.Count())
            {
                SetSourceForImage();
            }
            else
            {
                index = listFileNames.Count() - 1;
            }
        }

        private void MoveToPreviousPage()
        {
            // The same clamp applies at the start: index 0 becomes -1, is reset to 0, and the
            // image stays as it is.
            index--;

            if (index >= 0 )
            {
                SetSourceForImage();
            }
            else
            {
                index = 0;
            }
        }

        private void gl_DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
            if (!isPinching)
            {
                //Swap pages
                PhoneApplicationFrame frame = Application.Current.RootVisual as PhoneApplicationFrame;
                // Page turning works only in upright portrait; a rightward swipe (positive change)
                // goes back, a leftward one goes forward, and a purely vertical drag does nothing.
                if (frame.Orientation == PageOrientation.PortraitUp)
                {
                    if (e.HorizontalChange > 0)
                    {
                        MoveToPreviousPage();
                    }

                    if (e.HorizontalChange < 0)
                    {
                        MoveToNextPage();
                    }
                }
            }
        }

        private void OnTap(object sender, GestureEventArgs e)
        {
            // Recentres the image but keeps the current zoom.
            transform.TranslateX = transform.TranslateY = 0d;
        }

        private void OnDoubleTap(object sender, GestureEventArgs e)
        {
            transform.ScaleX = transform.ScaleY = 1d;
            // Clearing isPinching here turns swipes back into page turns after a zoom.
            isPinching = false;
        }

        private void OnHold(object sender, GestureEventArgs e)
        {
            transform.TranslateX = transform.TranslateY = 0d;
            transform.ScaleX = transform.ScaleY = 1;
            // Resets pan, zoom and rotation but leaves isPinching as it is, so swipes still pan
            // until a double tap.
            transform.Rotation = 0;
        }

        #region MyRegion

        private void OnDragStarted(object sender, DragStartedGestureEventArgs e)
        {
        }

        private void OnDragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            if (isPinching)
            {
                // Each drag step is added to the offsets, and this happens only once a pinch has
                // started.
                transform.TranslateX += e.HorizontalChange;
                transform.TranslateY += e.VerticalChange;
            }
        }

        private void OnDragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
        }

        private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            isPinching = true;
            // Zoom is measured from the scale at the start of the pinch, so repeated pinches build
            // on each other.
            initialScale = transform.ScaleX;
        }

        private void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            // Only spreading the fingers changes the scale: a ratio of 2 from an initial scale of
            // 1.5 gives 3, while a ratio below 1 leaves the scale unchanged, so pinching cannot
            // zoom out.
            if (e.DistanceRatio > 1)
            {
                transform.ScaleX = transform.ScaleY = initialScale * e.DistanceRatio;
            }
        }

        private void OnPinchCompleted(object sender, PinchGestureEventArgs e)
        {
        }

        private void OnFlick(object sender, FlickGestureEventArgs e)
        {
        }

        #endregion

        private void homePageButton_Click(object sender, EventArgs e)
        {
            String uri = String.Format("/MainPage.xaml");
            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        private void downloadPageButton_Click(object sender, EventArgs e)
        {
            String uri = String.Format("/DownloadPage.xaml");
            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        private void aboutPageButton_Click(object sender, EventArgs e)
        {
            String uri = String.Format("/AboutPage.xaml");
            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

    }
}
