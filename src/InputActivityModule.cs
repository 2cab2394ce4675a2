/*
 * Samples whether the user has touched keyboard or mouse recently, using the Win32
 * GetLastInputInfo call, and turns those samples into device-metrics events. On each collection
 * tick, LogActivityData starts a background task. If the last input falls within the configured
 * window, the task appends a "date,N minutes,slot" line through base.WriteNewRecord.
 * ReportActivityData later calls base RenameIntermediateDataFile and then reads
 * processingDataFile. It groups lines by date into InputActivityRecord objects, dropping repeated
 * slots, and emits one event per date before deleting the file. The file paths live in base-class
 * fields, and the frequency setting is cached in mInputSetting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

using Evritra.Modern.Utilities.Services.Logging;
using BelreNia.DMCore;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;

namespace Evritra.Modern.Plugins.BelreNia.Modules.InputActivityModule
{
    internal class InputActivityConstants
    {
        /// <summary>
        /// Both names are combined with userDataFolder in the processor's constructor to give the
        /// two base-class path fields.
        /// </summary>
        public const string IntermediateDataFile = @"InputActivity.csv";
        public const string ProcessingDataFile = @"InputActivity.txt";

        public const string Category = @"Hardware";
        public const string Subcategory = @"InputActivity";
        public const string InputEventName = @"input_activity";
        public const string EventItemTimeStamp = @"timestamp";
        public const string EventItemAcMins = @"active_mins";
        public const string EventItemThreshold = @"threshold";

        internal sealed class ConfigFile
        {
            public static readonly string CustomItemName = "InputActivity";
            public static readonly string CustomParamSessionActivityBlob = "InputActivityBlob";
        }

        /// <summary>
        /// Values start at 1 and the rest follow in order; this file reports only
        /// ExceptionThrownInGetDeviceMetricsData and ExceptionCaughtInLoadRawData.
        /// </summary>
        internal enum ErrorCodes
        {
            NotFoundInConfigFile = 1,
            ExceptionThrownInGetDeviceMetricsData,
            ExceptionThrownInWriteNewRecord,
            ExceptionThrownInDeleteInputProcessingFile,
            ExceptionThrownInRenameInputDataFile,
            ExceptionCaughtInLoadRawData,
        };

        /// <summary>
        /// ReportActivityData sets only OkToTransmitMetrics; when nothing is reported it leaves
        /// metricsData.ReturnCode untouched.
        /// </summary>
        public enum ReturnCodes
        {
            OkToTransmitMetrics = 0,
            NotTimeToTransmitMetrics = 1,
            NoMetricsToReport = 2,
            ExceptionThrown = 3
        }
    }

    /// <summary>
    /// Class Description : Record input activity data
    /// </summary>
    internal sealed class InputActivityRecord
    {
        /// <summary>
        /// Holds the date part of a line, so one record covers a whole day of samples.
        /// </summary>
        public string TimeStamp { get; set; }        
        /// <summary>
        /// Ten-minute slot numbers, kept as strings, one per distinct slot seen for this date.
        /// </summary>
        public List<string> ActiveMins { get; set; }
        public string Threshold { get; set; }

        public InputActivityRecord()
        {
            TimeStamp = string.Empty;
            ActiveMins = new List<string>();
            Threshold = string.Empty;
        }   
    }

    public sealed class InputActivityProcessor : ModuleBase
    {
        /// <summary>
        /// Lines split on commas must give exactly this many parts, otherwise LoadRawData skips
        /// them.
        /// </summary>
        private const int numExpectedFields = 3;
        /// <summary>
        /// Filled on the first successful lookup in GetCollectFrequency and reused after; while
        /// null, the lookup is repeated on every call.
        /// </summary>
        private DMCore.DeviceMetricsConfiguration.CustomSetting mInputSetting = null;

        /// <summary>
        /// Win32 requires cbSize to be set to the struct's size (8 bytes) before GetLastInputInfo
        /// is called; dwTime gets the tick count of the last input event.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public Int32 cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO lastInputInfo); 

        public InputActivityProcessor(string moduleName) : base(moduleName)
        {
            intermediateDataFile = Path.Combine(userDataFolder, InputActivityConstants.IntermediateDataFile);
            processingDataFile = Path.Combine(userDataFolder, InputActivityConstants.ProcessingDataFile);
        }

        /// <summary>
        /// Returns true only when the rename succeeded and at least one record was loaded. When the
        /// file is missing or yields no records, the processing file is left in place and false is
        /// returned.
        /// </summary>
        protected override bool ReportActivityData(ref DeviceMetricsData metricsData, DMCore.DeviceMetricsConfiguration.CustomSetting customSetting = null)
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(debugLoggingAgent, methodName);
            bool status = false;

            try
            {
                // The processing file is read only after this base call reports success.
                if(RenameIntermediateDataFile())
                {
                    List<InputActivityRecord> inputInfo = LoadRawData();

                    if(inputInfo != null && inputInfo.Count > 0)
                    {
                        //Create metric event
                        foreach (var item in inputInfo)
                        {
                            // Each date becomes one event whose active_mins value is a bracketed
                            // slot list, e.g. "[87,88]".
                            Dictionary<string, string> data = new Dictionary<string, string>();
                            data.Add(InputActivityConstants.EventItemTimeStamp, item.TimeStamp);
                            data.Add(InputActivityConstants.EventItemThreshold, item.Threshold);

                            data.Add(InputActivityConstants.EventItemAcMins, GetActiveMinsFormat(item.ActiveMins));

                            DeviceMetricsEvent evt = new DeviceMetricsEvent(InputActivityConstants.Category
                                , InputActivityConstants.Subcategory, InputActivityConstants.InputEventName, data);

                            metricsData.Events.Add(evt);
                        }

                        // Deletion comes after every event has been added, so an exception in the
                        // loop leaves the file for the next report.
                        DeleteProcessingDataFile();
                        metricsData.ReturnCode = (int)InputActivityConstants.ReturnCodes.OkToTransmitMetrics;
                        status = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in " + methodName + ", error: " + ex.Message);
                errorReportingAgent.LogError((int)InputActivityConstants.ErrorCodes.ExceptionThrownInGetDeviceMetricsData);
            }

            SystemUtilities.LogMethodExit(debugLoggingAgent, methodName);
            return status;
        }

        /// <summary>
        /// Gets the raw input activity data
        /// </summary>
        private List<InputActivityRecord> LoadRawData()
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(debugLoggingAgent, methodName);
            // A missing file yields an empty list. If reading or parsing throws, the records built
            // so far are still returned.
            List<InputActivityRecord> list = new List<InputActivityRecord>();
            try
            {
                if (File.Exists(processingDataFile))
                {
                    string[] fileLines = File.ReadAllLines(processingDataFile);

                    foreach (string line in fileLines)
                    {
                        string[] fields;

                        if (String.IsNullOrWhiteSpace(line))
                            continue;

                        fields = line.Split(',');

                        // Guards against partial or malformed lines, which would otherwise index
                        // past the field array.
                        if (fields.Count() != numExpectedFields)
                        {
                            continue;
                        }

                        AddNotDuplicateData(list, fields[0], fields[1], fields[2]);                       
                    }
                }

            }

            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
                errorReportingAgent.LogError((int)InputActivityConstants.ErrorCodes.ExceptionCaughtInLoadRawData);
            }
            SystemUtilities.LogMethodExit(debugLoggingAgent, methodName);
            return list;
        }

        /// <summary>
        /// Merges one parsed line into the list keyed by date. If the date exists and the slot is
        /// new, the slot is appended. If the slot is already there, nothing changes. Otherwise a
        /// new record is created. The threshold of the first line for a date is kept, and later
        /// differing thresholds are ignored. Example: lines "d,10 minutes,87", "d,10 minutes,87",
        /// "d,10 minutes,88" give one record with slots ["87","88"].
        /// </summary>
        private void AddNotDuplicateData(List<InputActivityRecord> list, string time, string threshold, string acMins)
        {
            bool isExisted = false;
            foreach (var item in list)
            {
                if(item.TimeStamp == time)
                {
                    //timestamp is existed, check every time pin
                    foreach (var timePin in item.ActiveMins)
                    {
                        if(timePin == acMins)
                        {
                            //time pin is existed, no need add
                            isExisted = true;
                            break;
                        }
                    }

                    if(!isExisted)
                    {
                        //timestamp is existed, but no this time pin data
                        item.ActiveMins.Add(acMins);
                        isExisted = true;
                        break;
                    }
                }
            }

            if (!isExisted)
            {
                InputActivityRecord rec = new InputActivityRecord();
                rec.TimeStamp = time;
                rec.Threshold = threshold;
                rec.ActiveMins.Add(acMins); 
                
                list.Add(rec);
            }

        }

        /// <summary>
        /// Joins slots in list order with commas inside brackets: ["87","88"] gives "[87,88]", and
        /// an empty or null list gives "[]".
        /// </summary>
        private string GetActiveMinsFormat(List<string> list)
        {
            if (list == null || list.Count <= 0)
                return "[]";

            StringBuilder builder = new StringBuilder();
            foreach (var item in list)
            {
                if(builder.Length == 0)
                    builder.Append("[");
                else
                    builder.Append(",");

                builder.Append(item);
            }

            builder.Append("]");
            return builder.ToString();
        }

        public override void LogActivityData()
        {
            // The returned task is not awaited, so this returns before the sample is taken.
            RecordInputActivityAsync();
        }

        private Task RecordInputActivityAsync()
        {
            Logger.Log(Logger.LogSeverity.Unknown, "Start collect Input Data.");

           return Task.Run(() =>
            {
                LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
                // Sets the required size field before the call so the API accepts the struct.
                lastInputInfo.cbSize = Marshal.SizeOf(lastInputInfo);

                if (GetLastInputInfo(ref lastInputInfo))
                {
                    int threshold = GetCollectFrequency();
                    // Environment.TickCount is cast to uint and subtracted without overflow
                    // checking. This keeps the elapsed milliseconds correct across tick-count
                    // wraparound, matching the unsigned dwTime.
                    var idleTime = unchecked((uint)Environment.TickCount - lastInputInfo.dwTime);
                    // Converts the window to milliseconds in long arithmetic, e.g. 10 minutes
                    // gives 600000.
                    long timeSpan = threshold * 60L * 1000L;

                    // Input within the window counts as active; otherwise no record is written for
                    // this tick.
                    if (idleTime < timeSpan)
                    {
                        int acMins = GetTimePin();
                        // Local date only; the time of day is carried by the slot number.
                        string timestamp = DateTime.Now.ToString("yyyy-MM-dd");
                        string collectFrequency = string.Format("{0} {1}", threshold, "minutes");

                        // Produces "<date>,10 minutes,87", matching the three-field layout
                        // LoadRawData expects.
                        string recordstamp = string.Format("{0},{1},{2}", timestamp, collectFrequency, acMins);
                        base.WriteNewRecord(recordstamp);
                    }
                }
                // Runs whether or not a record was written, including when GetLastInputInfo fails.
                base.SetLastCollectDate();
                Logger.Log(Logger.LogSeverity.Unknown, "End collect Input Data.");
            });
 

        }

        /// <summary>
        /// Returns minutes from the first space-separated word of the configured frequency, e.g.
        /// "15 minutes" gives 15. It falls back to 10 when the setting or its frequency is missing,
        /// and also when the parsed value is zero or negative.
        /// </summary>
        private int GetCollectFrequency()
        {
            int collectMins = 10;// default to 10 mins
            if(null == mInputSetting)
            {
                mInputSetting = DeviceMetricsSystemConfigAgent.Instance.GetCustomSetting("ReportInputActivityMetrics");
                if(null == mInputSetting)
                {
                    return collectMins;
                }
            }

            string frequency = DeviceMetricsSystemConfigAgent.Instance.GetCXPCollectFrequency(mInputSetting);
            if(string.IsNullOrEmpty(frequency))
            {
                return collectMins;
            }

            string[] words = frequency.Split(' ');
            if(words.Length > 0 && !string.IsNullOrEmpty(words[0]))
            {
                int tmp = int.Parse(words[0]);
                if(tmp > 0)
                {
                    collectMins = tmp;
                }
            }

            return collectMins;

        }
        private int GetTimePin()
        {
            DateTime dateTime = DateTime.Now;

            int hour = dateTime.Hour;
            int min = dateTime.Minute;
            // Numbers the ten-minute slots of the day from 0 to 143, e.g. 14:37 gives 14*6 + 37/10
            // = 84 + 3 = 87.
            return hour * 6 + min / 10;
        }
    }
}
