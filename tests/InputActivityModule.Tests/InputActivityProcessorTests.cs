/*
 * Tests the processor through the files it reads and writes. Each test gets a fresh temporary
 * XDG_DATA_HOME, so the intermediate .csv and processing .txt paths sit under a folder no other
 * test used. Collect tests seed last_input in the working directory; its last-write time serves as
 * the time of the last input. Report tests seed the intermediate file and check the events handed
 * on. Dispose removes every file a test may have created.
 */
using System;
using System.IO;
using System.Threading;

using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.InputActivityModule;
using Xunit;

namespace InputActivityModule.Tests
{
    /// <summary>
    /// One class, since the tests share the module's data folder, last_input and the settings file.
    /// </summary>
    public sealed class InputActivityProcessorTests : IDisposable
    {
        private const string LastInputFile = "last_input";
        private readonly string settingsFile = Path.Combine(AppContext.BaseDirectory, "DeviceMetricsConfiguration.xml");
        private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;
        private readonly string intermediateFile;
        private readonly string processingFile;
        private readonly InputActivityProcessor processor;

        public InputActivityProcessorTests()
        {
            // This must be set before the processor is built. On Unix, .NET takes
            // LocalApplicationData from XDG_DATA_HOME, and the two paths below assume the data
            // folder is dataHome/InputActivity.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            processor = new InputActivityProcessor("InputActivity");
            intermediateFile = Path.Combine(dataHome, "InputActivity", "InputActivity.csv");
            processingFile = Path.Combine(dataHome, "InputActivity", "InputActivity.txt");
        }

        public void Dispose()
        {
            Directory.Delete(dataHome, true);
            // File.Delete does not throw when the file is absent, so tests that never created
            // last_input or the settings file still dispose without error.
            File.Delete(LastInputFile);
            File.Delete(settingsFile);
        }

        [Fact]
        public void RecordWritesTodaysSlotAfterRecentInput()
        {
            // Writing an empty last_input now gives it a write time of the present, which counts
            // as recent input.
            File.WriteAllText(LastInputFile, string.Empty);
            string before = LineForNow();

            Collect();

            // The expected line is built both before and after the collection, so the test still
            // passes when a ten-minute slot boundary falls in between.
            Assert.Contains(Assert.Single(File.ReadAllLines(intermediateFile)), new[] { before, LineForNow() });
        }

        [Fact]
        public void RecordKeepsToTheSetCollectInterval()
        {
            // Sets a five-minute threshold in place of the default of ten minutes.
            File.WriteAllText(settingsFile, "<DeviceMetricsConfiguration><CustomSetting Name=\"ReportInputActivityMetrics\""
                + " CXPCollectFrequency=\"5 minutes\" /></DeviceMetricsConfiguration>");
            File.WriteAllText(LastInputFile, string.Empty);
            File.SetLastWriteTime(LastInputFile, DateTime.Now.AddMinutes(-7));

            // Input seven minutes old is past the five-minute threshold, so nothing is recorded.
            Collect();
            Assert.False(File.Exists(intermediateFile));

            File.SetLastWriteTime(LastInputFile, DateTime.Now.AddMinutes(-2));
            // Input two minutes old falls inside the threshold, and the single line carries it.
            Collect();
            Assert.Contains(",5 minutes,", Assert.Single(File.ReadAllLines(intermediateFile)));
        }

        [Fact]
        public void RecordWithoutInputWritesNothing()
        {
            // No last_input file exists, so the check finds no input.
            Collect();

            Assert.False(File.Exists(intermediateFile));
        }

        [Fact]
        public void ReportHandsOnOneEventPerDateAndDeletesTheData()
        {
            // The expected events show how the report treats these lines. The blank line and the
            // line without a slot are dropped. The duplicate 87 is counted once. Each date keeps
            // the threshold of its first valid line: 10 minutes for the first date, 5 minutes for
            // the second.
            File.WriteAllLines(intermediateFile, new[]
            {
                "2026-12-01,10 minutes,87",
                "",
                "2026-12-01,5 minutes,88",
                "2026-12-01,10 minutes,87",
                "2026-12-02,10 minutes",
                "2026-12-02,5 minutes,3"
            });
            DeviceMetricsData data = new DeviceMetricsData();

            Assert.True(processor.GetDeviceMetricsData(ref data));

            Assert.Equal(0, data.ReturnCode);
            Assert.Collection(data.Events,
                evt => AssertEvent(evt, "2026-12-01", "10 minutes", "[87,88]"),
                evt => AssertEvent(evt, "2026-12-02", "5 minutes", "[3]"));
            Assert.False(File.Exists(intermediateFile));
            Assert.False(File.Exists(processingFile));
        }

        [Fact]
        public void ReportWithoutDataFileHandsOnNothing()
        {
            DeviceMetricsData data = new DeviceMetricsData();

            // With no intermediate or processing file there is nothing to read, so the report
            // returns false.
            Assert.False(processor.GetDeviceMetricsData(ref data));
            Assert.Empty(data.Events);
        }

        /// <summary>
        /// LogActivityData doesn't wait for its check, so this waits until the check sets a new
        /// LastCollectDate; a check that throws never does.
        /// </summary>
        private void Collect()
        {
            DateTime? previous = processor.LastCollectDate;
            processor.LogActivityData();
            // The bound is 100 polls of 50 ms, about five seconds.
            for (int wait = 0; wait < 100 && processor.LastCollectDate == previous; wait++)
            {
                Thread.Sleep(50);
            }

            // The test fails here if no new collection date appeared before the timeout.
            Assert.NotEqual(previous, processor.LastCollectDate);
        }

        private static string LineForNow()
        {
            DateTime now = DateTime.Now;
            // The slot counts ten-minute steps since midnight. At 14:37 it is 14*6 + 37/10 = 84 +
            // 3 = 87.
            return string.Format("{0:yyyy-MM-dd},10 minutes,{1}", now, now.Hour * 6 + now.Minute / 10);
        }

        private static void AssertEvent(DeviceMetricsEvent evt, string date, string threshold, string activeMins)
        {
            // These fixed values are the category, subcategory and name that every input_activity
            // event must carry.
            Assert.Equal("Hardware", evt.Category);
            Assert.Equal("InputActivity", evt.Subcategory);
            Assert.Equal("input_activity", evt.Name);
            Assert.Equal(date, evt.Data["timestamp"]);
            Assert.Equal(threshold, evt.Data["threshold"]);
            Assert.Equal(activeMins, evt.Data["active_mins"]);
        }
    }
}
