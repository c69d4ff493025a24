/*
 * Checks, through typed commands, how the main page leaves for Home while downloads are queued.
 * Cancelling the question keeps both transfers. Confirming removes them all, puts both chapters
 * back to state 0 and lets the user open the manga directory. Each Run starts the host on the
 * store and transfers the previous Run left behind.
 */
using Microsoft.Phone.BackgroundTransfer;
using Xunit;

namespace Boku.Tests
{
    public class DirectoryTests : PhoneTest
    {
        [Fact]
        public void Home_asks_then_removes_every_transfer_puts_its_chapter_back_and_opens_the_manga_directory()
        {
            string shown = Run("tap 0 Download", "ok", "tap 1 Download", "ok", "tap home", "cancel", "show");
            Assert.EndsWith("question: All requests will be removed when you go back Home Page, do you really want to go? (ok/cancel)\n== MainPage ==\n",
                shown.Substring(0, shown.LastIndexOf("== MainPage ==") + 15));
            Assert.Equal(2, System.Linq.Enumerable.Count(BackgroundTransferService.Requests));

            shown = Run("tap home", "ok", "tap 0 Sample Series");
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal(0, Chapter(1).IsDownloaded);
            Assert.Equal(0, Chapter(2).IsDownloaded);
            Assert.Contains("== DirectoryPage ==\ndirectory\n[0] <Sample Series>\n", shown);
            Assert.EndsWith("app bar: home | downloads | about\n", shown);
        }
    }
}
