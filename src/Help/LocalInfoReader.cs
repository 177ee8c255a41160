/*
 * Gathers a one-time snapshot of machine details — maker, model, memory, monitor size, culture,
 * time-zone offset, OS version, network address and hardware and registry identifiers — and
 * exposes them through properties. Instance creates the object on first access and runs ReadInfo,
 * which reads most values through WMI and the rest through the registry, network interfaces and a
 * file in the temp folder. Most lookups catch their own failures, leaving the property null, zero
 * or empty.
 */
using ScreeRecSetup.Common;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Web;
using System.Windows;

namespace ScreeRecSetup.Help
{
    /// <summary>
    /// 获取相应的本地硬件信息
    /// </summary>
    public class LocalInfoReader
    {
        private static LocalInfoReader localInfoReader = null;

        private LocalInfoReader()
        {

        }

        public static LocalInfoReader Instance
        {
            get {
                // The first access runs every query synchronously, so it can take noticeable time.
                if(localInfoReader==null)
                {
                    localInfoReader = new LocalInfoReader();
                    localInfoReader.ReadInfo();
                }
                return localInfoReader;
            }
        }



        /// <summary>
        /// Colon-separated address from GetMacByNetworkInterface, or the hardware UUID when no
        /// suitable adapter is found.
        /// </summary>
        public string MACAddress { get; private set; }

        public string IPAddress { get;private set; }

        /// <summary>
        /// Holds the base UTC offset, e.g. "08:00:00", so daylight saving time is not reflected.
        /// </summary>
        public string TimeZone { get; private set; }

        public string Language { get; private set; }

        /// <summary>
        /// Holds the full UI culture name, e.g. "en-US", while Language holds only its two-letter
        /// part, e.g. "en".
        /// </summary>
        public string Country { get; private set; }

        public long UpdateTime { get; private set; }

        public long InstallTime { get; private set; }

        public string Category => "desk";

        public string OS => "Windows";

        /// <summary>
        /// Formatted as version and architecture joined by "-"; set only when both queries return a
        /// value.
        /// </summary>
        public string OSVersion { get; private set; }

        public string DeviceBrand { get; private set; }

        public string DeviceModels { get; private set; }

        /// <summary>
        /// E.g. 17,079,869,440 bytes: integer division gives 16,288 MB, dividing by 1024d gives
        /// about 15.9, and rounding up gives "16GB".
        /// </summary>
        public string PhysicalMemory { get; private set; }

        public int ScreenHeight { get; private set; }

        public int ScreenWidth { get; private set; }

        public string ScreenResolution { get; private set; }

        /// <summary>
        /// The raw text of Guid.xml in the temp folder, including any whitespace; stays null when
        /// the file is absent or unreadable.
        /// </summary>
        public string Guid { get; private set; }

        /// <summary>
        /// 获取硬件ID
        /// </summary>
        public string Uuid { get; private set; }

        public string MachineGUID { get; private set; }
        public string CpuId { get; set; }

