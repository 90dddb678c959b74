/*
 * Exposes functions of the native USB3200.DLL to managed code as static extern methods, grouped by
 * prefix into device calibration and identity, file access, and console and timing helpers. Device
 * calls take an IntPtr device handle that this class does not create. File calls instead work on
 * the IntPtr returned by USB3200_FILE_Create, which is passed to Read, Write, GetLength and
 * SetOffset and finally to USB3200_FILE_Release. The constant groups supply the integer mode
 * arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace Sys
{
    public class USB3200RSV
    {
        /// <summary>
        /// Values for the nOptMode argument of USB3200_FILE_Create; they are passed unchanged to
        /// the native library.
        /// </summary>
        public const int USB3200_FILE_OPTMODE_CREATE_NEW = 1;
        public const int USB3200_FILE_OPTMODE_CREATE_ALWAYS = 2;
        public const int USB3200_FILE_OPTMODE_OPEN_EXISTING = 3;
        public const int USB3200_FILE_OPTMODE_OPEN_ALWAYS = 4;

        /// <summary>
        /// Values for the nBaseMode argument of USB3200_FILE_SetOffset, naming the position that
        /// nOffsetBytes counts from.
        /// </summary>
        public const int USB3200_FILE_BASEMODE_BEGIN = 0;
        public const int USB3200_FILE_BASEMODE_CURRENT = 1;
        public const int USB3200_FILE_BASEMODE_END = 2;

        /// <summary>
        /// With no MarshalAs attribute, each bool result is marshalled as a four-byte Win32 BOOL,
        /// so any nonzero native value reads as true.
        /// </summary>
        [DllImport("USB3200.DLL", EntryPoint = "USB3200_AI_AutoCal")]
        public static extern bool USB3200_AI_AutoCal(IntPtr hDevice);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_DEV_GetPhysIdx")]
        public static extern bool USB3200_DEV_GetPhysIdx(IntPtr hDevice, ref uint pPhysIdx);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_DEV_SetPhysIdx")]
        public static extern bool USB3200_DEV_SetPhysIdx(IntPtr hDevice, uint nPhysIdx);

        /// <summary>
        /// Each ref parameter passes the address of the caller's variable, so the native call
        /// writes the three results straight into them.
        /// </summary>
        [DllImport("USB3200.DLL", EntryPoint = "USB3200_DEV_GetVersion")]
        public static extern bool USB3200_DEV_GetVersion(IntPtr hDevice, ref uint pDllVer, ref uint pDriverVer, ref uint pFirmwareVer);
        [DllImport("USB3200.DLL", EntryPoint = "USB3200_DEV_GetSerialNum")]
        public static extern bool USB3200_DEV_GetSerialNum(IntPtr hDevice, ref uint pSerialNum);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_DEV_GetUserPID")]
        public static extern bool USB3200_DEV_GetUserPID(IntPtr hDevice, ref uint pUserPID);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_DEV_SetUserPID")]
        public static extern bool USB3200_DEV_SetUserPID(IntPtr hDevice, uint nUserPID);

        /// <summary>
        /// No CharSet is given, so the file name is marshalled with the default ANSI encoding.
        /// </summary>
        [DllImport("USB3200.DLL", EntryPoint = "USB3200_FILE_Create")]
        public static extern IntPtr USB3200_FILE_Create(string strFileName, int nOptMode);

        /// <summary>
        /// pDataBuffer must point to unmanaged or pinned memory of at least nSizeBytes, because the
        /// marshaller passes the raw address and cannot check its length.
        /// </summary>
        [DllImport("USB3200.DLL", EntryPoint = "USB3200_FILE_Read")]
        public static extern uint USB3200_FILE_Read(IntPtr hFile, IntPtr pDataBuffer, uint nSizeBytes);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_FILE_Write")]
        public static extern uint USB3200_FILE_Write(IntPtr hFile, IntPtr pDataBuffer, uint nSizeBytes);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_FILE_GetLength")]
        public static extern ulong USB3200_FILE_GetLength(IntPtr hFile);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_FILE_SetOffset")]
        public static extern bool USB3200_FILE_SetOffset(IntPtr hFile, long nOffsetBytes, int nBaseMode);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_FILE_GetDiskFreeBytes")]
        public static extern ulong USB3200_FILE_GetDiskFreeBytes(string strDiskName);

        /// <summary>
        /// Takes the handle returned by USB3200_FILE_Create, ending the file calls that share it.
        /// </summary>
        [DllImport("USB3200.DLL", EntryPoint = "USB3200_FILE_Release")]
        public static extern bool USB3200_FILE_Release(IntPtr hFile);

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_AUX_kbhit")]
        public static extern bool USB3200_AUX_kbhit();

        /// <summary>
        /// The sbyte return receives the native char as a signed byte, so values above 127 arrive
        /// negative.
        /// </summary>
        [DllImport("USB3200.DLL", EntryPoint = "USB3200_AUX_getch")]
        public static extern sbyte USB3200_AUX_getch();

        [DllImport("USB3200.DLL", EntryPoint = "USB3200_AUX_DelayTime")]
        public static extern bool USB3200_AUX_DelayTime(uint nMicrosecond);
    }
}
