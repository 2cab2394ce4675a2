/*
 * Runs one step of the input-activity module, chosen by the only command-line argument. "collect"
 * starts a check and polls until the processor reports a collection time. "report" asks for the
 * metrics and prints the status, the return code and every event. Any other input, or a count of
 * arguments other than one, prints usage. Exit codes are 0 on success, 1 when the check did not
 * finish in time, and 2 for usage.
 */
using System;
using System.Linq;
using System.Threading;

using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.Modules.InputActivityModule;

namespace InputActivityHost
{
    /// <summary>
    /// Example host: does the host's part for the module, one collection tick or one transmission a run.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Zero or several arguments fall through to the usage message, as an unknown word
            // does.
            string command = args.Length == 1 ? args[0] : string.Empty;

            if (command == "collect")
            {
                InputActivityProcessor processor = new InputActivityProcessor("InputActivity");
                processor.LogActivityData();
                // LogActivityData doesn't wait for its check, and a check that throws never sets the date.
                for (int wait = 0; wait < 100 && processor.LastCollectDate == null; wait++)
                {
                    Thread.Sleep(50);
                }

                if (processor.LastCollectDate == null)
                {
                    Console.WriteLine("The input check did not finish.");
                    return 1;
                }

                Console.WriteLine("Input check done at " + processor.LastCollectDate);
                return 0;
            }

            if (command == "report")
            {
                InputActivityProcessor processor = new InputActivityProcessor("InputActivity");
                DeviceMetricsData data = new DeviceMetricsData();
                // The status is printed as it comes back, and the events are listed whether or not
                // it is true.
                bool status = processor.GetDeviceMetricsData(ref data);
                Console.WriteLine("status: " + status + ", ReturnCode: " + data.ReturnCode);
                foreach (DeviceMetricsEvent evt in data.Events)
                {
                    // Each event prints as its name and then its key=value pairs, for example
                    // "input_activity: timestamp=2026-12-01, threshold=10 minutes,
                    // active_mins=[87,88]".
                    Console.WriteLine(evt.Name + ": " + string.Join(", ", evt.Data.Select(item => item.Key + "=" + item.Value)));
                }

                return 0;
            }

            Console.WriteLine("usage: dotnet run --project examples/Host -- collect|report");
            return 2;
        }
    }
}
