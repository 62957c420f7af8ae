/*
 * Describes one file by its path, name and creation time. Equality compares the lowercased full
 * path, so it ignores case. Ordering uses creation time and breaks ties with a case-sensitive path
 * comparison. If reading a detail throws, fields set before the failing call keep their values and
 * the rest keep their defaults.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Contexts;

namespace ScanServerManager
{
    public class clFileInfo : IEquatable<clFileInfo>, IComparable<clFileInfo>
    {
        public string FullPath = "";
        public string FullPathLower = "";
        public string Path = "";
        public string FileName = "";
        public DateTime CreateTime = DateTime.Now;

        public clFileInfo(string fName)
        {
            try
            {
                FullPath = fName;
                FullPathLower = fName.ToLower();
                Path = System.IO.Path.GetDirectoryName(fName);
                FileName = System.IO.Path.GetFileName(fName);
                CreateTime = System.IO.File.GetCreationTime(fName);
            }
            catch (Exception)
            {
                ;
            }
        }

        public override string ToString()
        {
            return CreateTime.ToString("[yyyy/MM/dd HH:mm:ss]") + this.FullPath;
        }

        public bool Equals(clFileInfo other)
        {
            return FullPathLower.Equals(other.FullPathLower);
        }

        public int CompareTo(clFileInfo other)
        {
            int cmp = this.CreateTime.CompareTo(other.CreateTime);
            if (cmp == 0)
                cmp = this.FullPath.CompareTo(other.FullPath);

            return cmp;
        }
    }
}
