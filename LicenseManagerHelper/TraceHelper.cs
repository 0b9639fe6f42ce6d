/*
 * Trace output is captured in an in-memory buffer through a custom listener and mirrored to a log
 * file in a working temp folder. Start rotates older copies of the named log and hooks the
 * listener's Changed event so each trace write rewrites the whole file from the buffer. It then
 * registers the listener with Trace and puts the header first. WriteLog does the rotation and the
 * file writes, either dumping the buffer or appending given data, and returns the path.
 * TraceException writes a nested exception chain with growing indentation, and GetLog returns the
 * buffer so far.
 */
namespace LicenseManager.Helper
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    public static class TraceHelper
    {
        /// <summary>
        /// Raises Changed after every forwarded write or trace event, so the owner can react to
        /// each new piece of output.
        /// </summary>
        private class MyListener : TextWriterTraceListener
        {
            public MyListener(TextWriter writer) : base(writer)
            {
            }

            public override void Write(String message)
            {
                base.Write(message);
                OnChanged();
            }

            public override void WriteLine(String message)
            {
                base.WriteLine(message);
                OnChanged();
            }

            public override void TraceEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id)
            {
                base.TraceEvent(eventCache, source, eventType, id);
                OnChanged();
            }

            public override void TraceEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, String format, params Object[] args)
            {
                base.TraceEvent(eventCache, source, eventType, id, format, args);
                OnChanged();
            }

            public override void TraceEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, String message)
            {
                base.TraceEvent(eventCache, source, eventType, id, message);
                OnChanged();
            }

            protected void OnChanged()
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }

            public event EventHandler Changed;
        }

        private const String LOG_DIR = "License Manager";
        /// <summary>
        /// Holds the complete trace output for the process lifetime. The listener's StringWriter
        /// appends to it, and Start inserts the header at its beginning.
        /// </summary>
        static StringBuilder traceLog;
        static MyListener listener;

        /// <summary>
        /// The listener writes straight into traceLog, so the buffer and the log file content both
        /// come from the same StringBuilder.
        /// </summary>
        static TraceHelper()
        {           
            traceLog = new StringBuilder();
            listener = new MyListener(new StringWriter(TraceHelper.traceLog));
        }

        public static void Start(String logFileName, String header)
        {
            // Rotates existing logs and writes the current buffer to a fresh file before the
            // handler is attached.
            TraceHelper.WriteLog(logFileName, true);
            // From here on, each trace write rewrites the whole file from the buffer rather than
            // appending only the new text.
            TraceHelper.listener.Changed += (S, E) =>
                {
                    TraceHelper.WriteLog(logFileName, false);
                };

            // add listener and write header line (add at 0 position to appear at the beginning of the log)
            Trace.Listeners.Add(TraceHelper.listener);
            TraceHelper.traceLog.Insert(0, header);
            // Written again so the file includes the header, because inserting it into the buffer
            // raises no Changed event.
            TraceHelper.WriteLog(logFileName, false);
        }

        /// <summary>
        /// Reads the working space root from a machine-wide registry value, defaulting to a folder
        /// under the public Documents directory, and appends TMP. Any exception, for example from a
        /// missing PUBLIC variable, falls back to a folder under the user's temp path.
        /// </summary>
        static String GetTmpDir()
        {
            try
            {
                String publicDir = Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), @"Documents\OPEN MIND");
                String globalWorkingSpace = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\OPEN MIND\common\Configuration", "GlobalWorkingSpace", publicDir) as String;
                return Path.Combine(globalWorkingSpace, "TMP");
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), "OPEN MIND");
            }
        }

        public static String WriteLog(String logFileName, Boolean newFile, String data = null)
        {
            String sRes = String.Empty;
            if (logFileName == null)
            {
                throw new System.ArgumentNullException(nameof(logFileName));
            }

            try
            {
                // Splits at the last dot, so "trace.old.log" gives base "trace.old" and extension
                // ".log". Without a dot the extension is empty, and rotated names just get a
                // number suffix.
                int fileExtPos = logFileName.LastIndexOf('.');
                String fileNameBase = (fileExtPos == -1) ? logFileName : logFileName.Substring(0, fileExtPos);
                String fileext = (fileExtPos == -1) ? String.Empty : logFileName.Substring(fileExtPos);

                // check if TMP directory exists
                DirectoryInfo directoryInfoTemp = new DirectoryInfo(Path.Combine(GetTmpDir(), LOG_DIR));
                if (!directoryInfoTemp.Exists)
                {
                    directoryInfoTemp.Create();
                }

                if (newFile)
                {
                    // move old log files up
                    for(int index = 10; index >= 0; index--)
                    {
                        // Counting down from 10 frees each target name before it is needed. For
                        // "lm.log", lm10.log is deleted, lm9.log becomes lm10.log, and so on,
                        // until lm.log becomes lm1.log, leaving at most ten older copies.
                        String oldName = Path.Combine(
                            directoryInfoTemp.FullName,
                            fileNameBase + (index == 0 ? String.Empty : index.ToString()) + fileext
                        );

                        String newName = Path.Combine(
                            directoryInfoTemp.FullName,
                            fileNameBase + (index + 1).ToString() + fileext
                        );

                        if (File.Exists(oldName))
                        {
                            if (index == 10)
                            {
                                // delete oldest
                                File.Delete(oldName);
                            }
                            else
                            {
                                // rename current file to next one (original file: fileName.* > fileName1.*; fileName2.* > fileName3.*; etc.)
                                File.Move(oldName, newName);
                            }
                        }
                    }
                }

                // The path is recorded before writing, so a failed write still returns it, while a
                // failure earlier, such as while creating the folder, returns an empty string.
                String logFilePath = Path.Combine(directoryInfoTemp.FullName, logFileName);
                sRes = logFilePath;
                FileInfo fileInfoLog = new FileInfo(logFilePath);
                if (data == null)
                {
                    // complete log file
                    TraceHelper.listener.Flush();
                    // The file is replaced, not appended, because traceLog already holds
                    // everything written so far, including the header.
                    fileInfoLog.WriteTextToFile(TraceHelper.traceLog.ToString());
                }
                else
                {
                    // only attachment
                    fileInfoLog.WriteTextToFile(data, true);
                }
            }
            catch
            {
            }

            return sRes;
        }

        /// <summary>
        /// Each exception in the InnerException chain is written one indent level deeper. Starting
        /// from level 0 with IndentSize 4, the first exception is at level 1, so padding is 1*4+2 =
        /// 6. "\r\n".PadRight(6) then puts four spaces after every line break in its stack trace,
        /// aligning those lines with the message.
        /// </summary>
        public static void TraceException(Exception e)
        {
            int exceptionCount = 0;
            for (; e != null; e = e.InnerException)
            {
                exceptionCount++;
                Trace.Indent();
                // padding is the indent width plus the two line break characters
                int padding = Trace.IndentLevel * Trace.IndentSize + 2;
                Trace.WriteLine(e.Message);
                if (!String.IsNullOrEmpty(e.StackTrace))
                {
                    Trace.WriteLine(e.StackTrace.Replace("\r\n", "\r\n".PadRight(padding, ' ')));
                }
            }

            // Undoing exactly as many indents as were added returns the trace indentation to its
            // starting level.
            for (int innerExceptionIndex = 0; innerExceptionIndex < exceptionCount; ++innerExceptionIndex)
            {
                Trace.Unindent();
            }
        }

        /// <summary>
        /// Returns a snapshot of everything captured so far, with the header included once Start
        /// has run.
        /// </summary>
        public static String GetLog()
        {
            return TraceHelper.traceLog.ToString();
        }
    }
}
