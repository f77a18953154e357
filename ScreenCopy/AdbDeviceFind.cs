/*
 * Works out whether a supported phone is attached over USB by walking the whole USB tree and then
 * checking the devices it collected. EnumUsbDevice clears the shared static device list, then
 * ShowController, ShowHub and ShowDevice recurse from controller to hub to device. They log each
 * node and add every connected non-hub device to that list. The classification loop reads the list
 * only after the walk has finished, so the walk must run first. A matching adb interface ends the
 * search at once with an adb query; otherwise flags set in the loop pick the result by a fixed
 * precedence.
 */
using System;
using System.Collections.Generic;
using ScLog;
using NativeUsbLib;
using System.Linq;

namespace ScreenCopy
{
    public class AdbDeviceFind
    {
        /// <summary>
        /// Filled only by ShowDevice during a walk and read by EnumUsbDevice afterwards; being
        /// static, it keeps devices between calls unless cleared.
        /// </summary>
        static List<NativeUsbLib.Device> m_listUsbDevices = new List<Device>();
        static List<String> listFindRes = new List<string>();
        /// <summary>
        /// Result of EnumUsbDevice; BS_PHONE is returned only after adb confirms the manufacturer,
        /// and every other value is a reason that confirmation was not reached.
        /// </summary>
        public enum FindResult
        {
            BS_PHONE = 0,
            NO_DEVICE = 1,
            MISS_ADBDRIVER = 2,
            USB_DBG_CLOSED = 3,
            FAKE_BS = 4,
        }

        // USB属性extra_pro包括USB设备的Vid,Pid,Manufacturer,Product,SerialNumber等
        public static FindResult EnumUsbDevice()
        {
            // Without this clear, devices from an earlier call would still be in the static list
            // and could decide the result.
            m_listUsbDevices.Clear();

            NativeUsbLib.UsbBus bus = new NativeUsbLib.UsbBus();
            // Each controller walk recurses through its hubs and fills m_listUsbDevices as a side
            // effect.
            foreach (NativeUsbLib.UsbController controller in bus.Controller)
            {
                ShowController(controller);
            }

            Boolean bFindBsPhoneInterface = false;
            Boolean bFindBsPhone = false;
            Boolean bFindAndriod = false;
            // Devices are checked in the order the tree walk added them, so with two matching
            // obvatix interfaces the first one found is the one queried.
            foreach (NativeUsbLib.Device dev in m_listUsbDevices)
            {
                // The first obvatix device whose description names adb or a composite device
                // decides the result at once through an adb query. Later devices are not examined.
                if(dev.Manufacturer.ToLower().Contains("obvatix"))
                {
                    // Matching ignores case because the description is lowered first; a
                    // description such as "Android ADB Interface" matches on "adb".
                    if (dev.DeviceDescription.ToLower().Contains("adb") || dev.DeviceDescription.ToLower().Contains("usb composite device"))
                    {
                        // 找到ObvaTix手机ADB接口
                        String strRes = "";
                        // This asks adb on the host, so the result depends on the adb connection
                        // and not only on the USB descriptor; strRes receives adb's stdout, or its
                        // stderr when stdout is empty.
                        if (PublicTools.IsObvatixPhone(ref strRes))
                        {
                            LogHelper.dbg(@"{Find obvatix success via Usb!}");
                            return FindResult.BS_PHONE;
                        }

                        // These three adb error texts mean adb itself reached no device, so the
                        // phone is reported as absent rather than as a driver problem.
                        if (strRes.Contains(@"error: cannot connect to daemon") ||
                            strRes.Contains(@"error: no devices/emulators found") ||
                            strRes.Contains(@"error: device not found"))
                        {
                            return FindResult.NO_DEVICE;
                        }

                        // Maybe host pc miss adb driver
                        return FindResult.MISS_ADBDRIVER;
                    }

                    // A obvatix device with a description but no adb interface counts as having
                    // debugging off, and one with an empty description as lacking a driver. The
                    // flags are only read after the loop, so a later adb interface still wins.
                    if (dev.DeviceDescription.Length > 0)
                    {
                        bFindBsPhoneInterface = true;
                    }
                    else
                    {
                        bFindBsPhone = true;
                    }
                }
                else if (dev.DeviceDescription.ToLower().Contains("android") ||
                    dev.Manufacturer.ToLower().Contains("android") ||
                    dev.Product.ToLower().Contains("android") ||
                    dev.Manufacturer.ToLower().Contains("huawei") ||
                    dev.Manufacturer.ToLower().Contains("xiaomi"))
                {
                    // Any other device matching these names gives FAKE_BS only when no obvatix
                    // device was seen.
                    bFindAndriod = true;
                }
            }

            // Precedence when no early return happened: debugging off, then missing driver, then
            // another Android-like device, then nothing. For example, an obvatix device with a
            // non-empty description plus a Xiaomi phone gives USB_DBG_CLOSED.
            if (bFindBsPhoneInterface)
            {
                // 找到ObvaTix手机ADB接口, 但手机没有打开调试模式
                return FindResult.USB_DBG_CLOSED;
            }

            if(bFindBsPhone)
            {
                return FindResult.MISS_ADBDRIVER;
            }

            if (bFindAndriod)
            {
                return FindResult.FAKE_BS;
            }

            return FindResult.NO_DEVICE;
        }

