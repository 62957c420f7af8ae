/*
 * Checks that AppLog holds messages back until FlushLog, then writes them as one block to a log
 * file named by day and file version: Time, ProcessID, one Message line per argument, and a
 * closing rule.
 */
using System;
using System.Diagnostics;
using System.IO;
using ScanServerManager;
using Xunit;

namespace ScanServerManager.Tests
{
    public class AppLogTests
    {
        [Fact]
        public void AddLogWritesABlockToTheDayFileThatFlushLogMakesReadable()
        {
            // AppLog writes under a fixed Windows folder; off Windows that name is relative, so the
            // test runs in a folder of its own.
            string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            Directory.SetCurrentDirectory(work);
            string version = FileVersionInfo.GetVersionInfo(typeof(AppLog).Assembly.Location).FileVersion;
            // For 31 January 2024 the name would be 20240131_v, then the version, then .log.
            string logFile = @"C:\ScanServerManager\Log\" + DateTime.Now.ToString("yyyyMMdd") + "_v" + version + ".log";

            new AppLog();
            AppLog.AddLog("trMonitorFiles", "Page1.jpg");
            // FileMode.Open throws on a missing file, so this expects the file to exist but be
            // empty before the flush.
            Assert.Equal("", ReadLog(logFile));

            AppLog.FlushLog();
            string text = ReadLog(logFile);

            Assert.StartsWith("Time      : [" + DateTime.Now.ToString("yyyy-MM-dd"), text);
            Assert.Contains("ProcessID : [" + Process.GetCurrentProcess().Id + "] ", text);
            // Each AddLog argument gets its own Message line, in call order, ending in a space.
            Assert.Contains("Message   : [trMonitorFiles] " + Environment.NewLine + "Message   : [Page1.jpg] ", text);
            Assert.EndsWith(new string('=', 80) + Environment.NewLine, text);
        }

        static string ReadLog(string path)
        {
            // FileShare.ReadWrite lets this read open the file even if another handle still has it
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
                return reader.ReadToEnd();
        }
    }
}
