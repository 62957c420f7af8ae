/*
 * Holds one parsed server log entry: its time, numeric type and raw message, plus string
 * properties for the time, transfer type, size in KB and file name.
 */
using System;

namespace ScanServerManager
{
    public class clLog
    {
        public DateTime Time = new DateTime(2000, 1, 1);
        public string TimeStr = "";
        public int LogType = -1;
        public string msg = "";

        public string CreateTime { get; set; }
        public string TransferType { get; set; }
        public string FileSize { get; set; }
        public string FileName { get; set; }
        public string LogMsg { get; set; }

        public clLog()
        {
        }
    }
}
