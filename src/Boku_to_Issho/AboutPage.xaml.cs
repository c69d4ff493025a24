/*
 * Shows the name of the manga that the view model loads by default once the page has loaded, and
 * wires the footer buttons: home and download navigate by relative URI, and about does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Boku_to_Issho
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();
            // The title is set each time the page raises Loaded, including when the user returns
            // to the page.
            Loaded += AboutPage_Loaded;
        }

        void AboutPage_Loaded(object sender, RoutedEventArgs e)
        {
            DBDataContext.Model.Manga manga = App.ViewModel.LoadMangaDefault();
            lblTitle.Text = manga.Name;
        }
        #region Footer
        // **************************************************
        // Footer
        // **************************************************
        private void homePageButton_Click(object sender, EventArgs e)
        {
            // Format with no arguments returns the text unchanged, and the relative URI names a
            // page in the app package.
            string URI = string.Format("/MainPage.xaml");
            this.NavigationService.Navigate(new Uri(URI, UriKind.Relative));
        }

        private void downloadPageButton_Click(object sender, EventArgs e)
        {
            string URI = string.Format("/DownloadPage.xaml");
            this.NavigationService.Navigate(new Uri(URI, UriKind.Relative));
        }

        private void aboutPageButton_Click(object sender, EventArgs e)
        {
        }
        #endregion
    }
}
