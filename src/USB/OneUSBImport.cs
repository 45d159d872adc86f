using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ONE.USB
{
    /// <summary>
    /// ONE-USB结构体和函数定义
    /// </summary>
    public static class OneUSBImport
    {
        /// <summary>
        /// Laid out sequentially as three 32-bit ints, so field order must match the native struct
        /// expected by usb_hid_device_get_info; reordering or adding fields breaks the marshalled
        /// layout.
        /// </summary>
        public struct USBHIDDeviceInfo
        {
            /// <summary>
            /// Vendor ID as filled in by the native call; pass these three values back by reference
            /// when requesting a handle.
            /// </summary>
            public int VID;
            /// <summary>
            /// Product ID from the same device index; valid only when usb_hid_device_get_info
            /// reports success.
            /// </summary>
            public int PID;
            /// <summary>
            /// For a composite device this selects which interface is opened, so keep it paired
            /// with the VID and PID from the same lookup.
            /// </summary>
            public int version;
        }

        /// <summary>
        /// 获取一个USB HID设备的信息,并保存在USBHIDDeviceInfo结构体中
        /// </summary>
        /// <param name="deviceIndex">設備指數，範圍[0,15]</param>
        /// <param name="DeviceInfo">設備的(VID,PID,Version)信息結構體</param>
        /// <returns>操作是否成功</returns>
        [DllImport("one-usb.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int usb_hid_device_get_info(int deviceIndex, ref USBHIDDeviceInfo DeviceInfo);


        /// <summary>
        /// 获取一个USB HID设备的句柄
        /// </summary>
        /// <param name="vendorID">USB设备的VID</param>
        /// <param name="productID">USB设备PID</param>
        /// <param name="versionNumber">USB设备的Version,如果设备是两个组合设备,注意指出具体的那个设备</param>
        /// <param name="overlapped">Windows设备是否采取重叠I/O模式,这是有关操作系统的概念</param>
        /// <returns>USB设备的句柄如果打开指定的USB设备成功,否则返回null</returns>
        [DllImport("one-usb.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern SafeFileHandle usb_hid_device_get_handle(
            ref int vendorID, ref int productID, ref int versionNumber, int overlapped);

        /// <summary>
        /// 从一个USB HID设备阻塞读取1个报告,如果没有报告返回则一直阻塞,如果有报告或者出错才返回
        /// </summary>
        /// <param name="device_handle">一个已经成功打开的USB HID设备的句柄</param>
        /// <param name="buffer">保存返回报告的数据缓冲区</param>
        /// <param name="length">缓冲区的长度</param>
        /// <returns>成功则返回实际读取报告的长度,出错则返回-1,设备已经断开在此返回时出错</returns>
        [DllImport("one-usb.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int usb_hid_device_read_report_blocking
            (SafeFileHandle device_handle, [Out] byte[] buffer, int length);

        /// <summary>
        /// 关闭一个已经成功打开的USB HID设备
        /// </summary>
        /// <param name="device_handle">已经成功打开的USB HID设备的句柄</param>
        /// <returns>总是返回0</returns>
        [DllImport("one-usb.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int usb_hid_device_close(SafeFileHandle device_handle);


        /// <summary>
        /// 申请快速缓冲区队列以提高I/O速度，注意会影响USB设备每次读取的结果内容。
        /// 根据USB HID设备的report每次读取的字节数,可得知你所需申请缓冲区数量，
        /// 这样量才能保证你读取报告时USB HID设备快速写入报告时不会产生I/O堵塞。
        /// </summary>
        /// <param name="HidDeviceObject">USB HID设备的handle</param>
        /// <param name="NumberBuffers">要创建的缓冲区数量的大小。每个缓冲区的大小等于设备的输入报告的长度。</param>
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_SetNumInputBuffers(SafeFileHandle HidDeviceObject, UInt32 NumberBuffers);
    }

}
