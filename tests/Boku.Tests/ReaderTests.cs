/*
 * Drives the reader through scripted commands and checks the image lines the app prints. Page
 * order, end stops, the saved page, zoom and pan, a malformed query string, and deleting a chapter
 * with nested folders are each checked.
 */
using System;
using System.Linq;
using System.Windows;
using Boku_to_Issho;
using Xunit;

namespace Boku.Tests
{
    public class ReaderTests : PhoneTest
    {
        /// <summary>
        /// Folder that holds chapter01's page images once it has been downloaded.
        /// </summary>
        private const string Resource = "Shared/Download/SampleSeries/chapter01/Resource";

        public ReaderTests()
        {
            // xUnit builds a new instance for each test, so every test starts with chapter01
            // downloaded: Download is tapped on item 0, confirmed with ok, then transfers.
            Run("tap 0 Download", "ok", "transfers");
        }

        private static string[] Images(string shown)
        {
            // Keeps only the "image " lines, and characters 6 to 8 are the three-digit number
            // right after that prefix.
            return shown.Split('\n').Where(line => line.StartsWith("image ")).ToArray();
        }

        [Fact]
        public void Reading_turns_pages_in_order_stops_at_both_ends_and_reopens_at_the_saved_page()
        {
            string[] swipes = Enumerable.Repeat(new[] { "swipe left", "show" }, 8).SelectMany(command => command).ToArray();
            string shown = Run(new[] { "tap 0 Read", "swipe right", "show" }.Concat(swipes).Concat(new[] { "tap about", "tap home", "tap 0 Read" }).ToArray());
            // Opening prints 101, and swipe right stays at 101 since there is no earlier page. The
            // first seven left swipes give 102 to 108, the eighth stays at 108, and reopening
            // shows 108 again, for eleven values in all.
            Assert.Equal(new[] { 101, 101, 102, 103, 104, 105, 106, 107, 108, 108, 108 },
                Images(shown).Select(line => int.Parse(line.Substring(6, 3))));
            // Page 108 is the eighth page, stored as index 7.
            Assert.Equal(7, Chapter(1).CurrentIndex);
        }

        [Fact]
        public void Zoom_blocks_page_turns_and_drags_pan_until_double_tap()
        {
            string shown = Run("tap 0 Read", "pinch 2", "swipe left", "show", "drag 10 5", "pinch 0.5", "show", "tap", "show",
                "doubletap", "drag 10 5", "swipe left", "show", "pinch 3", "hold", "show");
            // While scale is 2, a swipe shifts translate to -200,0 instead of turning the page.
            // The drag adds 10,5 and pinch 0.5 keeps scale 2, and a tap resets only translate.
            // Double tap restores scale 1, so the swipe turns to 102. Pinch 3 followed by hold
            // ends at scale 1.
            Assert.Equal(new[]
            {
                "image 101x140, scale 1, translate 0,0",
                "image 101x140, scale 2, translate -200,0",
                "image 101x140, scale 2, translate -190,5",
                "image 101x140, scale 2, translate 0,0",
                "image 102x140, scale 1, translate 0,0",
                "image 102x140, scale 1, translate 0,0",
            }, Images(shown));
        }

        [Fact]
        public void A_bad_query_string_shows_a_message_and_goes_back_to_the_main_page()
        {
            string message = null;
            // The handler records the text and answers OK so no dialog waits.
            MessageBox.Handler = (text, button) => { message = text; return MessageBoxResult.OK; };
            var app = new App();
            // curIndex=x is not a number, yet the expected message names ChapterID.
            app.RootFrame.Navigate(new Uri("/ContentPage.xaml?mangaName=SampleSeries&chapterId=1&chapterFileName=chapter01&curIndex=x", UriKind.Relative));
            Assert.Equal("ChapterID is incorrect.", message);
            Assert.IsType<MainPage>(app.RootFrame.Content);
        }

        [Fact]
        public void Delete_removes_the_chapter_with_its_nested_folders_and_resets_it_to_download_again()
        {
            // Nested folders under Resource mean the delete must remove contents recursively.
            Store.CreateDirectory(Resource + "/extra/deeper");
            Store.CreateFile(Resource + "/extra/deeper/page.png").Dispose();
            // Cancelling leaves the files and the index 1 saved by the single swipe.
            Run("tap 0 Read", "swipe left", "tap home", "tap 0 Delete", "cancel");
            Assert.True(Store.FileExists(Resource + "/001.png"));
            Assert.Equal(1, Chapter(1).CurrentIndex);

            // After confirming, reading fails: the output holds "Erorr: " as the app spells it,
            // and no image line.
            string shown = Run("tap 0 Delete", "ok", "tap 0 Read");
            Assert.False(Store.DirectoryExists("Shared/Download/SampleSeries/chapter01"));
            Assert.Equal(0, Chapter(1).IsDownloaded);
            Assert.Equal(0, Chapter(1).CurrentIndex);
            Assert.Contains("message: Erorr: ", shown);
            Assert.Empty(Images(shown));

            Run("tap 0 Download", "ok", "transfers");
            Assert.Equal(1, Chapter(1).IsDownloaded);
            Assert.True(Store.FileExists(Resource + "/001.png"));
        }
    }
}
