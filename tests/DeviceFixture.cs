using System;
using System.IO;
using ccTalk;
using HID;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CR5000ControlWPF.Tests
{
    /// <summary>
    /// A fresh CR5000 stand-in on the USB for each test, reached the way the windows reach it
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected CR5000Device device = new CR5000Device("CR5000-TEST01");
        protected HIDDevice hid;
        protected clsCCTalk cct;

        protected DeviceTest()
        {
            CR5000Device.attached.Clear();
            CR5000Device.attached.Add(device);
            HIDDeviceInfo info = clsCCTalkSupport.getDeviceBySerialNumber(device.serialNumberHID);
            hid = new HIDDevice();
            hid.Open(info);
            cct = new clsCCTalk(hid);
        }

        protected string tempFile(byte[] contents, string name = null)
        {
            string path = Path.Combine(Path.GetTempPath(), name ?? Path.GetRandomFileName());
            File.WriteAllBytes(path, contents);
            return path;
        }

        public virtual void Dispose()
        {
            hid.Close();
        }
    }
}
