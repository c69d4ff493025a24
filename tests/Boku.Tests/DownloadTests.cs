/*
 * Tests the chapter download path through the console host. Confirming Download queues a
 * background transfer and sets the chapter's IsDownloaded to 2. A finished transfer is unpacked
 * into the chapter's Resource folder and the state becomes 1. Failures, waiting states, cancels
 * and the queue limit remove the request and put the state back to 0. Successive Run calls share
 * the store and the queued requests, so a test can queue in one run and check what the next start
 * does. The links rewritten below point at port 8000, where the collection's ChapterServer
 * listens.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Boku_to_Issho;
using MangaForYou.Class;
using Microsoft.Phone.BackgroundTransfer;
using Xunit;

namespace Boku.Tests
{
    public class DownloadTests : PhoneTest
    {
        [Fact]
        public void Download_queues_the_chapter_and_a_finished_transfer_unpacks_every_page()
        {
            Run("tap 0 Download", "ok", "transfers");
            Assert.Equal(1, Chapter(1).IsDownloaded);
            // The expected names are "001.png" through "008.png": Range(1, 8) formatted with
            // "{0:000}". They are compared in sorted order with the files actually unpacked.
            Assert.Equal(Enumerable.Range(1, 8).Select(page => string.Format("{0:000}.png", page)),
                Store.GetFileNames("Shared/Download/SampleSeries/chapter01/Resource/*").OrderBy(name => name));
            Assert.Empty(BackgroundTransferService.Requests);
        }

        /// <summary>A stream that cannot seek, so an archive written to it has its sizes after each entry's data.</summary>
        private class Streamed : MemoryStream
        {
            public override bool CanSeek { get { return false; } }
        }

        [Fact]
        public void Unpacking_reads_a_streamed_archive_with_non_ascii_names_and_keeps_a_page_in_its_folder()
        {
            // A Run with no commands starts the host once, so the store holds what the app sets up
            // at start before ISHelper is called directly.
            Run();
            var archive = new Streamed();
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create))
            {
                // Two pages sit under a non-ASCII folder and one file under pages. The asserts
                // expect the pages to land directly in Resource, while pages/index.htm keeps its
                // folder under the chapter directory.
                foreach (string name in new[] { "ページ/001.png", "pages/index.htm", "ページ/002.png" })
                {
                    using (var entry = new StreamWriter(zip.CreateEntry(name).Open())) entry.Write(name);
                }
            }
            Store.CreateDirectory("shared/transfers");
            // ToArray still works after the ZipArchive has closed the MemoryStream. The file name
            // has the same form as a request's Tag, as seen in the downloads page test.
            using (Stream file = Store.CreateFile("shared/transfers/1@SampleSeries@chapter01.zip")) file.Write(archive.ToArray());

            ISHelper.WorkWithZipFile("1@SampleSeries@chapter01.zip");
            Assert.Equal(new[] { "001.png", "002.png" },
                Store.GetFileNames("Shared/Download/SampleSeries/chapter01/Resource/*").OrderBy(name => name));
            Assert.True(Store.FileExists("Shared/Download/SampleSeries/chapter01/pages/index.htm"));
        }

        [Fact]
        public void A_failed_status_code_or_no_answer_removes_the_request_and_puts_the_chapter_back()
        {
            Run();
            // Chapter 1 gets a file the server does not have, so the server answers with an error
            // status. Chapter 2 gets port 1, where no server answers. Saving makes the next Run
            // read these links.
            Chapter(1).ChapterFileLink = "http://localhost:8000/SampleSeries/missing.zip";
            Chapter(2).ChapterFileLink = "http://localhost:1/SampleSeries/chapter02.zip";
            App.ViewModel.SaveChangesToDB();

            Run("tap 0 Download", "ok", "tap 1 Download", "ok", "transfers");
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(0, Chapter(1).IsDownloaded);
            Assert.Equal(0, Chapter(2).IsDownloaded);
            Assert.False(Store.DirectoryExists("Shared/Download/SampleSeries/chapter01"));
        }

        [Fact]
        public void A_waiting_state_puts_the_chapter_back_and_removes_the_request()
        {
            // The condition command puts the queued transfer into the WaitingForWiFi state. The
            // message is matched with its double space as the app prints it.
            string shown = Run("tap 0 Download", "ok", "condition WaitingForWiFi");
            Assert.Contains("message: This device does not have wifi or  network connection.", shown);
            Assert.Equal(0, Chapter(1).IsDownloaded);
            Assert.Empty(BackgroundTransferService.Requests);
        }

        [Fact]
        public void Download_is_refused_at_three_queued_and_for_a_chapter_not_in_state_0()
        {
            // The second tap on chapter 0 comes while it is in state 2 and is refused with no
            // question, so no "ok" follows it. Chapters 1 and 2 then fill the queue to three.
            string shown = Run("tap 0 Download", "ok", "tap 0 Download", "tap 1 Download", "ok", "tap 2 Download", "ok");
            Assert.Contains("message: Logic was wrong", shown);
            Assert.Equal(3, BackgroundTransferService.Requests.Count());

            // Only chapter 1's state goes back to 0 while its request stays queued. The next tap
            // therefore passes the state check and meets the three-request limit, and the chapter
            // ends at 0 again.
            App.ViewModel.UpdateNeedToDownloadByChapterId(1);
            shown = Run("tap 0 Download", "ok");
            Assert.Contains("message: The maximum number of background file transfer requests", shown);
            Assert.Contains("message: Cannot download this content. Try again.", shown);
            Assert.Equal(0, Chapter(1).IsDownloaded);
            Assert.Equal(3, BackgroundTransferService.Requests.Count());
        }

        [Fact]
        public void Downloads_page_lists_the_transfers_and_cancel_puts_the_chapter_back()
        {
            // The first cancel tap is answered with cancel and keeps both rows. The second is
            // answered with ok and removes row 0, leaving only chapter 2's transfer.
            string shown = Run("tap 0 Download", "ok", "tap 1 Download", "ok", "tap downloads", "tap 0 cancel", "cancel", "tap 0 cancel", "ok", "show");
            Assert.Contains("downloads\n[0] Waiting 0 / 0 <cancel>\n[1] Waiting 0 / 0 <cancel>\n", shown);
            Assert.EndsWith("downloads\n[0] Waiting 0 / 0 <cancel>\napp bar: home | download | about\n", shown);
            Assert.Equal(0, Chapter(1).IsDownloaded);
            Assert.Equal(2, Chapter(2).IsDownloaded);
            Assert.Equal("2@SampleSeries@chapter02.zip", BackgroundTransferService.Requests.Single().Tag);
        }

        [Fact]
        public void Start_hooks_transfers_left_waiting_by_an_earlier_run_and_puts_their_chapters_back()
        {
            Run("tap 0 Download", "ok", "tap 1 Download", "ok");

            // This Run starts with the two requests queued by the previous one. Setting them to
            // waiting yields one wifi message each, hence the count of 2.
            string shown = Run("condition WaitingForWiFi", "tap downloads");
            Assert.Equal(2, Regex.Matches(shown, "message: This device does not have wifi or  network connection.").Count);
            Assert.Contains("There are no downloads.", shown);
            Assert.Equal(0, Chapter(1).IsDownloaded);
            Assert.Equal(0, Chapter(2).IsDownloaded);
        }

        [Fact]
        public void Start_unpacks_a_transfer_that_finished_while_the_app_was_closed()
        {
            Run("tap 0 Download", "ok");
            // The transfers are finished outside any Run, as if the phone completed them while the
            // app was closed. The chapter stays at 2 until the next start unpacks it.
            BackgroundTransferService.Load();
            BackgroundTransferService.RunQueued();
            Assert.Equal(2, Chapter(1).IsDownloaded);

            Run();
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(1, Chapter(1).IsDownloaded);
            Assert.Equal(8, Store.GetFileNames("Shared/Download/SampleSeries/chapter01/Resource/*").Length);
        }
    }
}
