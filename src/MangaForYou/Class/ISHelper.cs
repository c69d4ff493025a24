/*
 * Unpacks a downloaded chapter archive from isolated storage into a folder for each manga and
 * chapter. WorkWithZipFile takes the manga and chapter folder names from the request tag, creates
 * the folders, then walks the archive's entries through UnZipper. It writes .htm pages under their
 * archive path, puts .jpg and .png images flat into a Resource subfolder, and skips all other
 * entries. StaysInFolder drops entries whose path could climb out of the target folder.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace MangaForYou.Class
{
    public class ISHelper
    {
        /// <summary>
        /// Unpacks the archive shared/transfers/&lt;requestTag&gt; into
        /// Shared/Download/&lt;manga&gt;/&lt;chapter&gt;. Any failure outside a single entry is
        /// shown to the user as a message box.
        /// </summary>
        public static void WorkWithZipFile(string requestTag)
        {
            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    string ext = "";
                    string fileName = "";

                    string[] strs = requestTag.Split(new char[] { '@' });
                    int chapterId = int.Parse(strs[0]);
                    string mangaName = strs[1];
                    string chapterName = strs[2].Substring(0, strs[2].LastIndexOf("."));

                    string unzipPath = string.Format("Shared/Download/{0}/{1}", mangaName, chapterName);

                    if (!isoFile.DirectoryExists(@"Shared/Download/" + mangaName))
                    {
                        isoFile.CreateDirectory(@"Shared/Download/" + mangaName);
                    }
                    // The Resource folder is created only together with a new chapter folder, so
                    // it exists whenever the chapter folder was made here.
                    if (!isoFile.DirectoryExists(unzipPath))
                    {
                        isoFile.CreateDirectory(unzipPath);
                        isoFile.CreateDirectory(string.Format("{0}/Resource", unzipPath));
                    }

                    // The archive is opened from shared/transfers under the exact tag name, and a
                    // missing file throws into the outer catch.
                    string fileUri = string.Format("shared/transfers/{0}", requestTag);
                    // Closed when the walk ends, so the archive can be deleted or downloaded again.
                    using (IsolatedStorageFileStream zipStream = new IsolatedStorageFileStream(fileUri, FileMode.Open, isoFile))
                    {
                        MangaForYou.UnZipper unzipper = new MangaForYou.UnZipper(zipStream);

                        foreach (var entryName in unzipper.GetFileNamesInZip())
                        {
                            // A failure on one entry is swallowed so that the remaining entries
                            // are still unpacked.
                            try
                            {
                                if (!StaysInFolder(entryName))
                                {
                                    continue;
                                }
                                // The extension is the text after the last dot and is compared
                                // case-sensitively, so "PNG" or "JPG" entries are skipped. A name
                                // with no dot yields the whole name.
                                ext = entryName.Substring(entryName.LastIndexOf(".") + 1);
                                Stream stream = unzipper.GetFileStream(entryName);

                                // Pages keep their path inside the archive, relative to unzipPath,
                                // and their folder is created first.
                                if (ext == "htm")
                                {
                                    try
                                    {
                                        StreamReader textReader = new StreamReader(stream);
                                        string text = textReader.ReadToEnd();

                                        // For "pages/1.htm" this creates unzipPath/pages/ and
                                        // writes the page there. An entry with no slash targets
                                        // unzipPath itself.
                                        isoFile.CreateDirectory(string.Format("{0}/{1}", unzipPath, entryName.Substring(0, entryName.LastIndexOf("/") + 1)));
                                        using (StreamWriter textWriter = new StreamWriter(new IsolatedStorageFileStream(string.Format("{0}/{1}", unzipPath, entryName), FileMode.Create, isoFile)))
                                        {
                                            textWriter.Write(text);
                                            textWriter.Close();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                if (ext == "jpg" || ext == "png")
                                {
                                    try
                                    {
                                        // Images keep only their file name, so "a/p1.jpg" and
                                        // "b/p1.jpg" both go to Resource/p1.jpg, and the later one
                                        // replaces the earlier.
                                        fileName = entryName.Substring(entryName.LastIndexOf("/") + 1);
                                        using (IsolatedStorageFileStream fileStream = isoFile.CreateFile(string.Format("{0}/Resource/{1}", unzipPath, fileName)))
                                        {
                                            // The whole entry is held in memory at once, sized by
                                            // the stream length, which is why running out of
                                            // memory is caught separately and reported to the
                                            // user.
                                            byte[] buffer = new byte[stream.Length];
                                            stream.Read(buffer, 0, buffer.Length);
                                            fileStream.Write(buffer, 0, buffer.Length);
                                            fileStream.Flush();
                                            fileStream.Close();
                                        }
                                    }
                                    catch (OutOfMemoryException ome)
                                    {
                                        System.Windows.MessageBox.Show("There is not enough memory to unzip file. Delete chapter and download again.");
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    isoFile.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures while parsing the tag, creating folders or opening the archive arrive
                // here and are shown as their message text.
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Returns false for a null or empty name, or when any segment split on '/' or '\' is
        /// exactly "..". So "../x.htm" is rejected, while "a/..b/x.htm" passes.
        /// </summary>
        private static bool StaysInFolder(string entryName)
        {
            if (string.IsNullOrEmpty(entryName))
            {
                return false;
            }
            foreach (string part in entryName.Split(new char[] { '/', '\\' }))
            {
                if (part == "..")
                {
                    return false;
                }
            }
            return true;
        }
    }
}
