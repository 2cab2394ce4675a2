// Stand-in for the host's device-metrics framework: its settings, read from DeviceMetricsConfiguration.xml.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    public sealed class CustomSetting
    {
        internal CustomSetting(string collectFrequency)
        {
            CollectFrequency = collectFrequency;
        }

        internal string CollectFrequency { get; }
    }

    public sealed class DeviceMetricsSystemConfigAgent
    {
        public static DeviceMetricsSystemConfigAgent Instance { get; } = new DeviceMetricsSystemConfigAgent();

        private DeviceMetricsSystemConfigAgent()
        {
        }

        /// <summary>
        /// Reads the settings file on each call; null where the file or the setting is missing.
        /// </summary>
        public CustomSetting GetCustomSetting(string name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "DeviceMetricsConfiguration.xml");
            if (!File.Exists(path))
            {
                return null;
            }

            XElement setting = XDocument.Load(path).Root.Elements("CustomSetting")
                .FirstOrDefault(element => (string)element.Attribute("Name") == name);
            return setting == null ? null : new CustomSetting((string)setting.Attribute("CXPCollectFrequency"));
        }

        public string GetCXPCollectFrequency(CustomSetting setting)
        {
            return setting.CollectFrequency;
        }
    }
}
