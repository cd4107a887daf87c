/*
 * Wraps a native USB transfer library and Windows setupapi to list devices by their description
 * string, open one by index, and move raw bytes to and from it. Native status codes other than
 * success become IOException carrying the status name. A read first polls the receive queue every
 * 10 ms and gives up after about two seconds. The handle filled by Open is shared by Close,
 * DeviceRead and DeviceWrite, so Open must succeed first. Reset only sets a flag; the next
 * successful Close then restarts one fixed USB device through a setupapi property change.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;

namespace SolvoZo.SoundSign
{
    /// <summary>
    /// An instance holds one native handle in a field, so each open device needs its own instance.
    /// </summary>
    class SiUSBXp
    {
        #region Dll Imports

        //SiUSBXp.dll imports
        [DllImport("SiUSBXp.dll")]
        extern static Status SI_GetNumDevices(out UInt32 numDevices);
        [DllImport("SiUSBXp.dll")]
        extern static unsafe Status SI_GetProductString(UInt32 devId, void* devString, UInt32 dwFlags);
        [DllImport("SiUSBXp.dll")]
        extern static Status SI_Open(UInt32 devId, ref UInt32 handle);
        [DllImport("SiUSBXp.dll")]
        extern static Status SI_Close(UInt32 handle);
        [DllImport("SiUSBXp.dll")]
        extern unsafe static Status SI_Read(UInt32 handle, void* buffer, UInt32 bytesToRead, ref UInt32 bytesRead, Int32 o = 0);
        [DllImport("SiUSBXp.dll")]
        extern unsafe static Status SI_Write(UInt32 handle, void* buffer, UInt32 bytesToWrite, ref UInt32 bytesWritten, Int32 o = 0);
        [DllImport("SiUSBXp.dll")]
        extern unsafe static Status SI_CheckRXQueue(UInt32 handle, ref UInt32 bytesInQueue, ref UInt32 queueStatus);

        //setupapi.dll imports
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SP_DEVINFO_DATA
        {
            public Int32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public IntPtr Reserved;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_CLASSINSTALL_HEADER
        {
            public UInt32 cbSize;
            public UInt32 InstallFunction;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public UInt32 StateChange;
            public UInt32 Scope;
            public UInt32 HwProfile;
        }
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(
            IntPtr classguid,
            [MarshalAs(UnmanagedType.LPTStr)]
            string Enumerator,
            IntPtr hwndParent,
            UInt32 Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            UInt32 MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData
        );
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Boolean SetupDiGetDeviceInstanceId(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            StringBuilder DeviceInstanceId,
            Int32 DeviceInstanceIdSize,
            out Int32 RequiredSize
        );
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static public extern Boolean SetupDiDestroyDeviceInfoList(
            IntPtr hDevInfo
        );
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Boolean SetupDiSetClassInstallParams(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            IntPtr ClassInstallParams,
            Int32 ClassInstallParamsSize
        );

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern Boolean SetupDiCallClassInstaller(
            UInt32 InstallFunction,
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData
        );
        #endregion Dll Imports

        #region Constants
        /// <summary>
        /// Non-success values are appended by name to the IOException messages below.
        /// </summary>
        private enum Status : uint
        {
            SI_SUCCESS = 0x00,
            SI_DEVICE_NOT_FOUND = 0xFF,
            SI_INVALID_HANDLE = 0x01,
            SI_READ_ERROR = 0x02,
            SI_RX_QUEUE_NOT_READY = 0x03,
            SI_WRITE_ERROR = 0x04,
            SI_RESET_ERROR = 0x05,
            SI_INVALID_PARAMETER = 0x06,
            SI_INVALID_REQUEST_LENGTH = 0x07,
            SI_DEVICE_IO_FAILED = 0x08,
            SI_INVALID_BAUDRATE = 0x09,
            SI_FUNCTION_NOT_SUPPORTED = 0x0A,
            SI_GLOBAL_DATA_ERROR = 0x0B,
            SI_SYSTEM_ERROR_CODE = 0x0C,
            SI_READ_TIMED_OUT = 0x0D,
            SI_WRITE_TIMED_OUT = 0x0E,
            SI_IO_PENDING = 0x0F
        }


        /// <summary>
        /// Flags that choose which string SI_GetProductString returns; ListDevices asks for the
        /// description.
        /// </summary>
        const UInt32 SI_RETURN_SERIAL_NUMBER = 0x00;
        const UInt32 SI_RETURN_DESCRIPTION = 0x01;

        const UInt32 SI_RX_NO_OVERRUN = 0x00;
        const UInt32 SI_RX_OVERRUN = 0x01;
        /// <summary>
        /// Bit of queueStatus that DeviceRead waits for before reading.
        /// </summary>
        const UInt32 SI_RX_READY = 0x02;
        /// <summary>
        /// Size of the buffer ListDevices hands to SI_GetProductString for each device.
        /// </summary>
        const UInt32 SI_MAX_DEVICE_STRLEN = 256;
        const UInt32 SI_MAX_READ_SIZE = 4096;
        const UInt32 SI_MAX_WRITE_SIZE = 4096;

        /// <summary>
        /// Combined in ResetDevice to ask the class installer for a property change in the current
        /// configuration.
        /// </summary>
        const UInt32 DIF_PROPERTYCHANGE = 0x12;
        const UInt32 DICS_PROPCHANGE = 0x03;
        const UInt32 DICS_FLAG_CONFIGSPECIFIC = 0x02;
        const UInt32 DIGCF_ALLCLASSES = 0x00000004;

        #endregion Constants

        /// <summary>
        /// Written by SI_Open through ref and passed to every later native call; it stays 0 until
        /// Open succeeds.
        /// </summary>
        UInt32 handle;
        /// <summary>
        /// Set by Reset, then consumed and cleared by Close.
        /// </summary>
        bool resetOnClose;

        /// <summary>
        /// Returns an empty array when the device count cannot be read, and leaves null any entry
        /// whose description lookup fails; an entry's index is the number to pass to Open. A
        /// missing DLL only shows up at the first native call and is rethrown as
        /// NotSupportedException.
        /// </summary>
        public static unsafe string[] ListDevices()
        {
            try
            {
                UInt32 numDevs;
                string[] devList = new string[0];
                if (SI_GetNumDevices(out numDevs) == Status.SI_SUCCESS)
                {
                    devList = new string[numDevs];
                    for (UInt32 i = 0; i < numDevs; i++)
                    {
                        byte[] devString = new byte[SI_MAX_DEVICE_STRLEN];
                        // Pinning keeps the array from moving while native code writes into it.
                        fixed (byte* pDevString = devString)
                        {
                            if (SI_GetProductString(i, pDevString, SI_RETURN_DESCRIPTION) == Status.SI_SUCCESS)
                            {
                                // All 256 bytes are decoded, so the trailing NULs, line breaks and
                                // spaces are trimmed off the ends.
                                devList[i] = new ASCIIEncoding().GetString(devString, 0, devString.Length).Trim('\0', '\r', '\n', ' ');
                            }
                        }
                    }
                }
                return devList;
            }
            catch (DllNotFoundException ex)
            {
                throw new NotSupportedException("Driver not installed", ex);
            }
        }

        public void Open(UInt32 device)
        {
            Status status = SI_Open(device, ref handle);
            if (status != Status.SI_SUCCESS)
            {
                throw new IOException("Failed To Open: " + status);
            }
        }
        /// <summary>
        /// If SI_Close fails the exception is thrown before the reset step, so resetOnClose stays
        /// set.
        /// </summary>
        public void Close()
        {
            Status status = SI_Close(handle);
            if (status != Status.SI_SUCCESS)
            {
                throw new IOException("Failed To Close: " + status);
            }
            if (resetOnClose)
            {
                ResetDevice();
                resetOnClose = false;
            }
        }

        /// <summary>
        /// Native code writes up to count bytes into the pinned buffer, so buffer must be at least
        /// count long; the result may be smaller than count.
        /// </summary>
        public unsafe UInt32 DeviceRead(byte[] buffer, UInt32 count)
        {
            UInt32 numBytesRead = 0;
            Status status = Status.SI_SUCCESS;

            UInt32 bytesInQueue = 0;
            UInt32 queueStatus = 0;
            int timeOut = 0;
            // queueStatus starts at 0, so the queue is checked at least once; the loop also ends
            // on any non-success status, which then reaches the exception below.
            while ((status == Status.SI_SUCCESS) && ((queueStatus & SI_RX_READY) != SI_RX_READY))
            {
                // timeOut grows by 10 per pass, so after 200 checks it reaches 2000 and the 201st
                // pass throws, about two seconds of sleeping.
                if (timeOut >= 2000)
                    throw new IOException("Failed To Read: Queue Timeout");

                timeOut += 10;
                status = SI_CheckRXQueue(handle, ref bytesInQueue, ref queueStatus);
                Thread.Sleep(10);
            }
            if (status == Status.SI_SUCCESS)
            {
                fixed (byte* pBuffer = buffer)
                {
                    status = SI_Read(handle, pBuffer, count, ref numBytesRead);
                }
            }
            if (status == Status.SI_SUCCESS)
                return numBytesRead;
            else
                throw new IOException("Failed To Read: " + status);
        }

        /// <summary>
        /// One native write with no retry; the returned count is whatever the library reports as
        /// written.
        /// </summary>
        public unsafe UInt32 DeviceWrite(byte[] buffer, UInt32 count)
        {
            UInt32 numBytesWritten = 0;
            Status status = Status.SI_SUCCESS;

            fixed (byte* pBuffer = buffer)
            {
                status = SI_Write(handle, pBuffer, count, ref numBytesWritten);
            }
            if (status == Status.SI_SUCCESS)
                return numBytesWritten;
            else
                throw new IOException("Failed To Write: " + status);
        }

        /// <summary>
        /// Deferred because the restart runs only after the handle is closed.
        /// </summary>
        public void Reset()
        {
            resetOnClose = true;
        }

        /// <summary>
        /// Looks through devices under the USB enumerator for one exact instance id and, if found,
        /// asks its class installer for a property change, which restarts the device. Every
        /// exception is swallowed and setupapi return values other than the two checked are
        /// ignored, so a failed reset is silent.
        /// </summary>
        static void ResetDevice()
        {
            try
            {
                IntPtr hDevInfo = SetupDiGetClassDevs(
                  IntPtr.Zero,
                  "USB",
                  IntPtr.Zero,
                  DIGCF_ALLCLASSES
                );

                SP_DEVINFO_DATA spData = default(SP_DEVINFO_DATA);
                UInt32 devIndex = 0;

                // Marshal.SizeOf reports the packed size that setupapi checks against.
                spData.cbSize = Marshal.SizeOf(spData);

                bool found = false;
                // devIndex is post-incremented, so the indexes 0, 1, 2 and so on are tried until
                // enumeration returns false past the last device.
                while (SetupDiEnumDeviceInfo(hDevInfo, devIndex++, ref spData))
                {
                    Int32 RequiredSize = 0;
                    StringBuilder sb = new StringBuilder(500);
                    // The result and RequiredSize are not checked; an id that failed to load
                    // simply does not match the comparison below.
                    SetupDiGetDeviceInstanceId(hDevInfo, ref spData, sb, 500, out RequiredSize);
                    if (sb.ToString() == "USB\\VID_10C4&PID_0002\\1")
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    SP_PROPCHANGE_PARAMS spPropChangeParams = default(SP_PROPCHANGE_PARAMS);
                    spPropChangeParams.ClassInstallHeader.cbSize = (UInt32)Marshal.SizeOf(typeof(SP_CLASSINSTALL_HEADER));
                    spPropChangeParams.ClassInstallHeader.InstallFunction = DIF_PROPERTYCHANGE;
                    spPropChangeParams.StateChange = DICS_PROPCHANGE;
                    spPropChangeParams.Scope = DICS_FLAG_CONFIGSPECIFIC;
                    spPropChangeParams.HwProfile = 0;

                    // SetupDiSetClassInstallParams takes a pointer, so the struct is copied into
                    // unmanaged memory that is freed after the call.
                    IntPtr pspPropChangeParams = Marshal.AllocHGlobal(Marshal.SizeOf(spPropChangeParams));
                    Marshal.StructureToPtr(spPropChangeParams, pspPropChangeParams, true);

                    // The installer is called only if the parameters were accepted.
                    if (SetupDiSetClassInstallParams(hDevInfo, ref spData, pspPropChangeParams, Marshal.SizeOf(typeof(SP_PROPCHANGE_PARAMS))))
                        SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, hDevInfo, ref spData);

                    Marshal.FreeHGlobal(pspPropChangeParams);
                }
                
                // The device list is released whether or not the device was found.
                SetupDiDestroyDeviceInfoList(
                    hDevInfo
                );
            }
            catch (Exception)
            {
            }
        }
    }
}
