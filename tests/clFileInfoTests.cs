using System;
using System.Collections.Generic;
using System.IO;
using ScanServerManager;
using Xunit;

namespace ScanServerManager.Tests
{
    // The new-scan monitor (sfFileMonitor.trMonitorFiles) rests on these rules: a path seen again
    // in other letter case is no new file, and new files are handled oldest first.
    public class clFileInfoTests
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "Scan");

        [Fact]
        public void EqualityIgnoresTheCaseOfThePath()
        {
            var file = new clFileInfo(Path.Combine(Folder, "Page1.jpg"));

            Assert.True(file.Equals(new clFileInfo(Path.Combine(Folder, "PAGE1.JPG"))));
            Assert.False(file.Equals(new clFileInfo(Path.Combine(Folder, "Page2.jpg"))));
        }

        [Fact]
        public void SortOrdersByCreationTimeThenByPath()
        {
            var time = new DateTime(2024, 1, 31, 9, 0, 0);
            var newest = new clFileInfo(Path.Combine(Folder, "a.jpg")) { CreateTime = time.AddSeconds(1) };
            var secondOfTwins = new clFileInfo(Path.Combine(Folder, "c.jpg")) { CreateTime = time };
            var firstOfTwins = new clFileInfo(Path.Combine(Folder, "b.jpg")) { CreateTime = time };
            var files = new List<clFileInfo> { newest, secondOfTwins, firstOfTwins };

            files.Sort();

            Assert.Equal(new[] { firstOfTwins, secondOfTwins, newest }, files);
        }
    }
}
