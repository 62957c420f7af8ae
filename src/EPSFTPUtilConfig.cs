/*
 * Holds FTP and SFTP settings with their defaults: ports 21 and 22, an empty user and password,
 * anonymous access on, and address 0.0.0.0.
 */
namespace ScanServerManager
{
    public class EPSFTPUtilConfig
    {
        public int FTPPort { get; set; } = 21;
        public int SFTPPort { get; set; } = 22;
        public string UserID { get; set; } = "";
        public string UserPass { get; set; } = "";
        public string SavePath { get; set; } = @"C:\temp";
        public string PCName { get; set; } = "";
        public string IPAddr { get; set; } = "0.0.0.0";
        public bool IsAnonymous { get; set; } = true;
    }
}
