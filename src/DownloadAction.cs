using Microsoft.Phone.BackgroundTransfer;
using DBDataContext.Model;

/// <summary>
/// structure Action for manipulate Backgroung Transfer
/// </summary>
public struct DownloadAction
{
    /// <summary>
    /// This is a value type, so copies of a DownloadAction share the same Chapter object.
    /// </summary>
    private BackgroundTransferRequest _request;
    private Chapter _chapter;
    private int _indexFromListBox;
    /// <summary>
    /// BackgroundTransferRequest
    /// </summary>
    public BackgroundTransferRequest Request
    {
        get
        {
            return _request;
        }
        set
        {
            // Assigning null is ignored and the previous request is kept.
            if (value != null)
            {
                _request = value;
            }
        }
    }
    /// <summary>
    /// Chapter value
    /// </summary>
    public Chapter Chapter
    {
        get
        {
            return this._chapter;
        }
        set
        {
            // Always stores a fresh Chapter holding copied fields, not the entity the data context
            // tracks. Setting null leaves a blank Chapter.
            this._chapter = new Chapter();
            SetValueForChapter(value);
        }
    }
    /// <summary>
    /// Index value from ListView
    /// </summary>
    public int IndexFromListBox
    {
        get
        {
            return _indexFromListBox;
        }
        set
        {
            _indexFromListBox = value;
        }
    }
    /// <summary>
    /// This should do, because when we use LINQ to get a chpater, the data line
    /// will change and cause us some problems.
    /// </summary>
    /// <param name="value">The chapter getted from DB by using LINQ</param>
    public void SetValueForChapter(Chapter value)
    {
        if (value != null)
        {
            // Only these five fields are copied. IsDownloaded and CurrentIndex stay at their
            // defaults.
            this._chapter._mangaId = value._mangaId;
            this._chapter.ChapterId = value.ChapterId;
            this._chapter.ChapterFileLink = value.ChapterFileLink;
            this._chapter.ChapterFileName = value.ChapterFileName;
            this._chapter.ChapterName = value.ChapterName;
        }
    }
}
