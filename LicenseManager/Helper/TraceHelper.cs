/*
 * Captures everything written through System.Diagnostics.Trace into an in-memory buffer and
 * mirrors that buffer to a log file in a folder under InfoHelper.GetTmpDir. Start rotates earlier
 * log files, attaches the listener, prepends a framed header with machine and user facts, and from
 * then on every trace write raises the listener's Changed event, which rewrites the whole file
 * with the full buffer. TraceException writes an exception chain with growing indentation, and
 * GetLog returns the buffer text. The buffer is only appended to or inserted into, never trimmed.
 */
namespace LicenseManager.Helper
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    public static class TraceHelper
    {
        #region consts
        private const string LOG_DIR = "License Manager";
        #endregion

        #region fields
        /// <summary>
        /// Receives all text the listener writes through the StringWriter wrapping it; WriteLog and
        /// GetLog read it whole.
        /// </summary>
        private static StringBuilder traceLog;
        private static MyListener listener;
        #endregion

        #region ~
        static TraceHelper()
        {
            traceLog = new StringBuilder();
            listener = new MyListener(new StringWriter(traceLog));
        }
        #endregion

        #region Methods
        public static void Start(string logFileName)
        {
            // write old log first
            WriteLog(logFileName, true);

            listener.Changed += new EventHandler(delegate (object s, EventArgs e)
            {
                WriteLog(logFileName, false);
            });

            Trace.Listeners.Add(listener);
            // The listener is attached before the header is built, so lines InfoHelper traces
            // while getHeader queries it land in the buffer; inserting at 0 puts the header ahead
            // of them.
            traceLog.Insert(0, getHeader(logFileName));

            // write first log content
            WriteLog(logFileName, false);
        }

        /// <summary>
        /// With newFile true, older logs shift up one number: app10.log is deleted, app9.log
        /// becomes app10.log, down to app.log becoming app1.log, so at most ten old copies remain.
        /// Counting down from 10 frees each target before it is moved onto. Then the full buffer
        /// overwrites the current file; errors inside the try are swallowed so logging failures
        /// don't reach callers.
        /// </summary>
        private static void WriteLog(string logFileName, bool newFile)
        {
            if (logFileName == null)
            {
                throw new ArgumentNullException("logFileName");
            }

            try
            {
                // Splits at the last dot, so "app.log" gives "app" and ".log"; without a dot the
                // numbers go at the end of the whole name.
                int lastPoint = logFileName.LastIndexOf('.');
                string fileName = lastPoint == -1 ? logFileName : logFileName.Substring(0, lastPoint);
                string fileExt = lastPoint == -1 ? string.Empty : logFileName.Substring(lastPoint);
                DirectoryInfo directory = new DirectoryInfo(Path.Combine(InfoHelper.GetTmpDir(), LOG_DIR));
                if (!directory.Exists)
                {
                    directory.Create();
                }

                if (newFile)
                {
                    for (int i = 10; i >= 0; i--)
                    {
                        string fileNameOld = Path.Combine(directory.FullName, fileName + ((i == 0) ? string.Empty : i.ToString()) + fileExt);
                        string fileNameNew = Path.Combine(directory.FullName, fileName + (i + 1).ToString() + fileExt);
                        if (File.Exists(fileNameOld))
                        {
                            if (i == 10)
                            {
                                File.Delete(fileNameOld);
                            }
                            else
                            {
                                File.Move(fileNameOld, fileNameNew);
                            }
                        }
                    }
                }

                FileInfo fileInfo = new FileInfo(Path.Combine(directory.FullName, logFileName));
                // Flushes so any text still held by the writer is in the buffer before it is read.
                listener.Flush();
                fileInfo.WriteTextToFile(traceLog.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Also runs a fresh internet check, so Start waits as long as that request takes.
        /// </summary>
        private static string getHeader(string logFileName)
        {
            if (logFileName == null)
            {
                throw new ArgumentNullException("logFileName");
            }

            StringBuilder sb = new StringBuilder();
            List<string> lines = new List<string>
            {
                string.Format(" JALBETRA {0} ", logFileName),
                Assembly.GetExecutingAssembly().FullName,
            };

            lines.Add(string.Format("{0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToShortTimeString()));                                                                             // 2014.01.01 11:12
            lines.Add(string.Format("User name: {0}, Computer name: {1}", InfoHelper.UserName, InfoHelper.ComputerName));                                                                      // username: , Computer name:
            lines.Add(string.Format("Started as admin: {0}, UAC enabled: {1}", InfoHelper.IsUserAdmin, InfoHelper.IsUACEnabled));                                                               // Started as admin: , UAC enabled:
            string firstIP = InfoHelper.IPAddresses.FirstOrDefault();
            if (string.IsNullOrEmpty(firstIP))
            {
                firstIP = "No IP Found";
            }

            bool proxyRequired;
            lines.Add(string.Format("IP: {0}, Internet aviable: {1}, Proxy required: {2}", firstIP, InfoHelper.IsInternetAviable(out proxyRequired, true, null, null), proxyRequired));         // IP:
            // Rows are padded to the longest line plus 20, and with the borders every row is
            // lineLength + 2 wide. Example: longest 30 gives 50; a 25-character line has left 12
            // and right 1, so the first row is 14 stars, the text and 13 stars, 52 in all, and an
            // odd remainder always goes to the left.
            int lineLength = lines.Max(x => x.Length);
            lineLength += 20;
            int left, right;
            bool isFirstLine = true;
            foreach (string line in lines)
            {
                left = (lineLength - line.Length) / 2;
                right = (lineLength - line.Length) % 2;
                // write left
                if (isFirstLine)
                {
                    sb.Append('*', left + right + 1);
                }
                else
                {
                    sb.Append('*');
                    sb.Append(' ', left + right);
                }

                sb.Append(line);

                // write right
                if (isFirstLine)
                {
                    sb.Append('*', left + 1);
                    isFirstLine = false;
                }
                else
                {
                    sb.Append(' ', left);
                    sb.Append('*');
                }

                sb.AppendLine();
            }

            sb.Append('*', lineLength + 2);
            sb.AppendLine();
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Indents one level per exception in the InnerException chain and indents stack-trace line
        /// breaks to match: "\r\n" padded to IndentLevel*IndentSize+2 characters adds
        /// IndentLevel*IndentSize spaces, e.g. 4 at level 1 with size 4. The final loop removes
        /// exactly the indents it added.
        /// </summary>
        public static void TraceException(Exception e)
        {
            int iterationCounter = 0;
            while (e != null)
            {
                iterationCounter++;
                Trace.Indent();
                int tabsSize = (Trace.IndentLevel * Trace.IndentSize) + 2;
                Trace.WriteLine(e.Message);
                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    Trace.WriteLine(e.StackTrace.Replace("\r\n", "\r\n".PadRight(tabsSize, ' ')));
                }

                e = e.InnerException;
            }

            for (int i = 0; i < iterationCounter; i++)
            {
                Trace.Unindent();
            }
        }

        /// <summary>
        /// Includes the header once Start has run.
        /// </summary>
        public static string GetLog()
        {
            return traceLog.ToString();
        }
        #endregion

        #region Inner Class
        /// <summary>
        /// Each override forwards to the base writer and then raises Changed, so every trace write
        /// ends with a full file rewrite through Start's handler.
        /// </summary>
        private class MyListener : TextWriterTraceListener
        {
            public MyListener(TextWriter writer)
                : base(writer)
            {
            }

            public override void Write(string message)
            {
                base.Write(message);
                OnChanged();
            }

            public override void WriteLine(string message)
            {
                base.WriteLine(message);
                OnChanged();
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
            {
                base.TraceEvent(eventCache, source, eventType, id);
                OnChanged();
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                base.TraceEvent(eventCache, source, eventType, id, format, args);
                OnChanged();
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                base.TraceEvent(eventCache, source, eventType, id, message);
                OnChanged();
            }

            #region Events
            protected void OnChanged()
            {
                if (this.Changed != null)
                {
                    this.Changed(this, EventArgs.Empty);
                }
            }

            public event EventHandler Changed;
            #endregion
        }
        #endregion
    }
}
