/*
 * Maps two LINQ to SQL entities, Manga and Chapter, and a data context that exposes a table of
 * each. A manga owns many chapters. Each Chapter stores its manga's key in the internal _mangaId
 * column, and the two association properties keep that key and the in-memory references in step as
 * chapters are added to or removed from a manga's set. Each column property's setter raises
 * PropertyChanging before an actual change and PropertyChanged after it, so the context can track
 * edits and bound controls can refresh.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;

namespace DBDataContext.Model
{
    /// <summary>
    /// Maps the class to a database table; with no Name given, the table takes the class name.
    /// </summary>
    [Table]
    public class Manga : INotifyPropertyChanged, INotifyPropertyChanging
    {
        private int _mangaId;
        /// <summary>
        /// The database assigns this identity key on insert, and AutoSync.OnInsert copies it back
        /// into the object once the insert is submitted; until then a new manga holds 0.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int MangaId
        {
            get { return _mangaId; }
            set
            {
                // Assigning the value already held raises no events, so the context sees no change
                // and bound controls are not refreshed.
                if (_mangaId != value)
                {
                    NotifyPropertyChanging("MangaId");
                    _mangaId = value;
                    NotifyPropertyChanged("MangaId");
                }
            }
        }

        private string _name;
        [Column]
        public string Name
        {
            get { return _name; }
            set
            {
                // String != compares contents rather than references and treats two nulls as
                // equal, so assigning an equal name does nothing.
                if (_name != value)
                {
                    NotifyPropertyChanging("Name");
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        private string _folderName;
        [Column]
        public string FolderName
        {
            get { return _folderName; }
            set
            {
                if (_folderName != value)
                {
                    NotifyPropertyChanging("FolderName");
                    _folderName = value;
                    NotifyPropertyChanged("FolderName");
                }
            }
        }

        private bool _isCompleted;
        [Column]
        public bool IsCompleted
        {
            get { return _isCompleted; }
            set
            {
                if (_isCompleted != value)
                {
                    NotifyPropertyChanging("IsCompleted");
                    _isCompleted = value;
                    NotifyPropertyChanged("IsCompleted");
                }
            }
        }

        private string _imageName;
        [Column]
        public string ImageName
        {
            get { return _imageName; }
            set
            {
                if (_imageName != value)
                {
                    NotifyPropertyChanging("ImageName");
                    _imageName = value;
                    NotifyPropertyChanged("ImageName");
                }
            }
        }

        private string _description;
        [Column]
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description != value)
                {
                    NotifyPropertyChanging("Description");
                    _description = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }

        private EntitySet<Chapter> _chapters;
        /// <summary>
        /// The set holds the chapters whose _mangaId equals this MangaId; OtherKey names Chapter's
        /// internal field, which is itself a mapped column.
        /// </summary>
        [Association(Storage = "_chapters", OtherKey = "_mangaId", ThisKey = "MangaId")]
        public EntitySet<Chapter> Chapters
        {
            get { return this._chapters; }
            // Assign replaces the contents of the existing set instead of swapping the object, so
            // the attach and detach callbacks from the constructor keep firing.
            set { this._chapters.Assign(value); }
        }

        public Manga()
        {
            // The callbacks run as chapters enter or leave the set and keep each chapter's Manga
            // back-reference in step: adding a chapter to Chapters points it at this manga.
            this._chapters = new EntitySet<Chapter>(new Action<Chapter>(this.attach_Chapter), new Action<Chapter>(this.detach_Chapter));
        }

        private void attach_Chapter(Chapter chapter)
        {
            // Announces the change before the chapter's reference moves; only PropertyChanging is
            // raised here, not PropertyChanged.
            this.NotifyPropertyChanging("Chapter");
            // Going through the Chapter.Manga setter also copies MangaId into the chapter's key,
            // so for a manga not yet inserted the value copied at this moment is 0.
            chapter.Manga = this;
        }

        private void detach_Chapter(Chapter chapter)
        {
            this.NotifyPropertyChanging("Chapter");
            // The Chapter.Manga setter skips the key copy for null, so the chapter keeps its old
            // _mangaId.
            chapter.Manga = null;
        }

        #region Notify
        //http://www.silverlightshow.net/items/Two-way-databinding-with-Silverlight-5-LINQ-to-SQL.aspx
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            // The event is null when nothing has subscribed, so it is checked before being raised.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        private void NotifyPropertyChanging(string propertyName)
        {
            if (null != PropertyChanging)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }
        #endregion

    }

    [Table]
    public class Chapter: INotifyPropertyChanged, INotifyPropertyChanging
    {
        private int _chapterId;
        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int ChapterId
        {
            get { return _chapterId; }
            set
            {
                if (_chapterId != value)
                {
                    NotifyPropertyChanging("ChapterId");
                    _chapterId = value;
                    NotifyPropertyChanged("ChapterId");
                }
            }
        }

        private string _chapterName;
        [Column]
        public string ChapterName
        {
            get { return _chapterName; }
            set
            {
                if (_chapterName != value)
                {
                    NotifyPropertyChanging("ChapterName");
                    _chapterName = value;
                    NotifyPropertyChanged("ChapterName");
                }
            }
        }

        private string _chapterFileName;
        [Column]
        public string ChapterFileName
        {
            get { return _chapterFileName; }
            set
            {
                if (_chapterFileName != value)
                {
                    NotifyPropertyChanging("ChapterFileName");
                    _chapterFileName = value;
                    NotifyPropertyChanged("ChapterFileName");
                }
            }
        }

        private string _chapterFileLink;
        [Column]
        public string ChapterFileLink
        {
            get { return _chapterFileLink; }
            set
            {
                if (_chapterFileLink != value)
                {
                    NotifyPropertyChanging("ChapterFileLink");
                    _chapterFileLink = value;
                    NotifyPropertyChanged("ChapterFileLink");
                }
            }
        }

        /// <summary>
        /// Holds the download state as an integer, not a flag; the download page unpacks a
        /// completed transfer only when this is 2.
        /// </summary>
        private int _isDownloaded;
        [Column]
        public int IsDownloaded
        {
            get { return _isDownloaded; }
            set
            {
                if (_isDownloaded != value)
                {
                    NotifyPropertyChanging("IsDownloaded");
                    _isDownloaded = value;
                    NotifyPropertyChanged("IsDownloaded");
                }
            }
        }

        private int _currentIndex;
        [Column]
        public int CurrentIndex
        {
            get { return _currentIndex; }
            set
            {
                if (_currentIndex != value)
                {
                    NotifyPropertyChanging("CurrentIndex");
                    _currentIndex = value;
                    NotifyPropertyChanged("CurrentIndex");
                }
            }
        }

        // MangaId FK
        [Column]
        internal int _mangaId;
        /// <summary>
        /// Holds the loaded parent, which LINQ to SQL fills through the association below using
        /// _mangaId.
        /// </summary>
        private EntityRef<Manga> _manga;
        /// <summary>
        /// IsForeignKey marks this as the child side: the chapter's _mangaId refers to
        /// Manga.MangaId.
        /// </summary>
        [Association(Storage = "_manga", ThisKey = "_mangaId", OtherKey = "MangaId", IsForeignKey = true)]
        public Manga Manga
        {
            get { return _manga.Entity; }
            set
            {
                // Unlike the column setters, this one has no equality check, so assigning the same
                // manga still raises both events.
                this.NotifyPropertyChanging("Manga");
                this._manga.Entity = value;
                // Copies the parent's key into the foreign key column so the link is saved; a null
                // manga leaves the old key in place.
                if (value != null)
                    this._mangaId = value.MangaId;
                this.NotifyPropertyChanged("Manga");
            }
        }

        /// <summary>
        /// The database fills this version column, and LINQ to SQL checks it on update and delete
        /// instead of comparing every original column value, failing the change on a mismatch.
        /// </summary>
        [Column(IsVersion = true)]
        private Binary _version;

        #region Notify
        //http://www.silverlightshow.net/items/Two-way-databinding-with-Silverlight-5-LINQ-to-SQL.aspx
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        private void NotifyPropertyChanging(string propertyName)
        {
            if (null != PropertyChanging)
            {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }
        #endregion
    }

    /// <summary>
    /// The base DataContext constructor fills the public Table fields, so Chapters and Mangas can
    /// be queried as soon as the context is constructed.
    /// </summary>
    public class MangaForYouDataContext : DataContext
    {
        public Table<Chapter> Chapters;
        public Table<Manga> Mangas;

        /// <summary>
        /// The connection string goes unchanged to DataContext, which opens the database it names.
        /// </summary>
        public MangaForYouDataContext(string connectionString)
            : base(connectionString)
        { }
    }
}
