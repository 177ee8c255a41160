using ScreeRecSetup.Common;
using System;
using System.Collections.Generic;

namespace ScreeRecSetup.Help
{
    /// <summary>
    /// Builds the event record posted to the log warehouse: the event name, the step's own
    /// fields, the setup program's identity and the device facts. Every value is a string, a
    /// number or a nested dictionary, never null.
    /// </summary>
    public static class AnalysisData
    {
        private const int ValueMaxLength = 500;

        public static Dictionary<string, object> GetAnalysisData(string eventName, Dictionary<string, object> data)
        {
            LocalInfoReader info = LocalInfoReader.Instance;
            Dictionary<string, object> device = new Dictionary<string, object>();
            device.Add("category", info.Category);
            device.Add("os", info.OS);
            device.Add("os_version", info.OSVersion ?? "");
            device.Add("device_brand", info.DeviceBrand ?? "");
            device.Add("device_model", info.DeviceModels ?? "");
            device.Add("physical_memory", info.PhysicalMemory ?? "");
            device.Add("screen_width", info.ScreenWidth);
            device.Add("screen_height", info.ScreenHeight);
            device.Add("mac", info.MACAddress ?? "");
            device.Add("ip", info.IPAddress ?? "");
            device.Add("time_zone", info.TimeZone ?? "");
            device.Add("language", info.Language ?? "");
            device.Add("country", info.Country ?? "");
            device.Add("guid", info.Guid ?? "");
            device.Add("uuid", info.Uuid ?? "");
            device.Add("machine_guid", info.MachineGUID ?? "");
            device.Add("cpu_id", info.CpuId ?? "");

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("event", eventName ?? "");
            dic.Add("app_name", SetupInfo.Current.AppName ?? "");
            dic.Add("package_name", SetupInfo.Current.PackageName ?? "");
            dic.Add("platform", SetupInfo.Current.Platform.ToString());
            dic.Add("version", SetupInfo.Current.ConfigCurrentVersion ?? "");
            dic.Add("config_role", SetupInfo.Current.ConfigRole ?? "");
            dic.Add("download_role", SetupInfo.Current.DownloadCdnRole ?? "");
            dic.Add("properties", data ?? new Dictionary<string, object>());
            dic.Add("device", device);
            return dic;
        }

        /// <summary>
        /// Cuts a text for a log field to at most 500 characters; null gives "".
        /// </summary>
        public static string ClipStringToShort(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            return text.Length > ValueMaxLength ? text.Substring(0, ValueMaxLength) : text;
        }
    }
}
