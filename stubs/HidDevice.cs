// Stand-in for the outside HID helper library that the first commit uses
// (HidDeviceMgr, HidDeviceInfo, HidDevice). Not part of the library's own code:
// it hands the listing of HID devices on to the HidSharp package.
using System.Linq;

namespace TeldaLor.PcLink.Utils {
    /// <summary>One HID device as listed by HidDeviceMgr.GetDeviceList.</summary>
    public class HidDeviceInfo {
        public ushort VendorID;
        public ushort ProductID;
        public string DeviceName;
        public string DevicePath;
    }

    /// <summary>An opened view of one listed HID device.</summary>
    public class HidDevice {
        private readonly HidSharp.HidDevice device;

        internal HidDevice(HidSharp.HidDevice device) {
            this.device = device;
        }

        /// <value>The length of the device's largest input report.</value>
        public int InputReportLength {
            get { return device.GetMaxInputReportLength(); }
        }
    }

    /// <summary>Lists the HID devices of this machine; TargetDevice(i) is the i-th of the last list.</summary>
    public class HidDeviceMgr {
        private HidSharp.HidDevice[] devices = new HidSharp.HidDevice[0];

        public HidDeviceInfo[] GetDeviceList() {
            devices = HidSharp.DeviceList.Local.GetHidDevices().ToArray();
            return devices.Select(d => new HidDeviceInfo {
                VendorID = (ushort)d.VendorID,
                ProductID = (ushort)d.ProductID,
                DeviceName = d.GetFriendlyName(),
                DevicePath = d.DevicePath
            }).ToArray();
        }

        public HidDevice TargetDevice(int index) {
            return new HidDevice(devices[index]);
        }
    }
}