        /// <summary>
        /// Builds a WQL query and returns the first non-null value of the property cast to T, or
        /// default(T). The cast is an unboxing, so T must match the WMI type exactly
        /// (TotalPhysicalMemory is a uint64, hence ulong); a mismatch throws InvalidCastException
        /// and returns default(T).
        /// </summary>
        private T ReadByWMI<T>(string wmiScope,string wmiObjName, string wmiObjProperty,string condition = null)
        {
           string sql= string.IsNullOrWhiteSpace( condition) ? "Select " + wmiObjProperty + " FROM " + wmiObjName : "Select " + wmiObjProperty + " FROM " + wmiObjName+" where "+condition;
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiScope, sql);
                using ManagementObjectCollection results = searcher.Get();
                T result = default(T);
                foreach (ManagementObject mo in results)
                {
                    object value = mo[wmiObjProperty];

                    if (value == null) continue;

                    result = (T)value;
                    mo.Dispose();
                    return result;
                }
                return result;
            }
            catch (ManagementException)
            {
                // Failures are only written to the console; the caller sees default(T).
                Console.WriteLine("查询失败");
                return default(T);
            }
            catch (InvalidCastException)
            {
                Console.WriteLine("转换值失败");
                return default(T);
            }
        }

        private void ReadInfo()
        {
            string manufacturer = ReadByWMI<string>(@"root\cimv2", "Win32_Computersystem","Manufacturer",null);

            string model = ReadByWMI<string>(@"root\cimv2", "Win32_Computersystem", "Model",null);


            // Stays 0 if the query fails, which gives "0GB" below.
            ulong memory = ReadByWMI<ulong>(@"root\cimv2", "Win32_Computersystem", "TotalPhysicalMemory",null);

         

            uint screenHeight = ReadByWMI<uint>(@"root\cimv2", "Win32_DesktopMonitor", "ScreenHeight", null);

            uint screenWidth = ReadByWMI<uint>(@"root\cimv2", "Win32_DesktopMonitor", "ScreenWidth", null);

            string culture = System.Globalization.CultureInfo.CurrentUICulture.Name;

            string language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            string timezone = TimeZoneInfo.Local.BaseUtcOffset.ToString();

            string osVersion = ReadByWMI<string>(@"root\cimv2", "Win32_OperatingSystem", "Version", null);

            string osArchitecture = ReadByWMI<string>(@"root\cimv2", "Win32_OperatingSystem", "OSArchitecture", null);

            string mac = ReadByWMI<string>(@"root\cimv2", "Win32_NetworkAdapterConfiguration", "MacAddress", "IPEnabled  = true and MacAddress is not null");

            // IPAddress is a string array in WMI, hence string[]; only the first adapter with IP
            // enabled and a MAC address is used.
            string[] ip = ReadByWMI<string[]>(@"root\cimv2", "Win32_NetworkAdapterConfiguration ", "IPAddress", "IPEnabled  = true and MacAddress is not null");
            MACAddress = GetMacByNetworkInterface();
            if (File.Exists(Path.Combine(Path.GetTempPath(), "Guid.xml")))
            {
                try{Guid = File.ReadAllText(Path.Combine(Path.GetTempPath(), "Guid.xml"));}catch (Exception){}
            }
            try{
                SelectQuery query=new SelectQuery("select * from Win32_ComputerSystemProduct");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach(var item in searcher.Get())
                    {
                        using (item)
                        {
                            // Takes only the first product instance; a null UUID throws inside the
                            // try and leaves Uuid null.
                            Uuid = item["UUID"].ToString();
                        }
                        break;
                    }
                }
            }catch (Exception){}

            MachineGUID = GetMachineGUID();
            CpuId = GetCPUId();

            if (ip != null && ip.Length > 0)
                IPAddress = ip[0];

            if (osVersion!=null&&osArchitecture!=null)
                OSVersion = osVersion + "-" + osArchitecture;
            TimeZone = timezone;
            Language = language;
            Country = culture;
            // Both screen values are 0 when the monitor query found nothing.
            ScreenHeight = (int)screenHeight;
            ScreenWidth = (int)screenWidth;
            PhysicalMemory = Math.Ceiling(memory / 1024ul / 1024ul / 1024d) + "GB";
            DeviceModels = model;
            DeviceBrand = manufacturer;
        }

        /// <summary>
        /// Returns the first processor's ProcessorId, or "" when there is no processor or any read
        /// fails, including a null property value.
        /// </summary>
        public string GetCPUId()
        {
            try
            {
                using ManagementClass processorClass = new ManagementClass("Win32_Processor");
                using ManagementObjectCollection processors = processorClass.GetInstances();
                foreach (ManagementObject mo in processors)
                {
                    return mo.Properties["ProcessorId"].Value.ToString();
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Reads MachineGuid from both the 64-bit and 32-bit registry views and prefers the 64-bit
        /// one; "default" marks a missing value. A missing key makes OpenSubKey return null, the
        /// next call throws, and the catch returns "".
        /// </summary>
        public string GetMachineGUID()
        {
            try
            {
                Microsoft.Win32.RegistryKey swBaseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                Microsoft.Win32.RegistryKey swBaseKey2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                Microsoft.Win32.RegistryKey sk1 = swBaseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                Microsoft.Win32.RegistryKey sk2 = swBaseKey2.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                object oValue1 = sk1.GetValue("MachineGuid", "default");
                object oValue2 = sk2.GetValue("MachineGuid", "default");
                sk1.Close();
                sk2.Close();
                swBaseKey.Close();
                swBaseKey2.Close();
                sk1.Dispose();
                sk2.Dispose();
                swBaseKey.Dispose();
                swBaseKey2.Dispose();

                sk1 = null;
                sk2 = null;
                swBaseKey = null;
                swBaseKey2 = null;

                if (oValue1 != null && oValue1.ToString() != "default")
                {
                    return oValue1.ToString();
                }
                else if (oValue2 != null && oValue2.ToString() != "default")
                {
                    return oValue2.ToString();
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Picks the first interface that is up and whose address does not begin with one of
        /// vmMacPrefixes; an interface with no hardware address yields an empty string and is
        /// skipped. An exception returns mac as it stood when it was thrown.
        /// </summary>
        public string GetMacByNetworkInterface()
        {
            string mac = string.Empty;
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                string[] vmMacPrefixes = new string[]
                {
                "000569",
                "000C29",
                "005056",
                "001C14",
                "001C42",
                "0003FF",
                "000F4B",
                "00163E",
                "080027"
                };
                foreach (NetworkInterface adapter in nics)
                {
                    if (adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        mac = BitConverter.ToString(adapter.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");
                        if (!string.IsNullOrEmpty(mac))
                        {
                            // E.g. "00:0C:29:AB:CD:EF" gives "000C29", which is in the list, so
                            // mac is cleared and the loop moves on.
                            string macPrefix = mac.Replace(":", "").Substring(0, 6);
                            if (!vmMacPrefixes.Contains(macPrefix))
                            {
                                break;
                            }
                            else
                            {
                                mac = string.Empty;
                            }
                        }
                    }
                }
                // The fallback stores the hardware UUID in mac, so MACAddress can hold a UUID
                // rather than an address.
                if (string.IsNullOrEmpty(mac))
                {
                    SelectQuery query = new SelectQuery("select * from Win32_ComputerSystemProduct");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    {
                        foreach (var item in searcher.Get())
                        {
                            using (item)
                            {
                                mac = item["UUID"].ToString();
                            }
                            break;
                        }
                    }
                }
            }catch(Exception){}
            return mac;
        }
    }
}
