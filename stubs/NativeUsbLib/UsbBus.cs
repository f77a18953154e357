// Stand-in for NativeUsbLib, a Windows USB-enumeration library that is not served, with only the
// members that AdbDeviceFind calls. A new UsbBus has one controller with one root hub, holding the
// devices listed in the text file that the environment variable NATIVEUSBLIB_DEVICES names, one a
// line: manufacturer, description, product. With the variable unset nothing is attached.
using System;
using System.Collections.Generic;
using System.IO;

namespace NativeUsbLib
{
    public class Device
    {
        public string Manufacturer { get; set; }
        public string DeviceDescription { get; set; }
        public string Product { get; set; }
        public int AdapterNumber { get; set; }
        public bool IsConnected { get; set; }
    }

    public class UsbHub : Device
    {
        public bool IsRootHub { get; set; }
        public List<Device> Devices { get; } = new List<Device>();
    }

    public class UsbController
    {
        public string DeviceDescription { get; set; }
        public List<UsbHub> Hubs { get; } = new List<UsbHub>();
    }

    public class UsbBus
    {
        public List<UsbController> Controller { get; } = new List<UsbController>();

        public UsbBus()
        {
            UsbHub rootHub = new UsbHub { IsRootHub = true, DeviceDescription = "USB Root Hub", IsConnected = true };
            string file = Environment.GetEnvironmentVariable("NATIVEUSBLIB_DEVICES");
            if (!string.IsNullOrEmpty(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    string[] fields = (line + ",,").Split(',');
                    rootHub.Devices.Add(new Device
                    {
                        Manufacturer = fields[0].Trim(),
                        DeviceDescription = fields[1].Trim(),
                        Product = fields[2].Trim(),
                        AdapterNumber = rootHub.Devices.Count + 1,
                        IsConnected = true
                    });
                }
            }

            UsbController controller = new UsbController { DeviceDescription = "USB Host Controller" };
            controller.Hubs.Add(rootHub);
            Controller.Add(controller);
        }
    }
}
