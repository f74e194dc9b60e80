/*
 * Lists the host's non-loopback network adapters, optionally only operational ones of a given
 * kind. Each is wrapped to read its name, MAC, byte counters and first IPv4 address, mask, derived
 * subnet and first gateway. Lookups return Result values: missing data gives a not-found error,
 * and exceptions are logged and returned as an exception error instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Harmony.Grounds.OS;

public class NetworkInterface {

    public  enum Kind {
        Any,
        Wifi,
        Ethernet
    }

    readonly        System.Net.NetworkInformation.NetworkInterface m_interface;

    public      string   Name { get=>m_interface.Name; }
    public      string   MAC  { get {
        string address = string.Empty;
        // Each byte becomes two uppercase hex digits joined by colons, such as 00:1A:2B:3C:4D:5E;
        // an adapter without a physical address gives an empty string.
        var bytes = m_interface.GetPhysicalAddress().GetAddressBytes();
        if (bytes.Length > 0) {
            address = string.Join(":", bytes.Select(element => {
                return element.ToString("X2");
            }));
        }
        return address;
    }}
    /// <summary>
    /// RX and TX are read again on every access from the adapter's cumulative IPv4 byte statistics.
    /// </summary>
    public      long     RX   { get => m_interface.GetIPv4Statistics().BytesReceived;}
    public      long     TX   { get => m_interface.GetIPv4Statistics().BytesSent;}

    // Just for kind-checking and mac address retrieving, all else will be done with result-wrapped functions
    internal    NetworkInterface(System.Net.NetworkInformation.NetworkInterface iface)
    {
        m_interface = iface;
    }

    public      bool        IsKind(Kind target)
    {
        // Any matches every adapter; Wifi and Ethernet compare with the platform adapter type, so
        // other types match only Any.
        bool output = (Kind.Wifi == target && 
                             NetworkInterfaceType.Wireless80211 == m_interface.NetworkInterfaceType) ||
                            (Kind.Ethernet == target && 
                                 NetworkInterfaceType.Ethernet == m_interface.NetworkInterfaceType) ||
                            (Kind.Any == target);
        return output;
    }

    public      Result<string> GetIP()
    {
        Result<string> output = Error.AAERROR_NOT_FOUND;
        // Only IPv4 unicast addresses count, and the first one is used; an adapter with only IPv6
        // addresses stays not found.
        var addresses = m_interface.GetIPProperties().UnicastAddresses
            .Where(address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        if (null != addresses) {
            var target = addresses.FirstOrDefault();
            if (null != target) {
                output = target.Address.ToString();
            }
        }
        return output;
    }

    public      Result<string> GetNetmask()
    {
        Result<string> output = Error.AAERROR_NOT_FOUND;
        var addresses = m_interface.GetIPProperties().UnicastAddresses
            .Where(address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        if (null != addresses) {
            var target = addresses.FirstOrDefault();
            if (null != target) {
                // This is the mask of that same first IPv4 address, such as 255.255.255.0.
                output = target.IPv4Mask.ToString();
            }
        }
        return output;
    }

    public      Result<string>   GetSubnet()
    {
        Result<string> output = Error.AAERROR_NOT_FOUND;
        var addresses = m_interface.GetIPProperties().UnicastAddresses
            .Where(address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        if (null != addresses) {
            var target = addresses.FirstOrDefault();
            if (null != target) {
                byte[] ipBytes = target.Address.GetAddressBytes();
                byte[] maskBytes = target.IPv4Mask.GetAddressBytes();
                byte[] subnetBytes = new byte[ipBytes.Length];
                
                for (int i = 0; i < ipBytes.Length; i++) {
                    subnetBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);
                }

                try {
                    output = new IPAddress(subnetBytes).ToString();
                }
                catch (Exception exception) {
                    Logger.ERR($"Failure in retrieving the IP of the interface due to exception: {exception}");
                    output = Error.AAERROR_EXCEPTION;
                }
            }
        }
        return output;
    }

    public      Result<string> GetGateway()
    {
        Result<string> output = Error.AAERROR_NOT_FOUND;
        // Takes the first gateway in the adapter's list, of any address family, so it can be an
        // IPv6 address.
        var addresses = m_interface.GetIPProperties().GatewayAddresses.FirstOrDefault();
        if (null != addresses) {
            output = addresses.Address.ToString();
        }
        return output;
    }
}


public static class Network {

    public static Result<string> GetHostname()
    {
        try {
            // Returns the local machine's host name; a failure is logged and returned as the
            // exception error.
            return System.Net.Dns.GetHostName();
        }
        catch(Exception exception) {
            Logger.ERR($"Failure in resolving the internal hostname due to exception: {exception}");
            return Error.AAERROR_EXCEPTION;
        }
    }

    /// <summary>
    /// Filters every system adapter: loopback is always dropped, adapters that are not up are
    /// dropped when onlyActive is set, Ethernet or Wifi keeps only that type, and Any keeps the
    /// rest.
    /// </summary>
    public static Result<List<NetworkInterface>> GetInterfaces(bool onlyActive, NetworkInterface.Kind kind)
    {
        try {
            var output = new List<NetworkInterface>();
            var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(networkInterface => {
                bool success = true;
                if ((onlyActive && OperationalStatus.Up != networkInterface.OperationalStatus) ||
                        (NetworkInterface.Kind.Ethernet == kind && NetworkInterfaceType.Ethernet != networkInterface.NetworkInterfaceType) ||
                        (NetworkInterface.Kind.Wifi == kind && NetworkInterfaceType.Wireless80211 != networkInterface.NetworkInterfaceType) ||
                        NetworkInterfaceType.Loopback == networkInterface.NetworkInterfaceType) {
                    success = false;
                }
                return success;
            });

            foreach (var networkInterface in interfaces) {
                // Each wrapper queries the platform adapter on every property or method call
                // instead of storing values.
                output.Add(new NetworkInterface(networkInterface));
            }
            return output;
        }
        catch(Exception exception) {
            Logger.ERR($"Failure in retrieving the system's network interfaces due to exception: {exception}");
            return Error.AAERROR_EXCEPTION;
        }
    }
};
