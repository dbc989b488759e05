/*
 * Reads hardware identifiers through WMI and the network interface list, and combines the
 * processor ID with selected adapter MAC addresses into a device ID. GetWmiValue serves both WMI
 * lookups. GetNetworkMac supplies the MAC part and throws when no adapter survives its description
 * filter.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace ValteNo.CommonModule;

public static class DeviceHelper
{
    internal static string GetCpuSerialNumber()
    {
        return GetWmiValue("Win32_Processor", "ProcessorId");
    }
    internal static string GetMainBroadSerialNumber()
    {
        return GetWmiValue("Win32_BaseBoard", "SerialNumber");
    }

    static string GetWmiValue(string className, string propertyName, string @where = "")
    {
        // Returns the property from the first instance that matches, or an empty string when none
        // matches or the property is null. A where text of Name=Value compares that property's
        // string form to Value.
        using var mc = new ManagementClass(className);
        foreach (var mo in mc.GetInstances().Cast<ManagementObject>())
        {
            if (string.IsNullOrEmpty(@where) || mo[@where.Split('=')[0]].ToString() == @where.Split('=')[1])
            {
                return mo[propertyName]?.ToString() ?? "";
            }
        }
        return "";
    }

    /// <summary>
    /// 获取网卡MAC地址 包含错误处理的安全版本
    /// </summary>
    internal static (bool Success, string MacAddress) TryGetNetworkMac()
    {
        try
        {
            string macAddress = GetNetworkMac();
            return (true, macAddress);
        }
        catch (Exception)
        {
            return (false, string.Empty);
        }
    }

    internal static string GetNetworkMac()
    {
        // Descriptions are lowercased before matching, so the exclusions ignore case.
        var phsicAdapters = NetworkInterface.GetAllNetworkInterfaces()
       .ToList()
       .Where(v =>
       {
           var description = v.Description.ToLower();
           return !description.Contains("virtual") &&
      !description.Contains("hyper-v") &&
              !description.Contains("usb") &&
                 !description.Contains("wireless") &&
                !description.Contains("bluetooth") &&
             !description.Contains("software");
       })
    .ToList();

        // Among the surviving adapters, those whose description mentions ethernet are preferred;
        // if none does, all survivors are kept.
        if (phsicAdapters.Any())
        {
            var netAdapters = phsicAdapters.Where(v => v.Description.ToLower().Contains("ethernet")).ToList();
            if (netAdapters.Any())
            {
                phsicAdapters = netAdapters;
            }
        }
        else
        {
            throw new InvalidOperationException("无法获取网卡mac地址,没有找到任何有效的物理网卡.");
        }
        // PhysicalAddress.ToString gives hex digits without separators, so two adapters yield two
        // such strings joined by a comma.
        var addreses = phsicAdapters.Select(v => v.GetPhysicalAddress()).ToList();
        return string.Join(",", addreses);
    }

    internal static string GetComputerName()
    {
        return Environment.MachineName;
    }

    internal static string GetDeviceId()
    {
        // Calls GetNetworkMac directly, so its exception for a machine with no matching adapter
        // propagates from here. The concatenated text goes to GetMd5.
        return (GetCpuSerialNumber() + GetNetworkMac()).GetMd5();
    }
}
