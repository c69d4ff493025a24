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
                long headerOffset = reader.BaseStream.Position;
                // A header signature other than 0x04034b50, such as the central directory, ends
                // the walk, so only entries before it are returned.
                int token = reader.ReadInt32();
                // File Record
                if (token == 0x04034b50)
                {
                    // Skips version, reads the flags, then skips method, time, date and CRC
                    // (2+2+2+4 = 10 bytes) to reach the size fields.
                    reader.BaseStream.Seek(2, SeekOrigin.Current);
                    short flags = reader.ReadInt16();
                    reader.BaseStream.Seek(10, SeekOrigin.Current);

                    // Compressed File Length
                    int compressedLength = reader.ReadInt32();

                    // Uncompressed File Length
                    int uncompressedLength = reader.ReadInt32();

                    // filename
                    short filenameLength = reader.ReadInt16();
                    short extraLength = reader.ReadInt16();

                    // The header gives the name's length in bytes, which are read as UTF-8.
                    filename = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(filenameLength));
                    if (string.IsNullOrEmpty(filename))
                        return false;

                    // With flag bit 3 the local header holds zero sizes: they follow the data in a
                    // data descriptor and stand in the central directory.
                    if ((flags & 8) != 0)
                        ReadSizesFromCentralDirectory(reader, headerOffset, ref compressedLength, ref uncompressedLength);

                    // Jumps over the extra field and compressed data to the next header, and
                    // over the data descriptor (with or without its signature) where there is one.
                    reader.BaseStream.Seek(extraLength + compressedLength, SeekOrigin.Current);
                    if ((flags & 8) != 0)
                        reader.BaseStream.Seek(reader.ReadInt32() == 0x08074b50 ? 12 : 8, SeekOrigin.Current);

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

        /// <summary>
        /// Reads the sizes of the entry whose local header starts at headerOffset from the central
        /// directory. The stream's position is kept.
        /// </summary>
        private static void ReadSizesFromCentralDirectory(BinaryReader reader, long headerOffset, ref int compressedLength, ref int uncompressedLength)
        {
            long position = reader.BaseStream.Position;
            // The end of central directory record is the last 22 bytes of an archive with no
            // comment, and the directory's offset is at its byte 16.
            reader.BaseStream.Seek(-6, SeekOrigin.End);
            reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Begin);
            while (reader.ReadInt32() == 0x02014b50)
            {
                // Skips versions, flags, method, time, date and CRC (2+2+2+2+2+2+4 = 16 bytes).
                reader.BaseStream.Seek(16, SeekOrigin.Current);
                int compressed = reader.ReadInt32();
                int uncompressed = reader.ReadInt32();
                // The name, extra field and comment follow the fixed fields.
                int variableLength = reader.ReadInt16() + reader.ReadInt16() + reader.ReadInt16();
                // Skips disk number and attributes (2+2+4 = 8 bytes) to the local header's offset.
                reader.BaseStream.Seek(8, SeekOrigin.Current);
                if (reader.ReadInt32() == headerOffset)
                {
                    compressedLength = compressed;
                    uncompressedLength = uncompressed;
                    break;
                }
                reader.BaseStream.Seek(variableLength, SeekOrigin.Current);
            }
            reader.BaseStream.Seek(position, SeekOrigin.Begin);
        }
    }
}
