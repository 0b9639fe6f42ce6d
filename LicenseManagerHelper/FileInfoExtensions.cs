/*
 * Extension methods read and write whole text files through a FileInfo using the Windows-1252 code
 * page. Writing either replaces the file's content or appends at its end, tries the write up to
 * ten times, and reports the outcome as a bool instead of throwing I/O errors. Reading throws when
 * the file is missing.
 */
namespace LicenseManager.Helper
{
    using System;
    using System.IO;
    using System.Text;

    public static class FileInfoExtensions
    {
        public static bool WriteTextToFile(this FileInfo _this, String text, Boolean seekToTheEndOfTheFile = false)
        {
            if (text == null)
            {
                throw new System.ArgumentNullException(nameof(text));
            }

            // Refresh re-reads the file state, so Exists reflects the disk now rather than when
            // the FileInfo was created or last queried.
            _this.Refresh();
            bool bRes = false;
            try
            {
                FileStream fileStreamWrite;
                if (_this.Exists)
                {
                    // OpenWrite keeps the existing bytes and starts at position 0, so the stream
                    // must either move to the end for appending or be cut to zero length for
                    // replacing.
                    fileStreamWrite = _this.OpenWrite();
                    if (seekToTheEndOfTheFile)
                    {
                        fileStreamWrite.Seek(fileStreamWrite.Length, SeekOrigin.Begin);
                    }
                    else
                    {
                        fileStreamWrite.SetLength(0);
                    }
                }
                else
                {
                    fileStreamWrite = _this.Create();
                }

                // Each attempt builds a new writer with leaveOpen true. Disposing that writer
                // flushes the text but leaves the stream usable for the next attempt and for the
                // final Close.
                bool bWriteSucceeded = false;
                Int32 nMaxRetryCount = 10;
                for (Int32 i = 0; bWriteSucceeded == false && i < nMaxRetryCount; ++i)
                {

                    try
                    {
                        using (StreamWriter fileWriter = new StreamWriter(fileStreamWrite, Encoding.GetEncoding(1252), 1024, true))
                        {
                            fileWriter.Write(text);
                        }

                        bWriteSucceeded = true;
                    }
                    catch
                    {
                    }
                }
                

                fileStreamWrite.Close();
                bRes = bWriteSucceeded;
            }
            catch
            {
            }

            // False when opening, writing or closing failed, since those exceptions are swallowed
            // rather than passed to the caller.
            return bRes;
        }

        public static String ReadTextFromFile(this FileInfo _this)
        {
            String sRes = String.Empty;
            _this.Refresh();
            if (_this.Exists)
            {
                using (FileStream fileStreamRead = _this.OpenRead())
                {
                    using (StreamReader fileReader = new StreamReader(fileStreamRead, Encoding.GetEncoding(1252)))
                    {
                        sRes = fileReader.ReadToEnd();
                    }
                }
            }
            else
            {
                // A missing file is an error rather than an empty result; the exception carries
                // the full path and an empty message.
                throw new System.IO.FileNotFoundException(String.Empty, _this.FullName);
            }

            return sRes;
        }
    }
}
