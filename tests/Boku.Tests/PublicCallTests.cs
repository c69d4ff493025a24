/*
 * Tests the app's public helpers and its view model by calling them directly rather than through
 * scripted gestures. They cover named-element lookup in the main page, the z-index converter on
 * the chapter list's item containers, recursive file listing in isolated storage, DownloadAction's
 * copy-on-set behaviour, and saving chapter changes to the database. Run, Store and Chapter are
 * inherited from PhoneTest.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Boku_to_Issho;
using ConvertData;
using DBDataContext.Model;
using DBViewModel.ViewModel;
using Microsoft.Phone.BackgroundTransfer;
using Xunit;

namespace Boku.Tests
{
    public class PublicCallTests : PhoneTest
    {
        /// <summary>
        /// Starts the app with no commands and casts the root frame's content to MainPage. The cast
        /// throws if startup leaves any other page showing.
        /// </summary>
        private static MainPage StartAtMainPage()
        {
            Run();
            return (MainPage)((App)Application.Current).RootFrame.Content;
        }

        [Fact]
        public void UIHelper_finds_named_elements_in_a_page()
        {
            MainPage page = StartAtMainPage();
            TextBlock text = null;
            // The ref argument starts as null, and the helper's return value is the TextBlock it
            // found.
            Assert.Equal("Sample Series", UIHelper.GetTextBlockByName(page, "txtMangaName", ref text).Text);
            ListBox list = null;
            UIHelper.GetChildByName(page, "ListChapter", ref list);
            Assert.Equal(3, list.Items.Count);
            TextBlock notAList = new TextBlock();
            // The name matches the ListBox, but the ref is typed TextBlock. The assertion below
            // expects the ref to come back null even though it started as a new TextBlock.
            UIHelper.GetChildByName(page, "ListChapter", ref notAList);
            Assert.Null(notAList);
        }

        [Fact]
        public void Converter_stacks_item_containers_in_reverse()
        {
            ListBox list = null;
            UIHelper.GetChildByName(StartAtMainPage(), "ListChapter", ref list);
            var converter = new ItemContainerToZIndexConverter();
            // Container i maps to -i, so the first item stays on top: 0, -1, -2.
            Assert.Equal(new object[] { 0, -1, -2 }, Enumerable.Range(0, 3)
                .Select(i => converter.Convert(VisualTreeHelper.GetChild(list, i), typeof(int), null, CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void GetAllFiles_lists_the_files_of_nested_folders()
        {
            Store.CreateDirectory("Shared/Download/A/B");
            // Disposing each stream at once leaves three empty files behind.
            foreach (string file in new[] { "top.png", "A/a.png", "A/B/b.png" }) Store.CreateFile("Shared/Download/" + file).Dispose();
            // Names come back relative to Shared/Download. Sorting them ordinally keeps the check
            // independent of enumeration order, and puts "A/B/b.png" before "A/a.png" because 'B'
            // (0x42) sorts below 'a' (0x61).
            Assert.Equal(new[] { "A/B/b.png", "A/a.png", "top.png" },
                FindingExistingFilesAndDirectories.GetAllFiles("Shared/Download/*", Store).OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void DownloadAction_keeps_a_copy_of_the_chapter_and_ignores_a_null_request()
        {
            Run();
            Chapter chapter = Chapter(2);
            chapter.IsDownloaded = 1;
            var request = new BackgroundTransferRequest(new Uri(chapter.ChapterFileLink));
            var action = new DownloadAction { Chapter = chapter, Request = request };
            // Assigning null keeps the request set earlier.
            action.Request = null;
            Assert.Same(request, action.Request);
            // The setter keeps a copy. It carries id, name, file name and link, but IsDownloaded
            // reads 0 rather than the 1 set on the source.
            Assert.NotSame(chapter, action.Chapter);
            Assert.Equal((2, "Chapter 02", "chapter02", chapter.ChapterFileLink, 0),
                (action.Chapter.ChapterId, action.Chapter.ChapterName, action.Chapter.ChapterFileName, action.Chapter.ChapterFileLink, action.Chapter.IsDownloaded));
        }

        [Fact]
        public void View_model_finds_and_updates_chapters_by_file_name_and_saves_them()
        {
            // Same isolated-storage database file that startup creates.
            const string database = "Data Source=isostore:Shared/Database/MangaForYou.sdf";
            Run();
            var viewModel = new MangaForYouViewModel(database);
            // The seeded database holds three chapters.
            viewModel.LoadAllChapters();
            Assert.Equal(3, viewModel.AllChapters.Count);
            Assert.Equal(2, viewModel.GetChapterByChapterFileName("chapter02").ChapterId);
            Assert.Null(viewModel.GetChapterByChapterFileName("missing"));
            // Returns true only when a chapter with that file name exists. The reload below shows
            // it sets IsDownloaded to 1.
            Assert.True(viewModel.UpdateChapterByChapterFileName("chapter02"));
            Assert.False(viewModel.UpdateChapterByChapterFileName("missing"));
            viewModel.GetChapterByChapterFileName("chapter03").CurrentIndex = 4;
            // A fresh view model on the same database then reads back both changes, with no
            // LoadAllChapters call before the lookups.
            viewModel.SaveChangesToDB();

            var again = new MangaForYouViewModel(database);
            Assert.Equal(1, again.GetChapterByChapterFileName("chapter02").IsDownloaded);
            Assert.Equal(4, again.GetChapterByChapterFileName("chapter03").CurrentIndex);
        }
    }
}
