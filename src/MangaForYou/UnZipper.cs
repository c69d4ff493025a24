using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.IO;

namespace MangaForYou
{
    /// <summary>
    /// Reads entry names by walking local file headers from the start of the stream. Extracting a
    /// single entry is left to Application.GetResourceStream.
    /// </summary>
    public class UnZipper
    {
        private Stream stream;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="zipFileStream">stream of the zip file</param>
        public UnZipper(Stream zipFileStream)
        {   // save the stream
            stream = zipFileStream;
        }

        /// <summary>
        /// Gets the specified stream from the zip file
        /// </summary>
        /// <param name="filename">filename of the stream to retrieve</param>
        /// <returns>The found stream or null not found</returns>
        public Stream GetFileStream(string filename)
        {
            Uri uri = new Uri(filename, UriKind.Relative);
            // The null content type lets GetResourceStream treat the stream as a zip package and
            // look up the relative path inside it.
            StreamResourceInfo info = new StreamResourceInfo(stream, null);
            StreamResourceInfo res = Application.GetResourceStream(info, uri);
            if (res != null)
                return res.Stream;
            return null;
        }

        /// <summary>
        /// Gets the names of all the files in the zip file
        /// </summary>
        /// <returns>a list of file names in the zip file</returns>
        public IEnumerable<string> GetFileNamesInZip()
        {           
            BinaryReader reader = new BinaryReader(stream);

            // Rewinds on every enumeration, so the shared stream's position moves with each pass
            // and with each entry read.
            stream.Seek(0, SeekOrigin.Begin);
            string name = null;
            while (ParseFileHeader(reader, out name))
            {
                yield return name;
            }
        }

        /// <summary>
        /// Parses the zip files header
        /// </summary>
        /// <param name="reader">Reader of the zip file</param>
        /// <returns>returns and true or false value for if the header can be read</returns>
        private static bool ParseFileHeader(BinaryReader reader, out string filename)
        {
            filename = null;
            if (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                // A header signature other than 0x04034b50, such as the central directory, ends
                // the walk, so only entries before it are returned.
                int token = reader.ReadInt32();
                // File Record
                if (token == 0x04034b50)
                {
                    // Skips version, flags, method, time, date and CRC (2+2+2+2+2+4 = 14 bytes) to
                    // reach the size fields.
                    reader.BaseStream.Seek(14, SeekOrigin.Current);

                    // Compressed File Length
                    int compressedLength = reader.ReadInt32();

                    // Uncompressed File Length
                    int uncompressedLength = reader.ReadInt32();

                    // filename
                    short filenameLength = reader.ReadInt16();
                    short extraLength = reader.ReadInt16();

                    // ReadChars decodes with the reader's default UTF-8 encoding, so it counts
                    // characters while the header gives a byte length. Names with multi-byte
                    // characters can misalign the stream.
                    filename = new string(reader.ReadChars(filenameLength));
                    if (string.IsNullOrEmpty(filename))
                        return false;

                    // Jumps over the extra field and compressed data to the next header. This
                    // relies on sizes being present in the local header.
                    reader.BaseStream.Seek(extraLength + compressedLength, SeekOrigin.Current);

                    // Entries with no uncompressed data, such as directories, are skipped by
                    // recursion, so one recursion level is used for each consecutive empty entry.
                    if (uncompressedLength == 0)
                        return ParseFileHeader(reader, out filename);
                    else
                        return true;
                }
            }

            return false;
        }
    }
}
