/*
 * Checks both MegaLogger modes in fresh temp folders: size-based rotation that keeps a fixed
 * number of files, and day-named folders whose old ones are removed.
 */
using MegaLogger;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AlmeTix.Tests
{
    public class LoggerTests
    {
        private static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "megalogger-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void FilesRotateAndKeepMaxNumberFiles()
        {
            string folder = NewFolder();
            Logger logger = Logger.InitializeFiles(folder, "test", 100, 3);
            for (int i = 0; i < 40; i++)
                logger.Write("line " + i);

            // Forty lines far exceed 100 bytes, yet only three files remain, named in sorted
            // order.
            Assert.Equal(new[] { "test_1.log", "test_2.log", "test.log" }, Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName).Order());
            // The newest line is in test.log.
            Assert.Contains("line 39", File.ReadAllText(Path.Combine(folder, "test.log")));
            // A rotated file may pass 100 bytes but must stay within 200.
            Assert.True(new FileInfo(Path.Combine(folder, "test_1.log")).Length <= 200);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DatesWriteIntoTheDayFolderAndDeleteOnlyOldDayFolders()
        {
            string folder = NewFolder();
            // oldDay follows the yyyy_MM_dd pattern of the day folder checked below, and other
            // does not.
            string oldDay = Path.Combine(folder, DateTime.Now.AddDays(-30).ToString("yyyy_MM_dd"));
            string other = Path.Combine(folder, "other");
            foreach (string old in new[] { oldDay, other })
            {
                Directory.CreateDirectory(old);
                // Both folders are dated 30 days back, yet only the one named like a day may be
                // deleted.
                Directory.SetCreationTime(old, DateTime.Now.AddDays(-30));
            }
            Logger logger = Logger.InitializeDates(folder, "test");
            logger.Write("hello");

            string[] files = Directory.GetFiles(Path.Combine(folder, DateTime.Now.ToString("yyyy_MM_dd")), "*.log");
            Assert.Contains("hello", File.ReadAllText(Assert.Single(files)));
            Assert.False(Directory.Exists(oldDay));
            Assert.True(Directory.Exists(other));
            Directory.Delete(folder, true);
        }
    }
}
