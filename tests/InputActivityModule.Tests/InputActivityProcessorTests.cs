using System;
using System.IO;

using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.InputActivityModule;
using Xunit;

namespace InputActivityModule.Tests
{
    /// <summary>
    /// One class, since the tests share the module's data folder.
    /// </summary>
    public sealed class InputActivityProcessorTests : IDisposable
    {
        private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;
        private readonly string intermediateFile;
        private readonly string processingFile;
        private readonly InputActivityProcessor processor;

        public InputActivityProcessorTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            processor = new InputActivityProcessor("InputActivity");
            intermediateFile = Path.Combine(dataHome, "InputActivity", "InputActivity.csv");
            processingFile = Path.Combine(dataHome, "InputActivity", "InputActivity.txt");
        }

        public void Dispose()
        {
            Directory.Delete(dataHome, true);
        }

        [Fact]
        public void ReportHandsOnOneEventPerDateAndDeletesTheData()
        {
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

            Assert.False(processor.GetDeviceMetricsData(ref data));
            Assert.Empty(data.Events);
        }

        private static void AssertEvent(DeviceMetricsEvent evt, string date, string threshold, string activeMins)
        {
            Assert.Equal("Hardware", evt.Category);
            Assert.Equal("InputActivity", evt.Subcategory);
            Assert.Equal("input_activity", evt.Name);
            Assert.Equal(date, evt.Data["timestamp"]);
            Assert.Equal(threshold, evt.Data["threshold"]);
            Assert.Equal(activeMins, evt.Data["active_mins"]);
        }
    }
}
