/*
 * Runs two background loops that report activity under configured folders. trMonitorFiles takes a
 * snapshot of every file under m_RootPath. Every 100 ms it lists the .jpg files again, compares
 * them with the previous snapshot and writes the unseen ones to AppLog, oldest first. trLogReader
 * follows four daily server log files in m_LogPath and reads complete lines as they are appended.
 * It parses them into clLog entries and passes each entry newer than its own start time to
 * MainWnd.SetLogData. Both loops end when bQuit is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

namespace ScanServerManager
{
    public class sfFileMonitor
    {
        /// <summary>
        /// Called from trLogReader for each forwarded entry, so it must be set before that loop
        /// meets its first new line.
        /// </summary>
        public MainWindow MainWnd = null;
        public string m_RootPath = "";
        public string m_LogPath = "";
        /// <summary>
        /// The previous snapshot that IsExist searches; trMonitorFiles replaces it with the new
        /// listing on each pass.
        /// </summary>
        public List<clFileInfo> m_Files = new List<clFileInfo>();
        public bool bQuit = false;
        
        private bool IsExist(string fName)
        {
            // Compares lowercased full paths, so a change only in letter case does not make a file
            // look new.
            if (m_Files.Find(x => (x.FullPathLower.Equals(fName.ToLower()))) == null)
                return false;

            return true;
        }

        public void trMonitorFiles()
        {
            try
            {
                // The first snapshot takes every file, not only .jpg files, so .jpg files already
                // present at start are never reported as new.
                string[] files = Directory.GetFiles(m_RootPath, "*.*", SearchOption.AllDirectories);
                m_Files.Clear();
                if (files != null)
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        clFileInfo finfo = new clFileInfo(files[i]);
                        m_Files.Add(finfo);
                    }
                }
            }
            catch (Exception e)
            {
                // When this listing fails, the snapshot keeps its earlier contents, which are
                // empty on a first run, so the first pass then reports every .jpg it finds.
                AppLog.AddLog(MethodInfo.GetCurrentMethod().Name, "File Monitoring err#1:" + e);
            }

            while (!bQuit)
            {
                try
                {
                    // From here on only .jpg files are listed, so the snapshot holds .jpg files
                    // only after the first pass.
                    string[] files = Directory.GetFiles(m_RootPath, "*.jpg", SearchOption.AllDirectories);
                    // currentFiles is the complete current listing; newFiles holds only the paths
                    // missing from the previous snapshot.
                    List<clFileInfo> currentFiles = new List<clFileInfo>();
                    List<clFileInfo> newFiles = new List<clFileInfo>();

                    if (files != null)
                    {
                        for (int i = 0; i < files.Length; i++)
                        {
                            clFileInfo finfo = new clFileInfo(files[i]);
                            currentFiles.Add(finfo);

                            // The check is against the previous snapshot, not currentFiles, so a
                            // file counts as new only on the first pass that sees it.
                            if (!IsExist(files[i]))
                                newFiles.Add(new clFileInfo(files[i]));
                        }
                    }

                    // Sorted by clFileInfo.CompareTo, by creation time and then by path, so new
                    // files are logged oldest first.
                    newFiles.Sort();
                    m_Files.Clear();
                    // Files deleted since the last pass drop out of the snapshot, and if they
                    // reappear they are reported again.
                    m_Files = currentFiles;

                    if (newFiles.Count > 0)
                    {
                        foreach (clFileInfo ff in newFiles)
                        {
                            AppLog.AddLog(MethodInfo.GetCurrentMethod().Name, ff.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                    // After a failed listing, such as a missing root folder, waits about 5 s (50 ×
                    // 100 ms) before retrying, checking bQuit every 100 ms; the snapshot is left
                    // unchanged.
                    for (int i = 0; i < 50; i++)
                    {
                        if (bQuit)
                            return;

                        Thread.Sleep(100);
                    }
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Turns one log line into a clLog, or returns null for an empty line or one that does not
        /// match. The line must open with a timestamp of the form "yyyy-MM-dd HH:mm:ss.fff " whose
        /// separators are checked at indexes 4, 7, 10, 13, 16, 19 and 23. The numeric type, the
        /// transfer type and the message follow, each after a single space.
        /// </summary>
        private clLog ParseLog(string line)
        {
            clLog log = null;
            if (string.IsNullOrEmpty(line))
                return log;

            //check log
            if (line.Length >= (10 + 17) 
                && line[4] == '-' && line[7] == '-' && line[10] == ' '      //date
                && line[13] == ':' && line[16] == ':' && line[19] == '.' && line[23] == ' '    //time
                )
            {
                // At most four parts are made, so spaces inside the message stay in the last part.
                string[] arLog = line.Split(new char[] { ' ' }, 4);
                if (arLog != null && arLog.Length == 4)      //date time type msg
                {
                    int log_type = -1;
                    DateTime log_time = new DateTime(2000, 1, 1);
                    // Date and time are joined with two spaces to match the format string, and the
                    // same text is stored as TimeStr and CreateTime.
                    if (int.TryParse(arLog[2], out log_type) && DateTime.TryParseExact($"{arLog[0]}  {arLog[1]}", "yyyy-MM-dd  HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.AssumeLocal, out log_time))
                    {
                        // The rest is split at its first space: for "T msg text", pos is 1,
                        // TransferType is "T" and log_msg is "msg text".
                        int pos = arLog[3].IndexOf(' ');
                        string TransferType = arLog[3].Substring(0, pos);

                        var log_msg = arLog[3].Substring(pos + 1, arLog[3].Length - (pos + 1));
                        // Only type 1 entries get a size and a file name; other types leave both
                        // empty.
                        var cSize = log_type == 1 ? GetFileSize(log_msg) : "";
                        var fName = log_type == 1 ? GetFileName(log_msg) : "";

                        log = new clLog() { Time = log_time, TimeStr = $"{arLog[0]}  {arLog[1]}", LogType = log_type, msg = arLog[3], CreateTime = $"{arLog[0]}  {arLog[1]}", TransferType = TransferType, FileSize = cSize, FileName = fName, LogMsg = log_msg };
                    }
                }
            }

            return log;
        }

        /// <summary>
        /// Reads the byte count between "RCV:(" and the next ')' and returns it in whole KB with
        /// the current culture's group separators. For example, "RCV:(1536000)" gives 1500, shown
        /// as "1,500" under an English culture. An unparsable number gives "0", and a missing
        /// marker or bracket throws inside the try and gives an empty string.
        /// </summary>
        private string GetFileSize(string message)
        {
            int fsize = 0;
            string fss = "";
            try
            {
                int pos1 = message.IndexOf("RCV:(");
                int pos2 = message.IndexOf(')', pos1);
                int.TryParse(message.Substring(pos1 + 5, pos2 - (pos1 + 5)), out fsize);
                // Integer division truncates, so anything under 1024 bytes shows as 0.
                fsize = fsize / 1024;
                fss = string.Format("{0:N0}", fsize);
            }
            catch (Exception)
            {
                ;
            }

            return fss;
        }

        /// <summary>
        /// Returns everything after the first ')', which ends the RCV:(size) part; with no ')'
        /// IndexOf gives -1 and the whole message comes back.
        /// </summary>
        private string GetFileName(string message)
        {
            string fName = "";
            try
            {
                int pos1 = message.IndexOf(')');
                fName = message.Substring(pos1 + 1);
            }
            catch (Exception)
            {
                ;
            }

            return fName;
        }

        /// <summary>
        /// Returns the next line that the server has finished writing, without its line break, or
        /// null when none is complete yet. A part read up to the end of the data is kept in
        /// pending and completed on a later pass.
        /// </summary>
        private string ReadFullLine(StreamReader reader, StringBuilder pending)
        {
            int c;
            // Read returns -1 at the current end of the file, but the stream stays open, so a
            // later call continues from the same place once the server appends more.
            while ((c = reader.Read()) >= 0)
            {
                if (c == '\n')
                {
                    // Trimming '\r' lets both CRLF and LF line ends work.
                    string line = pending.ToString().TrimEnd('\r');
                    pending.Clear();
                    return line;
                }
                pending.Append((char)c);
            }

            return null;
        }

        public void trLogReader()
        {
            // Only entries stamped after this time are forwarded, so lines already in a log when
            // the reader starts are read past silently. The time stays fixed, so a line that a pass
            // did not reach, or that the server wrote late, is still forwarded on a later pass.
            DateTime startTime = DateTime.Now;

            FileStream fs1 = null;
            FileStream fs2 = null;
            FileStream fs3 = null;
            FileStream fs4 = null;
            StreamReader log1 = null;
            StreamReader log2 = null;
            StreamReader log3 = null;
            StreamReader log4 = null;
            // The part of a line that the server has not finished writing yet, one per reader.
            StringBuilder pending1 = new StringBuilder();
            StringBuilder pending2 = new StringBuilder();
            StringBuilder pending3 = new StringBuilder();
            StringBuilder pending4 = new StringBuilder();

            // Each of the four suffixes names a separate daily server log with its own stream,
            // reader and pending buffer.
            string s_LogDate = DateTime.Now.ToString("yyyyMMdd");
            string path1 = Path.Combine(m_LogPath, s_LogDate + "_ff.log");
            string path2 = Path.Combine(m_LogPath, s_LogDate + "_fd.log");
            string path3 = Path.Combine(m_LogPath, s_LogDate + "_sf.log");
            string path4 = Path.Combine(m_LogPath, s_LogDate + "_sd.log");

            while (!bQuit)
            {
                string curLogDate = DateTime.Now.ToString("yyyyMMdd");

                // At the change of day all four files are closed and the paths are pointed at the
                // new day's files, which are opened below once they exist.
                if (!s_LogDate.Equals(curLogDate))
                {
                    // Each log is closed in its own try, reader before stream, so a failure on one
                    // does not keep the others open.
                    try
                    {
                        if (log1 != null)
                        {
                            log1.Close();
                            log1 = null;
                        }

                        if (fs1 != null)
                        {
                            fs1.Close();
                            fs1 = null;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    try
                    {
                        if (log2 != null)
                        {
                            log2.Close();
                            log2 = null;
                        }

                        if (fs2 != null)
                        {
                            fs2.Close();
                            fs2 = null;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    try
                    {
                        if (log3 != null)
                        {
                            log3.Close();
                            log3 = null;
                        }

                        if (fs3 != null)
                        {
                            fs3.Close();
                            fs3 = null;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    try
                    {
                        if (log4 != null)
                        {
                            log4.Close();
                            log4 = null;
                        }

                        if (fs4 != null)
                        {
                            fs4.Close();
                            fs4 = null;
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }

                    s_LogDate = curLogDate;
                    path1 = Path.Combine(m_LogPath, s_LogDate + "_ff.log");
                    path2 = Path.Combine(m_LogPath, s_LogDate + "_fd.log");
                    path3 = Path.Combine(m_LogPath, s_LogDate + "_sf.log");
                    path4 = Path.Combine(m_LogPath, s_LogDate + "_sd.log");
                }

                // The short sleeps and bQuit checks between steps let the loop stop quickly.
                Thread.Sleep(1);
                if (bQuit)
                    break;

                //check file
                try
                {
                    // A log is opened only when it is not open yet and its file exists; until then
                    // its reader stays null and is skipped below.
                    if (fs1 == null && File.Exists(path1))
                    {
                        // FileShare.ReadWrite lets the server keep writing while the file is read.
                        // Reading starts at the beginning, and old lines are held back by the
                        // startTime check.
                        fs1 = new FileStream(path1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (fs1 != null)
                            log1 = new StreamReader(fs1);
                        // A newly opened file starts with no partial line.
                        pending1.Clear();

                        Thread.Sleep(1);
                        if (bQuit)
                            break;
                    }

                    if (fs2 == null && System.IO.File.Exists(path2))
                    {
                        fs2 = new FileStream(path2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (fs2 != null)
                            log2 = new StreamReader(fs2);
                        pending2.Clear();

                        Thread.Sleep(1);
                        if (bQuit)
                            break;
                    }

                    if (fs3 == null && System.IO.File.Exists(path3))
                    {
                        fs3 = new FileStream(path3, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (fs3 != null)
                            log3 = new StreamReader(fs3);
                        pending3.Clear();

                        Thread.Sleep(1);
                        if (bQuit)
                            break;
                    }

                    if (fs4 == null && System.IO.File.Exists(path4))
                    {
                        fs4 = new FileStream(path4, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (fs4 != null)
                            log4 = new StreamReader(fs4);
                        pending4.Clear();

                        Thread.Sleep(1);
                        if (bQuit)
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A failed open leaves that stream null, so it is retried on the next pass;
                    // logs after it in this block also wait for the next pass.
                    Trace.WriteLine("log open err:" + e);
                }

                Thread.Sleep(1);
                if (bQuit)
                    break;
                
                try
                {
                    if (log1 != null)
                    {
                        // Stops at the end of whole lines (ReadFullLine returns null) or at the
                        // first line ParseLog rejects. The reader's position is kept either way.
                        do
                        {
                            string ls = ReadFullLine(log1, pending1);

                            clLog entry = ParseLog(ls);
                            // A complete line that ParseLog rejects has already been consumed, so
                            // it is dropped and reading resumes after it on the next pass.
                            if (entry == null)
                                break;

                            // startTime never changes, so an entry stamped exactly at that time is
                            // not forwarded.
                            if (entry.Time > startTime)
                            {
                                MainWnd.SetLogData(entry);
                            }

                            Thread.Sleep(1);
                        } while (!bQuit);

                        // This break leaves the outer loop, skipping the remaining logs and going
                        // straight to cleanup.
                        if (bQuit)
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A read error is traced and the other logs are still read on this pass.
                    Trace.WriteLine("log1 read err:" + e);
                }

                try
                {
                    if (log2 != null)
                    {
                        // Same drain loop as for the first log, with its own reader and pending
                        // buffer.
                        do
                        {
                            string ls = ReadFullLine(log2, pending2);
                            clLog entry = ParseLog(ls);
                            if (entry == null)
                                break;

                            if (entry.Time > startTime)
                            {
                                MainWnd.SetLogData(entry);
                            }

                            Thread.Sleep(1);
                        } while (!bQuit);

                        if (bQuit)
                            break;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("log2 read err:" + e);
                }


                try
                {
                    if (log3 != null)
                    {
                        do
                        {
                            string ls = ReadFullLine(log3, pending3);

                            clLog entry = ParseLog(ls);
                            if (entry == null)
                                break;

                            if (entry.Time > startTime)
                            {
                                MainWnd.SetLogData(entry);
                            }

                            Thread.Sleep(1);
                        } while (!bQuit);

                        if (bQuit)
                            break;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("log3 read err:" + e);
                }

                try
                {
                    if (log4 != null)
                    {
                        do
                        {
                            string ls = ReadFullLine(log4, pending4);

                            clLog entry = ParseLog(ls);
                            if (entry == null)
                                break;

                            if (entry.Time > startTime)
                            {
                                MainWnd.SetLogData(entry);
                            }

                            Thread.Sleep(1);
                        } while (!bQuit);

                        if (bQuit)
                            break;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("log4 read err:" + e);
                }

                // Pause between full passes over the four logs.
                Thread.Sleep(10);
            }

            try
            {
                // On quit every reader and stream still open is closed, each log in its own try.
                if (log1 != null)
                {
                    log1.Close();
                    log1 = null;
                }

                if (fs1 != null)
                {
                    fs1.Close();
                    fs1 = null;
                }
            }
            catch (Exception)
            {
                ;
            }

            try
            {
                if (log2 != null)
                {
                    log2.Close();
                    log2 = null;
                }

                if (fs2 != null)
                {
                    fs2.Close();
                    fs2 = null;
                }
            }
            catch (Exception)
            {
                ;
            }

            try
            {
                if (log3 != null)
                {
                    log3.Close();
                    log3 = null;
                }

                if (fs3 != null)
                {
                    fs3.Close();
                    fs3 = null;
                }
            }
            catch (Exception)
            {
                ;
            }

            try
            {
                if (log4 != null)
                {
                    log4.Close();
                    log4 = null;
                }

                if (fs4 != null)
                {
                    fs4.Close();
                    fs4 = null;
                }
            }
            catch (Exception)
            {
                ;
            }
        }
    }
}
