/*
 * Checks whether Log.Initialize rotates an existing log, based on RotateDaily and on the file's
 * back-dated last write. Log is static, so RotateDaily is set before Initialize in each case.
 * Every instance works in its own temp folder, which Dispose removes.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;
using ZalleNo.Common;

namespace ZalleNo.Tests
{
    public class LogTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ZalleNo.Tests." + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// The age of the log is taken from its last write when Log is initialised.
        /// </summary>
        [Theory]
        [InlineData(true, 1, "ZalleNo.{0:yyyyMMdd}.hpl")]
        [InlineData(true, 0, null)]
        [InlineData(false, 6, "ZalleNo.old.log")]
        [InlineData(false, 4, null)]
        public void WriteRotatesDailyOrAfterFiveDays(bool rotateDaily, int daysOld, string rotatedName)
        {
            string logFile = Path.Combine(this.folder, Log.DefaultLogFilename);
            File.WriteAllText(logFile, "old line" + Environment.NewLine);
            // For example, daysOld 1 gives a last write of yesterday, and the daily rotated name
            // is formatted from that date.
            DateTime lastWrite = DateTime.UtcNow.AddDays(-daysOld);
            File.SetLastWriteTimeUtc(logFile, lastWrite);

            Log.RotateDaily = rotateDaily;
            Log.Initialize(logFile, true, true);
            Log.WriteInformation("new line");

            if (rotatedName == null)
            {
                // No rotation: only the original log remains, and it still holds the old line next
                // to the new one.
                Assert.Single(Directory.GetFiles(this.folder, "ZalleNo.*"));
                Assert.Contains("old line", File.ReadAllText(logFile));
            }
            else
            {
                // string.Format fills the date into the daily pattern; "ZalleNo.old.log" has no
                // placeholder, so the date is ignored for it.
                string rotated = Path.Combine(this.folder, string.Format(CultureInfo.InvariantCulture, rotatedName, lastWrite));
                Assert.Contains("old line", File.ReadAllText(rotated));
                Assert.DoesNotContain("old line", File.ReadAllText(logFile));
            }
            Assert.Contains("new line", File.ReadAllText(logFile));
        }
    }
}
