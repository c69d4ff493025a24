/*
 * Covers startup and navigation. Startup copies the reference database and keeps it across
 * restarts. The main and About pages print fixed text, and the app-bar buttons open pages in the
 * order tapped.
 */
using System.Linq;
using Boku_to_Issho;
using Xunit;

namespace Boku.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void Start_copies_the_reference_database_once_and_loads_the_mangas()
        {
            Run();
            Assert.True(Store.FileExists("Shared/Database/MangaForYou.sdf"));
            Assert.True(Store.DirectoryExists("Shared/Download"));
            Assert.Equal("Sample Series", App.ViewModel.AllMangas.Single().Name);

            // A second start keeps the existing database, so index 5 survives.
            App.ViewModel.UpdateCurrentIndexByChapterID(2, 5);
            Run();
            Assert.Equal(5, Chapter(2).CurrentIndex);

            // With the file gone, the next start copies the reference again and the index returns
            // to 0.
            Store.DeleteFile("Shared/Database/MangaForYou.sdf");
            Run();
            Assert.Equal("Sample Series", App.ViewModel.AllMangas.Single().Name);
            Assert.Equal(0, Chapter(2).CurrentIndex);
        }

        [Fact]
        public void Main_page_shows_the_default_manga_and_its_chapters()
        {
            // Run with no commands returns output beginning with the main page's text.
            Assert.StartsWith(string.Join("\n",
                "== MainPage ==",
                "Sample Series",
                "Status: Ongoing",
                "A sample series of three short chapters with blank placeholder pages.",
                "[0] chapter01 <Download> <Read> <Delete>",
                "[1] chapter02 <Download> <Read> <Delete>",
                "[2] chapter03 <Download> <Read> <Delete>",
                "app bar: home | downloads | about"), Run());
        }

        [Fact]
        public void About_page_shows_the_manga_name()
        {
            Assert.Contains("== AboutPage ==\nabout\nSample Series\n", Run("tap about"));
        }

        [Fact]
        public void App_bar_buttons_open_the_pages()
        {
            string shown = Run("tap downloads", "tap about", "tap download", "tap home");
            // Trimming each "== Name ==" header gives the visit order. "tap download" on the About
            // page opens DownloadPage.
            Assert.Equal(new[] { "MainPage", "DownloadPage", "AboutPage", "DownloadPage", "MainPage" },
                shown.Split('\n').Where(line => line.StartsWith("== ")).Select(line => line.Trim('=', ' ')));
            Assert.Contains("== DownloadPage ==\ndownloads\nThere are no downloads.\n", shown);
        }
    }
}
