/*
 * Drives Logger directly, in a fresh temp folder each time. One theory checks which message types
 * each LOGGER_LEVEL writes, and the other checks that deleteOlder keeps only the files younger
 * than the retention days.
 */
using System;
using System.IO;
using System.Linq;
using SyncDB.core;
using Xunit;

namespace SyncDB.Tests
{
    public class LoggerTests
    {
        private static string Folder(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "syncdb-logger-" + Guid.NewGuid(), name);
            Directory.CreateDirectory(folder);
            // The trailing separator lets file names be joined by plain concatenation.
            return folder + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Levels nest: DEBUG writes all three types, INFO drops DEBUG and ERROR keeps only ERROR.
        /// OFF writes nothing, and an unknown level writes none of the messages but reports the bad
        /// setting once.
        /// </summary>
        [Theory]
        [InlineData("DEBUG", "DEBUG,INFO,ERROR")]
        [InlineData("INFO", "INFO,ERROR")]
        [InlineData("ERROR", "ERROR")]
        [InlineData("OFF", "")]
        [InlineData("VERBOSE", "")]
        public void LevelsNest(string level, string written)
        {
            var folder = Folder(level);
            var logger = new Logger(folder, "30", "2.0.1", level);
            foreach (var type in new[] { "DEBUG", "INFO", "ERROR" }) logger.log(type, "message " + type);

            var file = Path.Combine(folder, "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            var lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            var levelReported = lines.Count(l => l.Contains("\"LOGGER_LEVEL\" in the .config is not valid"));
            Assert.Equal(level == "VERBOSE" ? 1 : 0, levelReported);
            // The type is the text between a line's first '[' and ']', so "[INFO] message INFO"
            // gives INFO.
            var types = lines.Where(l => l.Contains("message ")).Select(l => l.Split('[', ']')[1]);
            Assert.Equal(written, string.Join(",", types));
        }

        [Fact]
        public void DeleteOlderRemovesOnlyOldFiles()
        {
            var folder = Folder("purge");
            File.WriteAllText(folder + "log-old.log", "old");
            File.WriteAllText(folder + "log-new.log", "new");
            // With 30 days kept, the 31-day-old file goes and the 29-day-old one stays. Both the
            // creation and write times are set, so either time gives the same age.
            var old = DateTime.Now.AddDays(-31);
            File.SetCreationTime(folder + "log-old.log", old);
            File.SetLastWriteTime(folder + "log-old.log", old);
            File.SetCreationTime(folder + "log-new.log", DateTime.Now.AddDays(-29));
            File.SetLastWriteTime(folder + "log-new.log", DateTime.Now.AddDays(-29));

            new Logger(folder, "30", "2.0.1", "OFF").deleteOlder();

            Assert.Equal(new[] { "log-new.log" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }
    }
}
