namespace HID
{
    /// <summary>
    /// Describes an attached HID device, as HIDBrowseDevices finds it
    /// </summary>
    public class HIDDeviceInfo
    {
        private string _pth;
        private short _vid;
        private short _pid;
        private string _prd;
        private string _sn;
        private string _mfr;

        public string Path { get { return _pth; } }
        public short VID { get { return _vid; } }
        public short PID { get { return _pid; } }
        public string Product { get { return _prd; } }
        public string SerialNumber { get { return _sn; } }
        public string Manufacturer { get { return _mfr; } }

        public HIDDeviceInfo(string path, short vid, short pid, string product, string serialNumber, string manufacturer)
        {
            _pth = path;
            _vid = vid;
            _pid = pid;
            _prd = product;
            _sn = serialNumber;
            _mfr = manufacturer;
        }
    }
}
