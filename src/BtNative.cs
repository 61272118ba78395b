/*
 * Declares the Windows calls for Bluetooth RFCOMM sockets through Winsock, service record
 * registration, and device and radio enumeration through bthprops.cpl, along with the structs they
 * take. The struct field order and packing follow the native definitions and must not change, and
 * the dwSize fields are meant to be set by the caller before each call. AddressText and
 * ParseAddress convert between a 48-bit integer address and colon-separated text. ToBytes packs a
 * SOCKADDR_BTH into the byte array that the connect and bind declarations take. BtDevice holds one
 * found device for display.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace milaVik
{
    // Winsock 블루투스(RFCOMM)와 bthprops.cpl 호출.
    internal static class BtNative
    {
        // ── 윈속2 AF_BTH (Ws2bth.h) ────────────────────
        public const int AF_BTH = 32;                      // 블루투스
        /// <summary>
        /// Protocol number passed with AF_BTH and SOCK_STREAM to WSASocket for an RFCOMM socket.
        /// </summary>
        public const int BTHPROTO_RFCOMM = 3;              // RFCOMM

        // ── WinSock2 ─────────────
        public const int SOCK_STREAM = 1;
        /// <summary>
        /// The Bluetooth namespace, for WSAQUERYSET.dwNameSpace when registering a service.
        /// </summary>
        public const int NS_BTH = 16;
        /// <summary>
        /// Operation codes for WSASetService: add the service record, or remove it.
        /// </summary>
        public const int RNRSERVICE_REGISTER = 0;
        public const int RNRSERVICE_DELETE = 2;
        /// <summary>
        /// SOCKET_ERROR is the failing int return of these calls; INVALID_SOCKET is the failing
        /// value of a socket handle.
        /// </summary>
        public const int SOCKET_ERROR = -1;
        public const int INVALID_SOCKET = -1;
        /// <summary>
        /// Put in SOCKADDR_BTH.port to let the stack choose an RFCOMM channel on bind.
        /// </summary>
        public const uint BT_PORT_ANY = 0xFFFFFFFF;

        // ── ws2_32.dll ───────────────────
        [DllImport("ws2_32.dll")]
        public static extern int WSAStartup(ushort version, ref WSADATA data);

        /// <summary>
        /// Each successful WSAStartup is paired with one WSACleanup.
        /// </summary>
        [DllImport("ws2_32.dll")]
        public static extern int WSACleanup();

        /// <summary>
        /// Returns the socket as an IntPtr; SetLastError lets the Winsock error be read after a
        /// failure.
        /// </summary>
        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern IntPtr WSASocket(int af, int type, int protocol,
            IntPtr info, uint group, uint flags);

        /// <summary>
        /// The address is the packed SOCKADDR_BTH bytes from ToBytes.
        /// </summary>
        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern int connect(IntPtr s, byte[] name, int namelen);

        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern int bind(IntPtr s, byte[] name, int namelen);

        /// <summary>
        /// After a bind with BT_PORT_ANY, this reads back the address, including the channel the
        /// stack assigned.
        /// </summary>
        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern int getsockname(IntPtr s, byte[] name, ref int namelen);

        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern int listen(IntPtr s, int backlog);

        /// <summary>
        /// Null address pointers mean the caller does not receive the peer address.
        /// </summary>
        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern IntPtr accept(IntPtr s, IntPtr addr, IntPtr addrlen);

        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern int send(IntPtr s, byte[] buf, int len, int flags);

        /// <summary>
        /// Returns the byte count, 0 when the peer has closed, or SOCKET_ERROR.
        /// </summary>
        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern int recv(IntPtr s, byte[] buf, int len, int flags);

        [DllImport("ws2_32.dll", SetLastError = true)]
        public static extern int closesocket(IntPtr s);

        [DllImport("ws2_32.dll")]
        public static extern int WSAGetLastError();

        /// <summary>
        /// Registers or removes a service record according to op, with Unicode strings.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WSASetService(ref WSAQUERYSET qs, int op, int flags);

        // ── bthprops.cpl (Bluetooth 기기) ─────────────────────
        [DllImport("bthprops.cpl", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr BluetoothFindFirstDevice(
            ref BLUETOOTH_DEVICE_SEARCH_PARAMS p, ref BLUETOOTH_DEVICE_INFO info);

        /// <summary>
        /// Fills info with the next device; false means no more devices or a failure.
        /// </summary>
        [DllImport("bthprops.cpl", SetLastError = true)]
        public static extern bool BluetoothFindNextDevice(IntPtr h, ref BLUETOOTH_DEVICE_INFO info);

        [DllImport("bthprops.cpl")]
        public static extern bool BluetoothFindDeviceClose(IntPtr h);

        /// <summary>
        /// Returns a search handle and, through radio, the first radio's handle; each radio handle
        /// is released with CloseHandle.
        /// </summary>
        [DllImport("bthprops.cpl", SetLastError = true)]
        public static extern IntPtr BluetoothFindFirstRadio(
            ref BLUETOOTH_FIND_RADIO_PARAMS p, out IntPtr radio);

        [DllImport("bthprops.cpl", SetLastError = true)]
        public static extern bool BluetoothFindNextRadio(IntPtr h, out IntPtr radio);

        [DllImport("bthprops.cpl")]
        public static extern bool BluetoothFindRadioClose(IntPtr h);

        /// <summary>
        /// Returns 0 on success; info.dwSize must be set before the call.
        /// </summary>
        [DllImport("bthprops.cpl", SetLastError = true)]
        public static extern uint BluetoothGetRadioInfo(IntPtr radio, ref BLUETOOTH_RADIO_INFO info);

        [DllImport("bthprops.cpl")]
        public static extern bool BluetoothIsDiscoverable(IntPtr radio);

        /// <summary>
        /// Releases the radio handles returned by the radio search calls.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr CloseHandle(IntPtr h);

        // ── 주소 글자 ⇄ 정수 ──────────────────

        /// 48비트 주소 → "AA:BB:CC:DD:EE:FF".
        public static string AddressText(ulong addr)
        {
            // The most significant byte comes first and only the low 48 bits are used, so
            // 0x001A7DDA7113 gives "00:1A:7D:DA:71:13".
            StringBuilder sb = new StringBuilder(17);
            for (int i = 5; i >= 0; i--)
            {
                byte b = (byte)((addr >> (8 * i)) & 0xFF);
                if (sb.Length > 0) sb.Append(':');
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Accepts colons or dashes and either case, so "00-1a-7d-da-71-13" gives 0x001A7DDA7113;
        /// any other input gives 0.
        /// </summary>
        public static ulong ParseAddress(string text)
        {
            if (text == null) return 0;
            // Only outer spaces are trimmed, so spaces inside the text make the length check fail.
            string t = text.Replace(":", "").Replace("-", "").Trim();
            if (t.Length != 12) return 0;
            ulong v = 0;
            for (int i = 0; i < 12; i++)
            {
                int h = Hex(t[i]);
                if (h < 0) return 0;
                // Each hex digit adds 4 bits, so the 12 digits fill exactly 48 bits.
                v = (v << 4) | (uint)h;
            }
            return v;
        }

        /// <summary>
        /// Returns -1 for a character that is not a hex digit, which makes ParseAddress give up.
        /// </summary>
        private static int Hex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        // ── 형식 ────────────────────────────────────────────

        /// connect/bind가 받는 `SOCKADDR_BTH`의 바이트(ws2bth.h).
        public static byte[] ToBytes(SOCKADDR_BTH a)
        {
            // With Pack = 1 this is 2 + 8 + 16 + 4 = 30 bytes, the packed native size.
            int size = Marshal.SizeOf(typeof(SOCKADDR_BTH));
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                // The memory is freshly allocated, so there is no old structure to free first; the
                // finally block frees it even if the copy fails.
                Marshal.StructureToPtr(a, p, false);
                byte[] buf = new byte[size];
                Marshal.Copy(p, buf, 0, size);
                return buf;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>
        /// Built from BtFrame.Uuid, so the socket service class and the protocol constant stay the
        /// same value.
        /// </summary>
        public static Guid SppGuid()
        {
            return new Guid(BtFrame.Uuid);
        }

        /// <summary>
        /// Native BOOL fields are ints; dwSize must be set before the find calls, and szName holds
        /// up to 248 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BLUETOOTH_DEVICE_INFO
        {
            public int dwSize;
            public ulong Address;
            public uint ulClassofDevice;
            public int fConnected;
            public int fRemembered;
            public int fAuthenticated;
            public SYSTEMTIME stLastSeen;
            public SYSTEMTIME stLastUsed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;
        }

        /// <summary>
        /// The fReturn flags are BOOL ints choosing which kinds of known device to list;
        /// fIssueInquiry starts a new scan.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BLUETOOTH_DEVICE_SEARCH_PARAMS
        {
            public int dwSize;
            public int fReturnAuthenticated;
            public int fReturnRemembered;
            public int fReturnUnknown;
            public int fReturnConnected;
            public int fIssueInquiry;
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
        }

        /// <summary>
        /// Only dwSize is needed, for BluetoothFindFirstRadio.
        /// </summary>
        public struct BLUETOOTH_FIND_RADIO_PARAMS
        {
            public int dwSize;
        }

        /// <summary>
        /// Filled by BluetoothGetRadioInfo once dwSize has been set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BLUETOOTH_RADIO_INFO
        {
            public int dwSize;
            public ulong address;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;
            public uint ulClassofDevice;
            public ushort lmpSubversion;
            public ushort manufacturer;
        }

        /// <summary>
        /// A pointer to a socket address and its length in bytes, as CSADDR_INFO holds it.
        /// </summary>
        public struct SOCKET_ADDRESS
        {
            public IntPtr lpSockaddr;
            public int iSockaddrLength;
        }

        /// <summary>
        /// One local and one remote address with socket type and protocol, pointed to by
        /// WSAQUERYSET.lpcsaBuffer.
        /// </summary>
        public struct CSADDR_INFO
        {
            public SOCKET_ADDRESS LocalAddr;
            public SOCKET_ADDRESS RemoteAddr;
            public int iSocketType;
            public int iProtocol;
        }

        /// `ws2bth.h`의 `SOCKADDR_BTH`.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SOCKADDR_BTH
        {
            public ushort addressFamily;     // AF_BTH
            public ulong btAddr;             // 48비트 주소
            /// <summary>
            /// The service class, such as the one from SppGuid, used when connecting to a service
            /// by class.
            /// </summary>
            public Guid serviceClassId;
            /// <summary>
            /// An RFCOMM channel, or BT_PORT_ANY when binding.
            /// </summary>
            public uint port;
        }

        /// <summary>
        /// Native SYSTEMTIME, used for the last-seen and last-used times in BLUETOOTH_DEVICE_INFO.
        /// </summary>
        public struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay;
            public ushort wHour, wMinute, wSecond, wMilliseconds;
        }

        /// <summary>
        /// Filled by WSAStartup; the two strings are fixed-size inline character arrays.
        /// </summary>
        public struct WSADATA
        {
            public ushort wVersion;
            public ushort wHighVersion;
            public ushort iMaxSockets;
            public ushort iMaxUdpDg;
            public IntPtr lpVendorInfo;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            public string szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public string szSystemStatus;
        }

        /// <summary>
        /// The pointer fields refer to unmanaged memory the caller sets up; dwNumberOfCsAddrs gives
        /// the number of CSADDR_INFO entries at lpcsaBuffer.
        /// </summary>
        public struct WSAQUERYSET
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszServiceInstanceName;
            public IntPtr lpServiceClassId;
            public IntPtr lpVersion;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszComment;
            public int dwNameSpace;
            public IntPtr lpNSProviderId;
            public IntPtr lpszContext;
            public int dwNumberOfProtocols;
            public IntPtr lpafpProtocols;
            public IntPtr lpszQueryString;
            public int dwNumberOfCsAddrs;
            public IntPtr lpcsaBuffer;
            public int dwOutputFlags;
            public IntPtr lpBlob;
        }
    }

    /// <summary>
    /// A device found by the search, kept as both text and integer address so it can be shown and
    /// connected to.
    /// </summary>
    internal sealed class BtDevice
    {
        public string name = "";      // 사람이 읽는 이름
        public string address = "";   // "AA:BB:CC:DD:EE:FF"
        public ulong raw;             // 정수 주소
        public bool remembered;
        public bool connected;

        /// <summary>
        /// A blank or whitespace name shows as a placeholder, and a connected device gets a suffix
        /// after the address.
        /// </summary>
        public string Label()
        {
            return (name == null || name.Trim().Length == 0 ? "(이름 없음)" : name.Trim())
                + "  ·  " + address + (connected ? "  (연결됨)" : "");
        }
    }
}
