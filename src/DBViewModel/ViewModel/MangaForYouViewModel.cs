using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DBDataContext.Model;

namespace DBViewModel.ViewModel
{
    /// <summary>
    /// Wraps one LINQ to SQL context. Property setters raise PropertyChanged so bound pages pick up
    /// a replaced collection.
    /// </summary>
    public class MangaForYouViewModel : INotifyPropertyChanged
    {
        // LINQ to SQL data context for the local database.
        private MangaForYouDataContext MangaForYouDB;

        // Class constructor, create the data context object.
        public MangaForYouViewModel(string connectionString)
        {
            MangaForYouDB = new MangaForYouDataContext(connectionString);
        }
        // Write changes in the data context to the database.
        public void SaveChangesToDB()
        {
            // Submits every pending change this context tracks, including edits made elsewhere on
            // entities it returned.
            MangaForYouDB.SubmitChanges();
        }

        #region Property Changed Event

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify the page that a data property in the view model has changed
        private void NotifyPropertyChanged(String propertyName)
        {
            // The event is raised only when at least one handler is attached.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Property
        ////The AllMangas collection property returns a collection to the UI
        private ObservableCollection<Manga> _allMangas;
        public ObservableCollection<Manga> AllMangas
        {
            get
            {
                return _allMangas;
            }
            set
            {
                _allMangas = value;
                // This fires only when the whole collection is replaced. Adding to or removing
                // from it raises the collection's own events instead.
                NotifyPropertyChanged("AllMangas");
            }
        }
        ////The AllChapters collection property returns a collection to the UI
        private ObservableCollection<Chapter> _allChapters;
        public ObservableCollection<Chapter> AllChapters
        {
            get
            {
                return _allChapters;
            }
            set
            {
                _allChapters = value;
                NotifyPropertyChanged("AllChapters");
            }
        }
        private List<Chapter> _chaptersList;
        public List<Chapter> ChaptersList
        {
            get
            {
                return _chaptersList;
            }
            set
            {
                _chaptersList = value;
                NotifyPropertyChanged("ChaptersList");
            }
        }
        #endregion

        #region Load data for viewing
        // Query database and load all manga data in Database.
        public void LoadAllMangas()
        {
            try
            {
                var listAllMangasEnumerable = (from allMangas in MangaForYouDB.Mangas
                                          select allMangas);
                // The query runs here, while the collection is built. If it fails, the exception
                // is swallowed and AllMangas keeps its previous value.
                AllMangas = new ObservableCollection<Manga>(listAllMangasEnumerable);
            }
            catch (Exception)
            {
            }
        }
        // Query database and load all chapter data in Database.
        public void LoadAllChapters()
        {
            try
            {
                var listchapters = (from allChapters in MangaForYouDB.Chapters
                                                 select allChapters);
                AllChapters = new ObservableCollection<Chapter>(listchapters);
            }
            catch
            {
            }
        }
        /// <summary>
        /// This method return the first Manga datacontext.
        /// </summary>
        /// <returns></returns>
        public Manga LoadMangaDefault()
        {
            try
            {
                // First throws on an empty table, and the catch turns that into null. Null
                // therefore means there are no mangas or the query failed.
                var manga = (from mangas in MangaForYouDB.Mangas select mangas).First();
                return manga;
            }
            catch
            {
                return null;
            }
        }
        // Query database and load all data in Database by mangaId. This method for viewing the chapter under manga information. 
        public void GetChapterListByMangaId(int mangaId)
        {
            try
            {
                var chapterMangas = (from chapters in MangaForYouDB.Chapters
                                     where chapters._mangaId == mangaId 
                                                  orderby chapters.ChapterName
                                                  select chapters);
                // Replaces AllChapters with this manga's chapters ordered by ChapterName. On
                // failure the previous list stays.
                AllChapters = new ObservableCollection<Chapter>(chapterMangas);

            }
            catch
            {

            }
        }
        /// <summary>
        /// This method return chapter base on chapterId
        /// </summary>
        /// <param name="chapterId"></param>
        /// <returns></returns>
        public Chapter GetChaptersById(int chapterId)
        {
            // There is no catch here. First throws when no chapter has this id, unlike the lookups
            // that return null.
            var chapters = (from chap in MangaForYouDB.Chapters where chap.ChapterId == chapterId select chap).First();
            return chapters;
        }
        /// <summary>
        /// Get Manga by Manga ID
        /// </summary>
        /// <param name="mangaId"></param>
        /// <returns></returns>
        public Manga GetMangaById(int mangaId)
        {
            var manga = (from mangas in MangaForYouDB.Mangas where mangas.MangaId == mangaId select mangas).First();
            return manga;
        }
        /// <summary>
        /// Mark chapter as needing download
        /// </summary>
        /// <param name="chapterId"></param>
        /// <returns></returns>
        public bool UpdateNeedToDownloadByChapterId(int chapterId)
        {
            try
            {
                var chapter = (from chap in MangaForYouDB.Chapters
                               where chap.ChapterId == chapterId
                               select chap).First();
                // IsDownloaded states: 0 means it needs downloading, 2 means downloading, 1 means
                // downloaded. Returns false if no chapter matches or the submit fails.
                chapter.IsDownloaded = 0;
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Update Chapter on downloding
        /// </summary>
        /// <param name="chapterId"></param>
        /// <returns></returns>
        public bool UpdateDownloadingById(int chapterId)
        {
            try
            {
                var chapter = (from chap in MangaForYouDB.Chapters
                               where chap.ChapterId == chapterId
                               select chap).First();
                // State 2 means downloading. Returns false if no chapter matches or the submit
                // fails.
                chapter.IsDownloaded = 2;
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Mark chapter as downloaded by chapterId
        /// </summary>
        /// <param name="chapterId"></param>
        /// <returns></returns>
        public bool UpdateIsDownloadedByChapterId(int chapterId)
        {
            try
            {
                var chapter = (from chap in MangaForYouDB.Chapters
                               where chap.ChapterId == chapterId
                               select chap).First();
                // State 1 means downloaded. This is the same result as
                // UpdateChapterByChapterFileName, but keyed by id.
                chapter.IsDownloaded = 1;
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This method return a chapter with Chapter file name in background task
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public Chapter GetChapterByChapterFileName(string tag)
        {
            try
            {
                // The tag is matched against ChapterFileName. Returns null when nothing matches.
                var chapter = (from chap in MangaForYouDB.Chapters
                               where chap.ChapterFileName == tag
                               select chap).First();
                return chapter;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mark the chapter with Chapter file name as downloaded in background task
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public bool UpdateChapterByChapterFileName(string tag)
        {
            try
            {
                var chapter = (from chap in MangaForYouDB.Chapters
                               where chap.ChapterFileName == tag
                               select chap).First();
                // Sets the same downloaded state as UpdateIsDownloadedByChapterId, keyed by file
                // name instead of id.
                chapter.IsDownloaded = 1;
                MangaForYouDB.SubmitChanges();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Saves the reader's current page. Any failure is ignored, so the caller cannot tell
        /// whether it was stored.
        /// </summary>
        public void UpdateCurrentIndexByChapterID(int chapterId, int curIndex)
        {
            try
            {
                var chapter = (from chap in MangaForYouDB.Chapters
                               where chap.ChapterId == chapterId
                               select chap).First();
                chapter.CurrentIndex = curIndex;
                MangaForYouDB.SubmitChanges();
            }
            catch
            {

            }
        }
        #endregion
    }
}
