/*
 * Collects facts about this machine for the Master. CreateClientInfo calls each getter once, so
 * every field is read at the same moment.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Agent.Core
{
    /// <summary>
    /// What the Agent tells the Master about its machine.
    /// </summary>
    public class MachineInfo
    {
        public string OS { get; set; }

        public string MachineName { get; set; }

        public bool LocalLicense { get; set; }

        public string MacAddress { get; set; }

        public DateTime DateTime { get; set; }

        /// <summary>
        /// The number of logical processors visible to this process.
        /// </summary>
        public int ProcessorCount { get; set; }

        public static MachineInfo CreateClientInfo()
        {
            return new MachineInfo
            {
                OS = GetOS(),
                MachineName = GetMachineName(),
                LocalLicense = GetLocalLicense(),
                MacAddress = GetMacAddress(),
                DateTime = GetDateTime(),
                ProcessorCount = Environment.ProcessorCount
            };
        }

        public static string GetOS() => RuntimeInformation.OSDescription;

        public static string GetMachineName() => Environment.MachineName;

        /// <summary>
        /// This Agent holds no licence of its own: it asks the Master for one before each run.
        /// </summary>
        public static bool GetLocalLicense() => false;

        /// <summary>
        /// Takes the first interface that isn't loopback, in the order the system lists them, and
        /// whose hardware address isn't empty. The address is hex digits with no separators, such
        /// as 001A2B3C4D5E. It is an empty string when no interface has one.
        /// </summary>
        public static string GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(network => network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(network => network.GetPhysicalAddress().ToString())
                .FirstOrDefault(address => address.Length > 0) ?? "";
        }

        /// <summary>
        /// The machine's local time, not UTC.
        /// </summary>
        public static DateTime GetDateTime() => DateTime.Now;
    }
}
