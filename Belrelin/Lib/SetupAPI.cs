/*
 * Exposes Windows SetupAPI device enumeration as static methods that forward unchanged to
 * SetupAPIDllImport. The usual order is SetupDiGetClassDevs to open a device list, then
 * SetupDiEnumDeviceInfo with index 0, 1, 2 and so on until it returns false. Each entry can then
 * be queried for properties or its instance id, and SetupDiDestroyDeviceInfoList releases the list
 * at the end.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Belrelin.Lib
{
    #region P/Invoke Wrappers

    public static class SetupAPI
    {
        /// <summary>
        /// Flag for SetupDiGetClassDevs that limits the list to devices currently present.
        /// </summary>
        public const uint DIGCF_PRESENT = 0x00000002;
        /// <summary>
        /// Property code for SetupDiGetDeviceRegistryProperty that asks for the device's friendly
        /// name.
        /// </summary>
        public const uint SPDRP_FRIENDLYNAME = 0x0000000C;

        public static IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags)
        {
            return SetupAPIDllImport.SetupDiGetClassDevs(ref ClassGuid, Enumerator, hwndParent, Flags);
        }

        /// <summary>
        /// Windows requires DeviceInfoData.cbSize to be set to the struct's size before this call.
        /// </summary>
        public static bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData)
        {
            return SetupAPIDllImport.SetupDiEnumDeviceInfo(DeviceInfoSet, MemberIndex, ref DeviceInfoData);
        }

        public static bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property, out uint PropertyRegDataType, StringBuilder PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize)
        {
            return SetupAPIDllImport.SetupDiGetDeviceRegistryProperty(DeviceInfoSet, ref DeviceInfoData, Property, out PropertyRegDataType, PropertyBuffer, PropertyBufferSize, out RequiredSize);
        }

        public static bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, uint DeviceInstanceIdSize, out uint RequiredSize)
        {
            return SetupAPIDllImport.SetupDiGetDeviceInstanceId(DeviceInfoSet, ref DeviceInfoData, DeviceInstanceId, DeviceInstanceIdSize, out RequiredSize);
        }

        public static bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet)
        {
            return SetupAPIDllImport.SetupDiDestroyDeviceInfoList(DeviceInfoSet);
        }
    }

    #endregion

}
