using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Boku_to_Issho
{
    /// <summary>
    /// The manga directory: every manga the app loaded at start, by name.
    /// </summary>
    public partial class DirectoryPage : PhoneApplicationPage
    {
        public DirectoryPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            ListManga.ItemsSource = App.ViewModel.AllMangas;
        }

        // The main page shows the default manga, so choosing a manga opens it.
        private void btnManga_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        #region Footer
        private void homePageButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        private void downloadPageButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/DownloadPage.xaml", UriKind.Relative));
        }

        private void aboutPageButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/AboutPage.xaml", UriKind.Relative));
        }
        #endregion
    }
}
