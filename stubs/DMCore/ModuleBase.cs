// Stand-in for the host's device-metrics framework: the module base and the metrics it hands on.
using System;
using System.Collections.Generic;
using System.IO;

using Evritra.Modern.Utilities.Services.Logging;
using BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;

namespace Evritra.Modern.Plugins.BelreNia.DMCore
{
    public sealed class DeviceMetricsData
    {
        public List<DeviceMetricsEvent> Events { get; } = new List<DeviceMetricsEvent>();
        public int ReturnCode { get; set; }
    }

    public sealed class DeviceMetricsEvent
    {
        public DeviceMetricsEvent(string category, string subcategory, string name, Dictionary<string, string> data)
        {
            Category = category;
            Subcategory = subcategory;
            Name = name;
            Data = data;
        }

        public string Category { get; }
        public string Subcategory { get; }
        public string Name { get; }
        public Dictionary<string, string> Data { get; }
    }

    public abstract class ModuleBase
    {
        protected readonly string userDataFolder;
        protected readonly DebugLoggingAgent debugLoggingAgent;
        protected readonly ErrorReportingAgent errorReportingAgent;
        protected string intermediateDataFile;
        protected string processingDataFile;

        protected ModuleBase(string moduleName)
        {
            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            userDataFolder = Directory.CreateDirectory(Path.Combine(localData, moduleName)).FullName;
            debugLoggingAgent = new DebugLoggingAgent();
            errorReportingAgent = new ErrorReportingAgent(moduleName);
        }

        /// <summary>
        /// The time of the last collection, null before the first; the host reads it.
        /// </summary>
        public DateTime? LastCollectDate { get; private set; }

        public abstract void LogActivityData();

        protected abstract bool ReportActivityData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null);

        /// <summary>
        /// The host's call when it transmits.
        /// </summary>
        public bool GetDeviceMetricsData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null)
        {
            return ReportActivityData(ref metricsData, customSetting);
        }

        protected void WriteNewRecord(string record)
        {
            File.AppendAllLines(intermediateDataFile, new[] { record });
        }

        /// <summary>
        /// Moves the intermediate file to the processing file, or appends its lines to a processing
        /// file left by an earlier report that failed; returns whether there is a file to read.
        /// </summary>
        protected bool RenameIntermediateDataFile()
        {
            try
            {
                if (File.Exists(intermediateDataFile))
                {
                    if (File.Exists(processingDataFile))
                    {
                        File.AppendAllLines(processingDataFile, File.ReadAllLines(intermediateDataFile));
                        File.Delete(intermediateDataFile);
                    }
                    else
                    {
                        File.Move(intermediateDataFile, processingDataFile);
                    }
                }

                return File.Exists(processingDataFile);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in RenameIntermediateDataFile, error: " + ex.Message);
                return false;
            }
        }

        protected void DeleteProcessingDataFile()
        {
            File.Delete(processingDataFile);
        }

        protected void SetLastCollectDate()
        {
            LastCollectDate = DateTime.Now;
        }
    }
}
