/*
 * Writes a string to a file as Windows-1252 text, replacing any old content, and reads such a file
 * back, both as extension methods on FileInfo. The writer reports failure through its Boolean
 * result and throws only for a null text. The reader throws FileNotFoundException when the file is
 * absent.
 */
using System;
using System.IO;
using System.Text;

namespace LicenseManager.Helper
{
    public static class FileInfoExtensions
    {
        public static bool WriteTextToFile(this FileInfo _this, String text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            // Refresh makes Exists reflect the disk now, not its state when this FileInfo was
            // created or last refreshed.
            _this.Refresh();
            Boolean result = false;
            try
            {
                FileStream stream;
                if (_this.Exists)
                {
                    stream = _this.OpenWrite();
                    // OpenWrite keeps the old bytes, so truncating to zero stops a shorter text
                    // from leaving a tail of the previous content.
                    stream.SetLength(0);
                }
                else
                {
                    stream = _this.Create();
                }
                Boolean successfullyWrite = false;
                Int32 iterations = 10;
                // Up to ten attempts are made, and the first write that completes without an
                // exception ends the loop.
                for (Int32 i = 0; (successfullyWrite == false) && (i < iterations); i++)
                {
                    try
                    {
                        // leaveOpen is true, so disposing the writer flushes the text but keeps
                        // the stream open for another attempt and for the Close below.
                        using (StreamWriter sw = new StreamWriter(stream, System.Text.Encoding.GetEncoding(1252), 1024, true))
                        {
                            sw.Write(text);
                        }
                        successfullyWrite = true;
                    }
                    catch
                    { }
                }
                stream.Close();
                result = successfullyWrite;
            }
            catch { }
            return result;
        }

        public static String ReadTextFromFile(this FileInfo _this)
        {
            String result = String.Empty;
            _this.Refresh();

            if (_this.Exists)
            {
                using (FileStream stream = _this.OpenRead())
                using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding(1252)))
                    result = sr.ReadToEnd();
            }
            else
            {
                throw new FileNotFoundException(String.Empty, _this.FullName);
            }
            return result;
        }
    }
}
