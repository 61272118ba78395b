/*
 * Runs one RFCOMM link to a paired Bluetooth device over Winsock. It either binds a listening
 * socket, advertises its channel as an SPP service in SDP and accepts one peer, or connects out to
 * a given address's SPP service. Listen and Connect first drop any earlier link through
 * CloseQuietly, then start a background thread, and whichever side succeeds hands its socket to
 * Attach. Attach starts a read thread that splits incoming bytes into frames and raises
 * FrameArrived. A generation counter, bumped on every close, together with _closing lets each loop
 * tell whether it is still current, so stale loops drop their sockets and stay silent. Sends are
 * serialized under _sendGate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace milaVik
{
    /// <summary>
    ///  블루투스(페어링된 기기와의 SPP RFCOMM)로 폰과 일대일 대화하는 경로.
    ///
    ///  Windows 소켓 2 의 Bluetooth 주소체계(AF_BTH + BTHPROTO_RFCOMM)로 직접 말한다.
    ///  기다리기·붙기·받기는 모두 별도 스레드의 blocking 루프이며, 상태와 프레임은 이벤트로 알린다.
    ///
    ///  페어링은 사람(Windows 설정 → Bluetooth)이 미리 한 상태여야 붙는다. 여기서는
    ///  페어링 목록 읽기·광고(SDP 서비스 등록)와 프레임 읽기/쓰기만 한다.
    /// </summary>
    internal sealed class BtLink
    {
        /// <summary>
        /// Values passed as the state argument of StateChanged, always together with a
        /// human-readable note.
        /// </summary>
        public const string SOff = "off";
        public const string SNo = "no";
        public const string SListening = "listening";
        public const string SConnecting = "connecting";
        public const string SOpen = "open";
        public const string SClosed = "closed";

        /// <summary>
        /// Guards _listenSocket, _socket, _advert and the increment of _gen, so a closer and a
        /// finishing loop never both close the same handle.
        /// </summary>
        private readonly object _gate = new object();
        private readonly object _sendGate = new object();   // 보내기를 한 줄로 세운다 — 뒤섞이면 프레임이 깨진다
        private IntPtr _listenSocket = IntPtr.Zero;
        private IntPtr _socket = IntPtr.Zero;
        private Thread _readThread;
        private Thread _listenThread;
        private volatile bool _closing;
        private volatile bool _open;
        private volatile int _gen;          // CloseQuietly 마다 는다 — 그 앞에 시작한 고리는 지난 것이 된다
        private BtNative.SOCKADDR_BTH? _advert;   // SDP 에 올려 둔 채널 (_gate 로 지킨다)
        /// <summary>
        /// Set once in the constructor; when false, Listen and Connect report SNo and start no
        /// thread.
        /// </summary>
        private bool _wsaReady;
        private string _peer = "";

        public event Action<string, string> StateChanged;
        public event Action<BtFrame> FrameArrived;

        public BtLink()
        {
            try
            {
                BtNative.WSADATA d = new BtNative.WSADATA();
                // 0x0202 requests Winsock 2.2 and a zero result means success; an exception here,
                // such as the native library failing to load, leaves the link unusable instead of
                // failing construction.
                _wsaReady = BtNative.WSAStartup(0x0202, ref d) == 0;
            }
            catch (Exception)
            {
                _wsaReady = false;
            }
        }

        private void State(string state, string note)
        {
            // The delegate is copied so an unsubscribe between the null check and the call can't
            // null it out, and handler exceptions are swallowed so a faulty subscriber can't end a
            // background loop.
            Action<string, string> cb = StateChanged;
            if (cb == null) return;
            try { cb(state, note); } catch (Exception) { }
        }

        public bool IsOpen { get { return _open; } }
        public string Peer { get { return _peer; } }

        /// <summary>이 PC 의 블루투스 이름. 라디오를 찾지 못하면 빈 값.</summary>
        public static string LocalName()
        {
            IntPtr find = IntPtr.Zero;
            IntPtr radio = IntPtr.Zero;
            try
            {
                BtNative.BLUETOOTH_FIND_RADIO_PARAMS p = new BtNative.BLUETOOTH_FIND_RADIO_PARAMS();
                // The Win32 Bluetooth calls need dwSize set to the struct size before use.
                p.dwSize = Marshal.SizeOf(typeof(BtNative.BLUETOOTH_FIND_RADIO_PARAMS));
                find = BtNative.BluetoothFindFirstRadio(ref p, out radio);
                if (find == IntPtr.Zero || radio == IntPtr.Zero) return "";
                BtNative.BLUETOOTH_RADIO_INFO info = new BtNative.BLUETOOTH_RADIO_INFO();
                info.dwSize = Marshal.SizeOf(typeof(BtNative.BLUETOOTH_RADIO_INFO));
                if (BtNative.BluetoothGetRadioInfo(radio, ref info) != 0) return "";
                return info.szName == null ? "" : info.szName.Trim();
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                // Both handles are released in finally, so the early returns above also free them.
                if (radio != IntPtr.Zero) { try { BtNative.CloseHandle(radio); } catch (Exception) { } }
                if (find != IntPtr.Zero) { try { BtNative.BluetoothFindRadioClose(find); } catch (Exception) { } }
            }
        }

        /// <summary>이 PC 에 페어링으로 등록된 기기 목록.</summary>
        public List<BtDevice> Bonded()
        {
            List<BtDevice> list = new List<BtDevice>();
            IntPtr find = IntPtr.Zero;
            try
            {
                BtNative.BLUETOOTH_DEVICE_SEARCH_PARAMS p = new BtNative.BLUETOOTH_DEVICE_SEARCH_PARAMS();
                p.dwSize = Marshal.SizeOf(typeof(BtNative.BLUETOOTH_DEVICE_SEARCH_PARAMS));
                // Reads only what Windows already knows (no inquiry): authenticated, remembered
                // and connected devices, but not unknown ones.
                p.fReturnAuthenticated = 1;
                p.fReturnRemembered = 1;
                p.fReturnUnknown = 0;
                p.fReturnConnected = 1;
                p.fIssueInquiry = 0;            // 검색 말고 이미 있는 목록만
                p.hRadio = IntPtr.Zero;
                BtNative.BLUETOOTH_DEVICE_INFO info = new BtNative.BLUETOOTH_DEVICE_INFO();
                info.dwSize = Marshal.SizeOf(typeof(BtNative.BLUETOOTH_DEVICE_INFO));
                find = BtNative.BluetoothFindFirstDevice(ref p, ref info);
                if (find == IntPtr.Zero) return list;
                while (true)
                {
                    BtDevice d = new BtDevice();
                    d.name = info.szName == null ? "" : info.szName.Trim();
                    d.address = BtNative.AddressText(info.Address);
                    d.raw = info.Address;
                    d.remembered = info.fRemembered != 0;
                    d.connected = info.fConnected != 0;
                    // A device that is neither remembered nor currently connected is left out even
                    // if it was returned.
                    if (d.remembered || d.connected) list.Add(d);
                    // dwSize is reset before every FindNext call because the API checks it on each
                    // call.
                    info.dwSize = Marshal.SizeOf(typeof(BtNative.BLUETOOTH_DEVICE_INFO));
                    if (!BtNative.BluetoothFindNextDevice(find, ref info)) break;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Any exception ends enumeration, and the devices gathered so far are still
                // returned.
                if (find != IntPtr.Zero) { try { BtNative.BluetoothFindDeviceClose(find); } catch (Exception) { } }
            }
            return list;
        }

        // ── 들어오는 쪽: 폰이 이 PC 에 붙는다 ──────────────────

        /// <summary>기다리기. 별도 스레드에서 받아들이고, 붙으면 읽기 스레드로 넘긴다.</summary>
        public void Listen()
        {
            // Drops any earlier link or listener first. Their loops keep the older gen, so they
            // see the close as deliberate even after _closing is cleared.
            CloseQuietly();
            _closing = false;
            if (!_wsaReady) { State(SNo, "Windows 소켓을 열지 못했습니다."); return; }
            // Captured after CloseQuietly bumped _gen, so this thread belongs to the new
            // generation and earlier loops do not.
            int gen = _gen;
            _listenThread = new Thread(delegate() { ListenLoop(gen); });
            _listenThread.IsBackground = true;
            _listenThread.Start();
        }

        private void ListenLoop(int gen)
        {
            IntPtr s = IntPtr.Zero;
            try
            {
                s = BtNative.WSASocket(BtNative.AF_BTH, BtNative.SOCK_STREAM, BtNative.BTHPROTO_RFCOMM, IntPtr.Zero, 0, 0);
                if (s == IntPtr.Zero || s.ToInt64() == -1) { State(SNo, "블루투스 소켓을 열지 못했습니다 — 블루투스가 켜져 있는지 확인해 주세요."); return; }
                BtNative.SOCKADDR_BTH addr = new BtNative.SOCKADDR_BTH();
                addr.addressFamily = BtNative.AF_BTH;
                // Address 0 and BT_PORT_ANY let the stack choose the local radio and a free RFCOMM
                // channel, which is why the bound name is read back below.
                addr.btAddr = 0;
                addr.serviceClassId = Guid.Empty;
                addr.port = BtNative.BT_PORT_ANY;
                byte[] b = BtNative.ToBytes(addr);
                if (BtNative.bind(s, b, b.Length) != 0)
                {
                    State(SNo, "기다리기를 시작하지 못했습니다 (오류 " + BtNative.WSAGetLastError() + ")");
                    BtNative.closesocket(s);
                    return;
                }
                // 묶인 결과를 다시 읽어 채널 번호를 안다.
                byte[] buf = new byte[Marshal.SizeOf(typeof(BtNative.SOCKADDR_BTH))];
                int len = buf.Length;
                bool got = false;
                if (BtNative.getsockname(s, buf, ref len) == 0)
                {
                    // getsockname filled a managed byte array, so it is copied to unmanaged memory
                    // to rebuild the struct with PtrToStructure.
                    IntPtr p = Marshal.AllocHGlobal(len);
                    try
                    {
                        Marshal.Copy(buf, 0, p, len);
                        BtNative.SOCKADDR_BTH bound = (BtNative.SOCKADDR_BTH)Marshal.PtrToStructure(p, typeof(BtNative.SOCKADDR_BTH));
                        addr.port = bound.port;
                        addr.btAddr = bound.btAddr;
                        // The channel counts as known only when it is positive and no longer
                        // BT_PORT_ANY; without it the SDP record would point nowhere.
                        got = bound.port > 0 && bound.port != BtNative.BT_PORT_ANY;
                    }
                    finally { Marshal.FreeHGlobal(p); }
                }
                if (!got)
                {
                    State(SClosed, "채널 번호를 읽지 못했습니다 (오류 " + BtNative.WSAGetLastError() + ")");
                    BtNative.closesocket(s);
                    return;
                }
                // SPP 서비스로 광고한다.
                BtNative.SOCKADDR_BTH reg = new BtNative.SOCKADDR_BTH();
                reg.addressFamily = BtNative.AF_BTH;
                reg.btAddr = addr.btAddr;
                // The record pairs the SPP service class with the real local address and channel,
                // which is what a connecting device looks up through SDP.
                reg.serviceClassId = BtNative.SppGuid();
                reg.port = addr.port;
                string regErr = RegisterSdp(reg);
                if (regErr.Length > 0)
                {
                    State(SClosed, "SDP 등록에 실패했습니다 — " + regErr);
                    BtNative.closesocket(s);
                    return;
                }
                // Backlog 1 because only one peer is served; on failure the advert just registered
                // is deleted again before reporting.
                if (BtNative.listen(s, 1) != 0)
                {
                    RegisterSdp(reg, BtNative.RNRSERVICE_DELETE);
                    State(SClosed, "기다리기를 시작하지 못했습니다 (오류 " + BtNative.WSAGetLastError() + ")");
                    BtNative.closesocket(s);
                    return;
                }
                // Stored before accept blocks so CloseQuietly can close it and withdraw the advert.
                // Closing it makes accept return, and Current(gen) then suppresses the error message.
                lock (_gate) { _listenSocket = s; _advert = reg; }
                State(SListening, "접속을 기다리는 중… (폰에서 [기기 고르기]로 이 PC 를 고르세요)");
                // Blocks until a peer connects or CloseQuietly closes s from another thread.
                IntPtr c = BtNative.accept(s, IntPtr.Zero, IntPtr.Zero);
                // 이 채널은 더 기다리지 않으니 광고를 내린다 (닫혀서 깼으면 CloseQuietly 가 이미 내렸다).
                Withdraw(gen);
                if (c == IntPtr.Zero || c.ToInt64() == -1)
                {
                    if (Current(gen)) State(SClosed, "기다리다 끊겼습니다 (오류 " + BtNative.WSAGetLastError() + ")");
                    return;
                }
                // The field is cleared before closing so CloseQuietly won't close the same handle
                // again; the listener is not reused once a peer has arrived.
                lock (_gate) { _listenSocket = IntPtr.Zero; }
                BtNative.closesocket(s);
                Attach(c, gen);
            }
            catch (Exception e)
            {
                State(SClosed, "기다리기를 시작하지 못했습니다 — " + Short(e));
                try { if (s != IntPtr.Zero) BtNative.closesocket(s); } catch (Exception) { }
            }
        }

        /// <summary>SPP 서비스 광고. 주어진 채널을 RFCOMM 서비스로 SDP 에 등록한다 (op 가 RNRSERVICE_DELETE 면 지운다).
        /// 실패하면 오류 글, 성공하면 빈 값.</summary>
        private string RegisterSdp(BtNative.SOCKADDR_BTH addr, int op = BtNative.RNRSERVICE_REGISTER)
        {
            // Three unmanaged blocks (service class GUID, local SOCKADDR_BTH and CSADDR_INFO) are
            // referenced by pointer from the query set and freed in finally after WSASetService
            // returns.
            IntPtr pClass = IntPtr.Zero, pLocal = IntPtr.Zero, pCs = IntPtr.Zero;
            try
            {
                // 서비스류 UUID
                Guid g = addr.serviceClassId;
                pClass = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(g, pClass, false);
                // 자기 자신 주소(로컬)
                byte[] la = BtNative.ToBytes(addr);
                pLocal = Marshal.AllocHGlobal(la.Length);
                Marshal.Copy(la, 0, pLocal, la.Length);
                // 프로토콜은 RFCOMM
                BtNative.CSADDR_INFO cs = new BtNative.CSADDR_INFO();
                cs.LocalAddr.lpSockaddr = pLocal;
                cs.LocalAddr.iSockaddrLength = la.Length;
                cs.RemoteAddr.lpSockaddr = IntPtr.Zero;
                cs.RemoteAddr.iSockaddrLength = 0;
                cs.iSocketType = BtNative.SOCK_STREAM;
                cs.iProtocol = BtNative.BTHPROTO_RFCOMM;
                pCs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BtNative.CSADDR_INFO)));
                Marshal.StructureToPtr(cs, pCs, false);
                // 서비스 등록
                BtNative.WSAQUERYSET qs = new BtNative.WSAQUERYSET();
                qs.dwSize = Marshal.SizeOf(typeof(BtNative.WSAQUERYSET));
                qs.lpServiceClassId = pClass;
                // These strings become the service name and description in the SDP record.
                qs.lpszServiceInstanceName = "milaVik";
                qs.lpszComment = "milaVik 오프라인 대화";
                qs.dwNameSpace = BtNative.NS_BTH;
                qs.dwNumberOfCsAddrs = 1;
                qs.lpcsaBuffer = pCs;
                // The same query set serves for register and delete, chosen by op; the caller
                // treats an empty return as success.
                if (BtNative.WSASetService(ref qs, op, 0) != 0)
                    return "오류 " + BtNative.WSAGetLastError();
                return "";
            }
            catch (Exception e) { return Short(e); }
            finally
            {
                if (pCs != IntPtr.Zero) Marshal.FreeHGlobal(pCs);
                if (pLocal != IntPtr.Zero) Marshal.FreeHGlobal(pLocal);
                if (pClass != IntPtr.Zero) Marshal.FreeHGlobal(pClass);
            }
        }

        // ── 나가는 쪽: 내가 폰(또는 PC)에 붙는다 ─────────────

        public void Connect(ulong address, string name)
        {
            CloseQuietly();
            _closing = false;
            // A null or blank name falls back to the formatted address, so the state notes always
            // name the peer.
            _peer = name == null || name.Trim().Length == 0 ? BtNative.AddressText(address) : name.Trim();
            if (!_wsaReady) { State(SNo, "Windows 소켓을 열지 못했습니다."); return; }
            State(SConnecting, _peer + " 에 붙는 중…");
            int gen = _gen;
            // The outgoing attempt reuses the _listenThread field; only one listen or connect
            // thread runs per generation.
            _listenThread = new Thread(delegate() { ConnectLoop(address, gen); });
            _listenThread.IsBackground = true;
            _listenThread.Start();
        }

        private void ConnectLoop(ulong address, int gen)
        {
            IntPtr s = IntPtr.Zero;
            try
            {
                s = BtNative.WSASocket(BtNative.AF_BTH, BtNative.SOCK_STREAM, BtNative.BTHPROTO_RFCOMM, IntPtr.Zero, 0, 0);
                if (s == IntPtr.Zero || s.ToInt64() == -1) { State(SNo, "블루투스 소켓을 열지 못했습니다 — 블루투스가 켜져 있는지 확인해 주세요."); return; }
                BtNative.SOCKADDR_BTH a = new BtNative.SOCKADDR_BTH();
                a.addressFamily = BtNative.AF_BTH;
                a.btAddr = address;
                // Port 0 with the SPP class UUID has the stack look up the remote channel through
                // SDP before connecting.
                a.serviceClassId = BtNative.SppGuid();
                a.port = 0;
                byte[] b = BtNative.ToBytes(a);
                // connect blocks until the RFCOMM link is up or refused; a Close during that wait
                // makes the error report silent through Current.
                if (BtNative.connect(s, b, b.Length) != 0)
                {
                    if (Current(gen)) State(SClosed, "붙지 못했습니다 (오류 " + BtNative.WSAGetLastError() + ") — 두 기기가 페어링되어 있고, 상대가 [기다리기] 중인지 확인해 주세요.");
                    BtNative.closesocket(s);
                    return;
                }
                Attach(s, gen);
            }
            catch (Exception e)
            {
                if (Current(gen)) State(SClosed, "붙지 못했습니다 — " + Short(e));
                try { if (s != IntPtr.Zero) BtNative.closesocket(s); } catch (Exception) { }
            }
        }

        /// <summary>연결된 소켓을 받아 받는 고리를 시작.</summary>
        private void Attach(IntPtr s, int gen)
        {
            // Close, or a newer Listen or Connect, may have run while accept or connect was
            // blocking. In that case the new socket is dropped instead of adopted.
            if (!Current(gen)) { try { BtNative.closesocket(s); } catch (Exception) { } return; }
            // The socket is stored before _open is set, so SendInner, which needs both, never sees
            // _open with no socket.
            lock (_gate) { _socket = s; }
            _open = true;
            State(SOpen, _peer.Length > 0 ? _peer + " 과 연결됨" : "연결됨");
            _readThread = new Thread(delegate() { ReadLoop(s, gen); });
            _readThread.IsBackground = true;
            _readThread.Start();
        }

        private void ReadLoop(IntPtr s, int gen)
        {
            // The same Reader is fed every chunk, so whatever it keeps carries across recv calls.
            byte[] chunk = new byte[4096];
            BtFrame.Reader reader = new BtFrame.Reader();
            try
            {
                while (Current(gen))
                {
                    // recv returns 0 when the peer shuts the link down and a negative value on
                    // error; both end the loop.
                    int n = BtNative.recv(s, chunk, chunk.Length, 0);
                    if (n <= 0) break;
                    List<BtFrame> frames = reader.Feed(chunk, n);
                    for (int i = 0; i < frames.Count; i += 1)
                    {
                        BtFrame f = frames[i];
                        // A bye frame closes the whole link at once; any frames after it in the
                        // same batch are not delivered.
                        if (f.type == BtFrame.TBye)
                        {
                            State(SClosed, (_peer.Length > 0 ? _peer : "상대") + " 가 나갔습니다.");
                            CloseQuietly();
                            return;
                        }
                        Action<BtFrame> cb = FrameArrived;
                        if (cb != null) { try { cb(f); } catch (Exception) { } }
                    }
                }
                // Reached when recv ended while this loop was still current, meaning the peer side
                // dropped.
                if (Current(gen)) State(SClosed, "상대가 연결을 끊었습니다.");
            }
            catch (Exception e)
            {
                if (Current(gen)) State(SClosed, "연결이 끊겼습니다 — " + Short(e));
            }
            finally
            {
                // Closes and clears only if the field still holds this socket. Otherwise
                // CloseQuietly has already closed it and cleared _open, and the handle may now
                // belong to a newer link.
                bool mine;
                lock (_gate) { mine = _socket == s; if (mine) { _socket = IntPtr.Zero; _open = false; } }
                if (mine) { try { BtNative.closesocket(s); } catch (Exception) { } }
            }
        }

        // ── 보내기 ─────────────────────────────────────────────

        public bool Send(string line)
        {
            lock (_sendGate) { return SendInner(line); }
        }

        private bool SendInner(string line)
        {
            IntPtr s;
            lock (_gate) { s = _socket; }
            // With no open link the call just returns false; nothing is queued.
            if (s == IntPtr.Zero || !_open) return false;
            try
            {
                // The string is sent as raw UTF-8, so framing must already be in it, as
                // BtFrame.Bye builds it.
                byte[] data = Encoding.UTF8.GetBytes(line == null ? "" : line);
                int left = data.Length;
                int off = 0;
                while (left > 0)
                {
                    byte[] slice = data;
                    int n = left;
                    // send may take fewer bytes than offered, and it has no offset argument, so
                    // the unsent tail is copied out. Example: 10 bytes, first send returns 6, so
                    // off is 6, left is 4, and data[6..9] go next.
                    if (off > 0) { slice = new byte[left]; Array.Copy(data, off, slice, 0, left); }
                    int sent = BtNative.send(s, slice, n, 0);
                    // A failed send is treated as a lost link and tears the whole link down.
                    if (sent <= 0) { State(SClosed, "보내지 못했습니다 (오류 " + BtNative.WSAGetLastError() + ")"); CloseQuietly(); return false; }
                    off += sent;
                    left -= sent;
                }
                return true;
            }
            catch (Exception e)
            {
                State(SClosed, "보내지 못했습니다 — " + Short(e));
                CloseQuietly();
                return false;
            }
        }

        // ── 닫기 ───────────────────────────────────────────────

        public void Close()
        {
            // Sending bye first lets the peer's read loop report a departure instead of a drop;
            // Send simply returns false when nothing is open.
            try { Send(BtFrame.Bye("")); } catch (Exception) { }
            CloseQuietly();
        }

        private void CloseQuietly()
        {
            // _closing and _gen change before the sockets close, so the loops read their resulting
            // errors as intentional.
            _closing = true;
            _open = false;
            // 기다리던 소켓을 닫기 전에 내려, 같은 채널을 새로 여는 기다리기의 광고와 엇갈리지 않게 한다.
            Withdraw(_gen);
            IntPtr l, s;
            // _gen is bumped and both fields are cleared in one lock, so a read loop's finally
            // sees its socket gone and leaves closing to this method.
            lock (_gate) { _gen++; l = _listenSocket; s = _socket; _listenSocket = IntPtr.Zero; _socket = IntPtr.Zero; }
            if (l != IntPtr.Zero) { try { BtNative.closesocket(l); } catch (Exception) { } }
            if (s != IntPtr.Zero) { try { BtNative.closesocket(s); } catch (Exception) { } }
        }

        /// <summary>올려 둔 광고를 내린다. gen 이 지난 고리면 CloseQuietly 가 이미 내렸으니 그대로 둔다.</summary>
        private void Withdraw(int gen)
        {
            BtNative.SOCKADDR_BTH? adv;
            // Only a caller holding the current gen takes the advert, and clearing it in the same
            // lock means it is deleted at most once.
            lock (_gate) { adv = gen == _gen ? _advert : null; if (adv != null) _advert = null; }
            if (adv != null) RegisterSdp(adv.Value, BtNative.RNRSERVICE_DELETE);
        }

        /// <summary>gen 에 시작한 고리가 아직 지금 것인가. Close 나 새 Listen·Connect 뒤에는 아니다.</summary>
        private bool Current(int gen)
        {
            // _closing covers a close with no new start; the gen check covers a newer Listen or
            // Connect.
            return !_closing && gen == _gen;
        }

        private static string Short(Exception e)
        {
            // Keeps the first line only when the newline is not at index 0, then caps it at 90
            // characters; a 120-character message becomes its first 90 plus an ellipsis.
            string m = e == null ? "" : (e.Message == null ? e.GetType().Name : e.Message);
            int nl = m.IndexOf('\n');
            if (nl > 0) m = m.Substring(0, nl);
            if (m.Length > 90) m = m.Substring(0, 90) + "…";
            return m;
        }
    }
}
