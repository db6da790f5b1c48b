// Stand-in for Windows' HID API (kernel32, hid.dll, setupapi), used off Windows in place of
// 001_CR5000ControlWPF/src/CR5000ControlWPF/Libraries.cs. The same members, answering as Windows
// would for the CR5000s attached through CR5000Device.attached (VID 0x106F, PID 0x000C, 65-byte
// reports); what the program writes goes to the device model, what it reads comes from it. A device
// that is off the USB after a reset is neither listed nor opened; handles opened before still reach it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace HID
{
    /// <summary>
    /// Answers HID and SetupAPI calls from the devices in CR5000Device.attached: CreateFile maps a
    /// device path to a numbered fake handle, and later calls look that handle up to reach the
    /// device model.
    /// </summary>
    public static class Libraries
    {
        #region Constants
        public const uint GenericRead = 0x80000000;
        public const uint GenericWrite = 0x40000000;
        public const int FileFlagOverlapped = 0x40000000;
        public const int DigcfPresent = 0x02;
        public const int DigcfDeviceinterface = 0x10;
        public const int OBJECT_0 = 0;
        public const int WAIT_TIMEOUT = 0x102;
        #endregion

        #region Structures
        public struct HidPCapabilities
        {
            public short InputReportByteLength;
            public short OutputReportByteLength;
        }

        public struct HiddAttributtes
        {
            public int Size;
            public short VendorID;
            public short ProductID;
            public short VersionNumber;
        }

        public struct DeviceInterfaceData
        {
            public int Size;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        public struct DeviceInterfaceDetailData
        {
            public int Size;
            public string DevicePath;
        }
        #endregion

        private static Dictionary<IntPtr, CR5000Device> _handles = new Dictionary<IntPtr, CR5000Device>();
        private static int _nextHandle = 100;

        private static CR5000Device device(SafeFileHandle handle)
        {
            CR5000Device d;
            lock (_handles)
                return _handles.TryGetValue(handle.DangerousGetHandle(), out d) ? d : null;
        }

        private static List<CR5000Device> present { get { return CR5000Device.attached.FindAll(d => d.present); } }

        #region kernel32
        public static SafeFileHandle CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile)
        {
            foreach (CR5000Device d in present)
            {
                if (d.devicePath == fileName)
                {
                    lock (_handles)
                    {
                        IntPtr handle = new IntPtr(_nextHandle++);
                        _handles[handle] = d;
                        return new SafeFileHandle(handle, false);
                    }
                }
            }
            return new SafeFileHandle(new IntPtr(-1), false);
        }

        public static bool ReadFile(SafeFileHandle file, IntPtr buffer, int numberOfBytesToRead, out int numberOfBytesRead, IntPtr overlapped)
        {
            numberOfBytesRead = 0;
            CR5000Device d = device(file);
            byte[] report = d == null ? null : d.readReport();
            if (report == null)
                return false;
            numberOfBytesRead = Math.Min(report.Length, numberOfBytesToRead);
            Marshal.Copy(report, 0, buffer, numberOfBytesRead);
            return true;
        }

        public static bool WriteFile(SafeFileHandle file, byte[] buffer, int numberOfBytesToWrite, ref int numberOfBytesWritten, IntPtr overlapped)
        {
            CR5000Device d = device(file);
            if (d == null)
                return false;
            d.writeReport(buffer);
            numberOfBytesWritten = numberOfBytesToWrite;
            return true;
        }

        /// <summary>
        /// A read that found no report never completes: the wait times out
        /// </summary>
        public static int WaitForSingleObject(IntPtr handle, int milliseconds) { return WAIT_TIMEOUT; }

        /// <summary>
        /// Always reports failure with zero bytes, unlike Windows, which returns true once the
        /// overlapped operation has completed.
        /// </summary>
        public static bool GetOverlappedResult(SafeFileHandle file, IntPtr overlapped, out int numberOfBytesTransferred, bool wait)
        {
            numberOfBytesTransferred = 0;
            return false;
        }

        public static bool CancelIo(SafeFileHandle file) { return true; }

        public static IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name) { return new IntPtr(1); }

        public static bool CloseHandle(IntPtr handle) { return true; }
        #endregion

        #region hid.dll
        public static void HidD_GetHidGuid(out Guid hidGuid) { hidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030"); }

        /// <summary>
        /// Fixes VendorID and ProductID and leaves Size and VersionNumber unchanged, where Windows
        /// fills them from the device.
        /// </summary>
        public static bool HidD_GetAttributes(SafeFileHandle device, ref HiddAttributtes attributes)
        {
            if (Libraries.device(device) == null)
                return false;
            attributes.VendorID = 0x106F;
            attributes.ProductID = 0x000C;
            return true;
        }

        public static bool HidD_GetPreparsedData(SafeFileHandle device, ref IntPtr preparsedData)
        {
            preparsedData = new IntPtr(1);
            return Libraries.device(device) != null;
        }

        /// <summary>
        /// Returns 0 and ignores preparsedData, unlike Windows, which returns HIDP_STATUS_SUCCESS
        /// (0x00110000) on success.
        /// </summary>
        public static int HidP_GetCaps(IntPtr preparsedData, ref HidPCapabilities capabilities)
        {
            capabilities.InputReportByteLength = CR5000Device.REPORT_LENGTH;
            capabilities.OutputReportByteLength = CR5000Device.REPORT_LENGTH;
            return 0;
        }

        public static bool HidD_FlushQueue(SafeFileHandle device)
        {
            CR5000Device d = Libraries.device(device);
            if (d != null)
                d.flush();
            return d != null;
        }

        /// <summary>
        /// Ignores bufferLength and appends text, where Windows writes at most bufferLength bytes.
        /// </summary>
        public static bool HidD_GetSerialNumberString(SafeFileHandle device, StringBuilder buffer, int bufferLength)
        {
            CR5000Device d = Libraries.device(device);
            if (d != null)
                buffer.Append(d.serialNumberHID);
            return d != null;
        }

        public static bool HidD_GetProductString(SafeFileHandle device, StringBuilder buffer, int bufferLength)
        {
            CR5000Device d = Libraries.device(device);
            if (d != null)
                buffer.Append(d.productHID);
            return d != null;
        }

        public static bool HidD_GetManufacturerString(SafeFileHandle device, StringBuilder buffer, int bufferLength)
        {
            CR5000Device d = Libraries.device(device);
            if (d != null)
                buffer.Append(d.manufacturerHID);
            return d != null;
        }
        #endregion

        #region setupapi
        public static IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr parent, int flags) { return new IntPtr(1); }

        /// <summary>
        /// Keeps the member index in Reserved so that SetupDiGetDeviceInterfaceDetail can find the
        /// device again; Windows gives that field no such meaning.
        /// </summary>
        public static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, int deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref DeviceInterfaceData deviceInterfaceData)
        {
            deviceInterfaceData.Reserved = new IntPtr(memberIndex);
            return memberIndex < present.Count;
        }

        /// <summary>
        /// Ignores the size arguments, never sets requiredSize and always returns true.
        /// </summary>
        public static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, ref DeviceInterfaceDetailData deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, ref uint requiredSize, IntPtr deviceInfoData)
        {
            deviceInterfaceDetailData.DevicePath = present[deviceInterfaceData.Reserved.ToInt32()].devicePath;
            return true;
        }

        public static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet) { return true; }
        #endregion
    }
}
