/*
 * Wraps the Windows HID, SetupAPI and file calls the pad code needs, plus checksums for outgoing
 * reports. Paths lists the interface paths of present HID devices, Identify opens one path without
 * read or write access to read its vendor and product ids, and GetCaps reads report lengths
 * through preparsed data that it frees again. CreateFile returns SafeFileHandles, so the callers
 * own and dispose them. PutCrc fills the last four bytes of a finished report with Crc32Seeded
 * over every byte before them.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ControllerSupport
{
    internal static class Hid
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(string f, uint access, uint share,
            IntPtr sa, uint disposition, uint flags, IntPtr template);
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetHidGuid(out Guid g);
        [DllImport("hid.dll", SetLastError = true)]
        static extern bool HidD_GetAttributes(SafeFileHandle h, out Attributes a);
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetPreparsedData(SafeFileHandle h, out IntPtr d);
        [DllImport("hid.dll")]
        public static extern bool HidD_FreePreparsedData(IntPtr d);
        [DllImport("hid.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool HidD_GetProductString(SafeFileHandle h, StringBuilder s, int len);
        [DllImport("hid.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool HidD_GetManufacturerString(SafeFileHandle h, StringBuilder s, int len);
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetFeature(SafeFileHandle h, byte[] b, int len);
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetInputReport(SafeFileHandle h, byte[] b, int len);
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_SetOutputReport(SafeFileHandle h, byte[] b, int len);
        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidP_GetCaps(IntPtr d, out Caps c);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(SafeFileHandle h, byte[] b, int n, out int r, IntPtr o);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(SafeFileHandle h, byte[] b, int n, out int w, IntPtr o);
        [DllImport("kernel32.dll")]
        public static extern bool CancelIoEx(SafeFileHandle h, IntPtr o);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr SetupDiGetClassDevsW(ref Guid g, IntPtr e, IntPtr w, uint f);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr l);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInterfaces(IntPtr l, IntPtr e, ref Guid g, uint i, ref Data d);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr l, ref Data d, IntPtr buf,
            uint bl, out uint need, IntPtr info);

        /// <summary>
        /// Asks SetupAPI only for devices present now, listed by device interface.
        /// </summary>
        const int DIGCF_PRESENT = 2, DIGCF_DEVICEINTERFACE = 0x10;

        public static System.Collections.Generic.List<string> Paths()
        {
            var res = new System.Collections.Generic.List<string>();
            // HID class interface GUID; the same g is reused for each enumeration call.
            Guid g; HidD_GetHidGuid(out g);
            IntPtr list = SetupDiGetClassDevsW(ref g, IntPtr.Zero, IntPtr.Zero,
                DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // -1 is INVALID_HANDLE_VALUE; on failure an empty list comes back and there is no list
            // to destroy.
            if (list == new IntPtr(-1)) return res;
            // Size must be set before enumerating: 28 bytes on 32-bit and 32 on 64-bit, because
            // Reserved is pointer-sized.
            var d = new Data(); d.Size = Marshal.SizeOf(typeof(Data));
            // The loop stops at the first index for which enumeration fails.
            for (uint i = 0; SetupDiEnumDeviceInterfaces(list, IntPtr.Zero, ref g, i, ref d); i++)
            {
                uint need;
                // This call passes no buffer, so it only reports the required size in need; its
                // false return is expected.
                SetupDiGetDeviceInterfaceDetailW(list, ref d, IntPtr.Zero, 0, out need, IntPtr.Zero);
                if (need == 0) continue;
                IntPtr buf = Marshal.AllocHGlobal((int)need);
                try
                {
                    // The detail struct is a 4-byte cbSize followed by the UTF-16 path, and the
                    // API checks that cbSize matches the struct size for the process's bitness.
                    Marshal.WriteInt32(buf, IntPtr.Size == 8 ? 8 : 6); // cbSize (of struct on this arch)
                    // The NUL-terminated path starts right after cbSize, so it is read from buf +
                    // 4.
                    if (SetupDiGetDeviceInterfaceDetailW(list, ref d, buf, need, out need, IntPtr.Zero))
                        res.Add(Marshal.PtrToStringUni(new IntPtr(buf.ToInt64() + 4)));
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            // Reached only when SetupDiGetClassDevsW returned a valid list.
            SetupDiDestroyDeviceInfoList(list);
            return res;
        }

        /// <summary>
        /// Opens with access 0, share read|write (3) and OPEN_EXISTING (3), which is enough for the
        /// attribute query; returns false with both ids zero if the open or the query fails.
        /// </summary>
        public static bool Identify(string path, out ushort vid, out ushort pid)
        {
            vid = 0; pid = 0;
            using (var h = CreateFile(path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return false;
                var a = new Attributes(); a.Size = Marshal.SizeOf(typeof(Attributes));
                if (!HidD_GetAttributes(h, out a)) return false;
                vid = a.VendorID; pid = a.ProductID; return true;
            }
        }

        /// <summary>
        /// c stays zeroed when the preparsed data can't be fetched; once fetched it is freed
        /// whether or not HidP_GetCaps succeeds.
        /// </summary>
        public static bool GetCaps(SafeFileHandle h, out Caps c)
        {
            c = new Caps();
            IntPtr d;
            if (!HidD_GetPreparsedData(h, out d)) return false;
            bool ok = HidP_GetCaps(d, out c);
            HidD_FreePreparsedData(d);
            return ok;
        }

        /// <summary>
        /// Standard reflected CRC-32, but the seed byte is run through first, then n bytes of data.
        /// </summary>
        public static uint Crc32Seeded(byte[] data, int n)
        {
            uint crc = 0xFFFFFFFFu;
            // Bluetooth output seed byte
            uint[] seed = { 0xA2 };
            // The seed byte is folded in exactly like a data byte, so the result equals a plain
            // CRC-32 of 0xA2 followed by the first n bytes.
            foreach (uint s in seed)
            {
                crc ^= s;
                // Reflected bitwise step: shift right, XOR in 0xEDB88320 when the dropped bit was
                // 1.
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            for (int i = 0; i < n; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>
        /// MSB-first CRC-8 with polynomial 0x07, starting at 0xA2 with no final XOR; the &amp; 0xFF
        /// keeps the uint register to one byte after each shift.
        /// </summary>
        public static byte Crc8Seeded(byte[] data, int n)
        {
            uint crc = 0xA2;
            for (int i = 0; i < n; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++) crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
            }
            return (byte)crc;
        }

        public static uint Crc32Plain(byte[] data, int n)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < n; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>
        /// buf must already hold the whole report with its last four bytes free; for 78 bytes the
        /// CRC covers bytes 0 to 73 and goes little-endian into bytes 74 to 77.
        /// </summary>
        public static void PutCrc(byte[] buf)
        {
            int len = buf.Length - 4;
            // DualSense (0x31) and DS4 (0x11) Bluetooth output both seed with 0xA2.
            uint crc = Crc32Seeded(buf, len);
            buf[len] = (byte)crc;
            buf[len + 1] = (byte)(crc >> 8);
            buf[len + 2] = (byte)(crc >> 16);
            buf[len + 3] = (byte)(crc >> 24);
        }

        /// <summary>
        /// Sequential layout matching HIDP_CAPS: five ushorts, 17 reserved, then ten counts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Caps
        {
            public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength,
                FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps,
                NumberInputDataIndices, NumberOutputButtonCaps, NumberOutputValueCaps,
                NumberOutputDataIndices, NumberFeatureButtonCaps, NumberFeatureValueCaps,
                NumberFeatureDataIndices;
        }
        /// <summary>
        /// Matches HIDD_ATTRIBUTES; Size is the struct's own byte count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Attributes
        {
            public int Size;
            public ushort VendorID, ProductID, VersionNumber;
        }
        /// <summary>
        /// Matches SP_DEVICE_INTERFACE_DATA; Paths reuses one instance for every index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Data
        {
            public int Size;
            public Guid Interface;
            public int Flags;
            public IntPtr Reserved;
        }
    }
}
