/*
 * Reports the machine's IPv4 address and host name, returning an empty string instead of throwing
 * when either lookup fails.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelraTro.Common
{
    public static class ClientHelper
    {
        /// <summary>  
        /// 获取当前使用IP  
        /// </summary>  
        /// <returns></returns>  
        public static string GetLocalIP()
        {
            string result = string.Empty;
            try
            {
                // Interfaces that are up are tried with those having the most gateways first, and
                // the first non-loopback IPv4 unicast address wins. When none exists,
                // FirstOrDefault returns null, reading its Address throws, and the catch turns
                // that into an empty string.
                result = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(network => network.OperationalStatus == OperationalStatus.Up)
                    .Select(network => network.GetIPProperties())
                    .OrderByDescending(properties => properties.GatewayAddresses.Count)
                    .SelectMany(properties => properties.UnicastAddresses)
                    .Where(address => !IPAddress.IsLoopback(address.Address) && address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .FirstOrDefault().Address.ToString();
            }
            catch (System.Exception)
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>  
        /// 获取当前设备名称  
        /// </summary>  
        /// <returns></returns>  
        public static string GetHostName()
        {
            try
            {
                // Any failure here gives an empty string.
                return Dns.GetHostName();
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
        }
    }
}
