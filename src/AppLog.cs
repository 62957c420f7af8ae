/*
 * Keeps a process-wide diagnostic log, one file per day and build, in static fields shared by all
 * callers. AddLog formats a block of messages, opens or rolls the file and appends it without
 * flushing. trFlushLog runs as a background loop that flushes after five quiet seconds and closes
 * the file once bQuit is set. All stream access goes through the Sync_AddLog lock.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

namespace ScanServerManager
{
    public class AppLog
    {
        /// <summary>
        /// Setting this ends trFlushLog within about 100 ms, after which the log file is closed.
        /// </summary>
        public static bool bQuit = false;
        public static object Sync_AddLog = new object();
        public static string m_CurLogFile = "";
        public static FileStream m_Logfs = null;
        /// <summary>
        /// Time of the last unflushed write; MaxValue means nothing is waiting, since Now minus
        /// MaxValue is negative.
        /// </summary>
        public static DateTime s_LastLogTime = DateTime.MaxValue;
        static string m_LogPath = @"C:\ScanServerManager\Log\";

        /// <summary>
        /// The static methods open files in m_LogPath, so the folder is created here.
        /// </summary>
        public AppLog()
        {
            if (!System.IO.Directory.Exists(m_LogPath))
            {
                System.IO.Directory.CreateDirectory(m_LogPath);
            }
        }

        public static void CloseLogFile()
        {
            lock (Sync_AddLog)
            {
                if (m_Logfs != null)
                {
                    try
                    {
                        m_Logfs.Close();
                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine("CloseLogFile Exception:" + e.Message);
                    }
                    m_Logfs = null;
                }
            }
        }

        public static void AddLog(params string[] msg)
        {
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            // The date and the file version form the name, so a new day or a new build starts a
            // new file.
            string cur_logfile = DateTime.Now.ToString("yyyyMMdd") + "_v" + myFileVersionInfo.FileVersion + ".log";
            StringBuilder sb = new StringBuilder();
            // With no messages nothing is written, though the file is still opened or rolled and
            // the idle time is reset.
            if (msg.Length > 0)
            {
                sb.AppendLine(string.Format("Time      : [{0}] ", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                sb.AppendLine(string.Format("ProcessID : [{0}] ", Process.GetCurrentProcess().Id));
                for (int i = 0; i < msg.Length; i++)
                    sb.AppendLine(string.Format("Message   : [{0}] ", msg[i]));

                sb.AppendLine("================================================================================");
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());

            lock (Sync_AddLog)
            {
                try
                {
                    if (m_Logfs == null)
                    {
                        // Append mode keeps earlier text, and FileShare.ReadWrite lets others read
                        // the file while it stays open here.
                        m_Logfs = System.IO.File.Open(m_LogPath + cur_logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        m_CurLogFile = cur_logfile;
                    }
                    else if (!m_CurLogFile.Equals(cur_logfile))
                    {
                        m_Logfs.Flush();
                        m_Logfs.Close();
                        // Cleared first, so a failed open is tried again on the next call.
                        m_Logfs = null;
                        m_Logfs = System.IO.File.Open(m_LogPath + cur_logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        m_CurLogFile = cur_logfile;
                    }

                    m_Logfs.Write(bytes, 0, bytes.Length);
                    s_LastLogTime = DateTime.Now;
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine("AddLog Exception:" + e.ToString());
                }
            }
        }

        public static void FlushLog()
        {
            lock (Sync_AddLog)
            {
                try
                {
                    if (m_Logfs != null)
                    {
                        m_Logfs.Flush();
                        s_LastLogTime = DateTime.MaxValue;
                    }
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine("FlushLog Exception:" + e.ToString());
                }
            }
        }

        public void trFlushLog(object param)
        {
            while (!bQuit)
            {
                // A write at 10.0 s is flushed on the first check after 15.0 s; FlushLog then sets
                // MaxValue, which stops further flushes until the next write.
                if ((DateTime.Now - s_LastLogTime).TotalSeconds > 5)
                {
                    FlushLog();
                }

                Thread.Sleep(100);
            }

            // CloseLogFile takes the same lock, so a write in progress finishes first.
            CloseLogFile();
        }
    }
}