        //---------------------------------
        // USB树的显示过程，Root是主机控制器(USBController)
        // Controller下面接的是hub，主机与hub之间用上行IN端点和下行OUTEpoint连接
        // hub下面再接hub, root最下面的hub被称之为root hub，下面的hub的ParentHub属性指向更上层的那个hub
        //  device接到hub下面来， device的ParentHub属性，指向它所连接的hub
        //---------------------------------
        private static void ShowController(UsbController controller)
        {
            // A null controller is only logged, and the walk goes on with the next controller.
            if (controller != null)
            {
                string line = "Controller: [" + controller.DeviceDescription + "]";
                LogHelper.dbg(line);
                foreach (UsbHub hub in controller.Hubs)
                {
                    ShowHub(hub);
                }
                LogHelper.dbg(@"");
            }
            else
            {
                LogHelper.dbg("Controller  = null");
            }
        }

        // 递归搜索，与Controller下面的hub的Parenthub属性指向Controller, 所有Hub节点都必须转换为USBHub对象，这样才能调用其Set/Get方法
        private static void ShowHub(UsbHub hub)
        {
            if (hub != null)
            {
                string line;
                // Root hubs are logged by description alone; other hubs also show their port
                // number.
                if (hub.IsRootHub)
                {
                    line = "[" + hub.DeviceDescription + "]";
                }
                else
                {
                    line = string.Format("Port[{0}] DeviceConnected: {1}", hub.AdapterNumber, hub.DeviceDescription);
                }
                LogHelper.dbg(line);

                // Devices that are themselves hubs come back into ShowHub through ShowDevice, so
                // the recursion reaches chained hubs at any depth.
                foreach (NativeUsbLib.Device device in hub.Devices)
                {
                    ShowDevice(device);
                }
            }
            else
            {
                LogHelper.dbg("Hub = null");
            }
        }

        // device是UsbDevice对象，所有hub子节点都需要转换为UsbHUb对象，否则无法识别为UsbHub, 无法显示model,Vid,Pid属性
        private static void ShowDevice(NativeUsbLib.Device device)
        {
            if (device != null)
            {
                // If the device is a hub it may have child devices
                UsbHub hub = device as UsbHub;
                // Hubs are recursed into and never added to the device list, so EnumUsbDevice only
                // ever sees leaf devices.
                if (hub != null)
                {
                    ShowHub(hub);
                }
                else
                {
                    string line = @"Port[" + device.AdapterNumber + @"]";
                    // Only connected ports are collected; empty ports are logged and skipped.
                    if (device.IsConnected)
                    {
                        m_listUsbDevices.Add(device);

                        line += @" DeviceConnected: " + device.Product;
                        line += @" Description: " + device.DeviceDescription;
                        line += @" Manufacture: " + device.Manufacturer;
                    }
                    else
                    {
                        line += @" NoDeviceConnected";
                    }
                    LogHelper.dbg(line);
                }
            }
            else
            {
                LogHelper.dbg("Device = null");
            }
        }
    }
}
