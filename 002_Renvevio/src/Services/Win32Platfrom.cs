/*
 * Builds a machine identifier from WMI queries: each processor's id and current clock speed, the
 * processor count, the MAC address of the first IP-enabled network adapter, and the baseboard
 * serial number. GetServiceId joins these in that order, encodes them with Encoding.Default,
 * hashes them with MD5 and returns the 32 uppercase hex digits without dashes. The helpers depend
 * on System.Management and Windows WMI classes.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Renvevio.Services
{
    public class Win32Platfrom : Interfaces.IAbstractPlatform
    {
        public string GetServiceId()
        {
            var cpuInfos = new List<string>();

            cpuInfos.AddRange(GetCpuInfo());
            cpuInfos.Add(GetMACAddress());
            cpuInfos.Add(GetBoardId());

            // String.Join treats a null MAC address or board id as empty text, so a missing value
            // shortens the input instead of throwing.
            byte[] bytes = Encoding.Default.GetBytes(String.Join("", cpuInfos));

            MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();

            return BitConverter.ToString(md5CryptoServiceProvider.ComputeHash(bytes)).Replace("-", "").ToUpper();
        }

        public static List<string> GetCpuInfo()
        {
            List<string> cpuInfos = new List<string>();
            using var cpuManagement = new ManagementObjectSearcher("Select ProcessorId,CurrentClockSpeed from Win32_Processor");
            ManagementObjectCollection cpuCollection = cpuManagement.Get();

            // The query runs a second time for this loop; the count appended afterwards comes from
            // the first result.
            foreach (var o in cpuManagement.Get())
            {
                var cpuMgt = (ManagementObject) o;
                cpuInfos.Add(cpuMgt.Properties["ProcessorId"].Value.ToString());
                cpuInfos.Add(cpuMgt.Properties["CurrentClockSpeed"].Value.ToString());
            }

            cpuInfos.Add(cpuCollection.Count.ToString());
            
            return cpuInfos;
        }

        public static string GetMACAddress()
        {
            using var managementObjectSearcher = new ManagementObjectSearcher("Select IpEnabled,MacAddress from Win32_NetworkAdapterConfiguration");
            // Adapters are checked in the order WMI returns them; the first one with IpEnabled
            // true is used, and null is returned when there is none.
            foreach (ManagementObject mo in managementObjectSearcher.Get())
            {
                if ((bool)mo["IpEnabled"])
                    return mo["MacAddress"].ToString();
            }

            return null;
        }

        public string GetBoardId()
        {
            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("Select SerialNumber from Win32_BaseBoard");
            // Returns the serial number of the first board listed, or null when no board is
            // listed.
            foreach (ManagementObject move in managementObjectSearcher.Get())
			{
				return move["SerialNumber"].ToString();
			}
			return null;
        }
    }
}
