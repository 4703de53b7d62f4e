/*
 * Helpers for the launcher: the first active adapter's physical address, and two single-escape
 * decoders for parameters passed from the web.
 */
using System.Net.NetworkInformation;

namespace i21Launcher
{
    public class Methods
    {
        /// <summary>
        /// Uses the first interface that is Up, or returns an empty string when none is.
        /// </summary>
        public static string GetMacAddress()
        {
            string macAddresses = "";
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    macAddresses += nic.GetPhysicalAddress().ToString();
                    break;
                }
            }

            return macAddresses;
        }
        /// <summary>
        /// Decodes only %20; other escapes remain.
        /// </summary>
        public static string CleanWebParam(string param)
        {
            return param.Replace("%20", " ");
        }
        public static string NormalizePath(string param)
        {
            return param.Replace("%5C", "\\");
        }
    }
}
