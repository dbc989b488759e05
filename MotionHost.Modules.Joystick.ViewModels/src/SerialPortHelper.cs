/*
 * Maps COM port names to Windows Plug and Play devices. It issues one WMI Win32_PnPEntity query
 * per port for entries whose Caption contains "(portname)". FindSerialPortByDeviceName returns the
 * first port, in GetPortNames order, whose caption contains the given text, or null.
 * ListAllSerialPorts only prints each match to the console.
 */
using System;
using System.Management;
using System.IO.Ports;

namespace MotionHost.Modules.Joystick.ViewModels;

public static class SerialPortHelper
{
    public static string FindSerialPortByDeviceName(string deviceName)
    {
        string[] portNames = SerialPort.GetPortNames();
        foreach (string portName in portNames)
        {
            // Each port costs a separate WMI query, so the time taken grows with the number of
            // ports.
            string query = $"SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%({portName})%'";
            using ManagementObjectSearcher searcher = new(query);
                
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                string caption = obj["Caption"].ToString();
                if (caption?.Contains(deviceName) == true)
                {
                    return portName;
                }
            }
        }
        return null;
    }

    public static void ListAllSerialPorts()
    {
        string[] portNames = SerialPort.GetPortNames();
        foreach (string portName in portNames)
        {
            string query = $"SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%({portName})%'";
            using ManagementObjectSearcher searcher = new (query);
                
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                string caption = obj["Caption"].ToString();
                Console.WriteLine($"{portName}: {caption}");
            }
        }
    }
}
