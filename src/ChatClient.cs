/*
 * Keeps a WebSocket session to the chat server alive on a supervisor thread. Start launches Loop,
 * which connects, waits while the connection stays open, then reconnects, backing off after failed
 * attempts and stopping for good on HTTP 400 or 403. Each received text goes through ConnListener
 * to Handle, which dispatches on the JSON "t" field to the events. A heartbeat thread per
 * connection pings every five seconds and turns pongs into round-trip times. Send methods build
 * small JSON objects and return false when no connection is open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace milaVik
{
    /// <summary>
    ///  대화 서버와의 WebSocket 연결 — 연결 유지·다시 연결·보내기·받은 글줄 처리를 맡는다.
    ///  상태와 소식은 이벤트로 알린다(이벤트는 백그라운드 스레드에서 온다).
    /// </summary>
    internal sealed class ChatClient
    {
        public delegate void StateHandler(string state, string note);
        public delegate void DeleteHandler(string id);
        public delegate void WelcomeHandler(Dictionary<string, object> welcome);
        public delegate void MessageHandler(Msg m);
        public delegate void PresenceHandler(int count, string names);
        public delegate void ProfileHandler(string cid, string av, string nick);
        public delegate void ErrorHandler(string message);

        public event StateHandler StateChanged;
        public event WelcomeHandler Welcomed;
        public event MessageHandler MessageArrived;
        public event DeleteHandler Deleted;
        public event PresenceHandler PresenceChanged;
        public event ErrorHandler ServerError;
        /// <summary>상대의 분장·이름이 바뀐 소식.</summary>
        public event ProfileHandler ProfileChanged;
        /// <summary>왕복 시간(ms)·불안정 여부가 바뀐 소식.</summary>
        public event Action<int, bool> SignalChanged;

        /// <summary>가장 근래 왕복 시간(ms). 잰 적이 없으면 0.</summary>
        public int Rtt { get { return _rtt; } }

        private readonly string _server;
        private readonly string _room;
        private readonly string _pass;
        private readonly string _nick;
        private volatile string _avatar = "";
        private volatile int _serverMaxFileMB;
        private volatile WsConn _conn;
        private volatile bool _stop;
        private Thread _supervisor;
        private Thread _heartbeat;
        private volatile int _heartbeatGen;
        private volatile bool _quickRetry;
        private readonly object _sleepLock = new object();
        private volatile bool _waitPong;
        private volatile int _pingSentAt;
        private volatile int _rtt;
        private volatile string _myCid = "";
        private volatile string _token = "";

        /// <summary>핑→퐁 재기. 퐁이 돌아오면 Rtt 를 알리고, 못 받으면 불안정으로 적는다.</summary>
        private void StartHeartbeat()
        {
            // Each connection bumps the generation; a heartbeat thread from an earlier connection
            // sees the mismatch and exits.
            int gen = ++_heartbeatGen;                                // 이 연결의 심장박동 자리 — 예전 판은 스스로 멈춘다
            _heartbeat = new Thread(delegate()
            {
                int n = 0;
                while (!_stop && gen == _heartbeatGen)
                {
                    try { Thread.Sleep(1000); } catch (Exception) { break; }
                    if (gen != _heartbeatGen) return;
                    WsConn c = _conn;
                    if (c == null) return;
                    if (!IsOpen) { continue; }                        // 다시 연결하는 동안은 핑을 보내지 않는다
                    n++;
                    if (n % 5 != 0) continue;                         // 5초마다 한 번만 보낸다

                    // 들어온 자료가 75초간 없으면 막힌 연결로 끊는다.
                    if (n % 20 == 0 && c.LastInboundAt > 0 && Environment.TickCount - c.LastInboundAt > 75000L)
                    {
                        // Closing the connection ends Loop's wait on IsOpen, which then starts a
                        // reconnect.
                        c.Close();
                        return;
                    }
                    // 지난 핑에 퐁이 없었으면 불안정 신호를 낸다.
                    if (_waitPong)
                    {
                        _waitPong = false;
                        _rtt = 0;
                        NotifySignal(0, true);
                    }
                    // Stamped before sending so the measured time includes the whole round trip.
                    _pingSentAt = Environment.TickCount;
                    _waitPong = true;
                    Dictionary<string, object> p = Json.NewObj();
                    p["t"] = "ping";
                    c.SendText(Json.Stringify(p));
                }
            });
            _heartbeat.IsBackground = true;
            _heartbeat.Name = "bravirix-ping";
            _heartbeat.Start();
        }

        private void NotifySignal(int rtt, bool unstable)
        {
            Action<int, bool> cb = SignalChanged;
            if (cb == null) return;
            try { cb(SignalPlan.Clean(rtt), unstable); } catch (Exception) { }
        }

        private void OnPong()
        {
            if (!_waitPong) return;                                   // 기다리던 퐁만 센다
            _waitPong = false;
            int r = Environment.TickCount - _pingSentAt;
            // A zero or negative difference (same tick or a TickCount wrap) is raised to 1 ms, so
            // 0 keeps meaning "not measured".
            if (r <= 0) r = 1;
            r = SignalPlan.Clean(r);
            _rtt = r;
            NotifySignal(r, false);
        }

        public int ServerMaxFileMB { get { return _serverMaxFileMB; } }

        public ChatClient(string server, string room, string pass, string nick)
        {
            _server = server;
            _room = room;
            _pass = pass;
            _nick = nick;
        }

        public string Server { get { return _server; } }
        public string Room { get { return _room; } }
        public string Nick { get { return _nick; } }
        public string MyCid { get { return _myCid; } }
        public string Token { get { return _token; } }
        /// <summary>
        /// True only after a welcome has set _myCid, not just when the socket is open.
        /// </summary>
        public bool IsOpen { get { WsConn c = _conn; return c != null && c.IsOpen && _myCid.Length > 0; } }

        public void Start()
        {
            // The supervisor field is never cleared, so Start runs only once per instance, even
            // after Close.
            if (_supervisor != null) return;
            _stop = false;
            _supervisor = new Thread(Loop);
            _supervisor.IsBackground = true;
            _supervisor.Name = "bravirix-super";
            _supervisor.Start();
        }

        public void Close()
        {
            _stop = true;
            WsConn c = _conn;
            if (c != null) c.Close();
            // Interrupt breaks the supervisor out of Thread.Sleep or Monitor.Wait so it sees _stop
            // without waiting out a pause.
            try { if (_supervisor != null) _supervisor.Interrupt(); } catch (Exception) { }
        }

        private void Loop()
        {
            int attempt = 0;
            while (!_stop)
            {
                NotifyState("connecting", attempt == 0 ? "연결하는 중…" : "다시 연결하는 중…");
                string error;
                int httpStatus;
                // The URL carries the current _avatar, so an avatar changed while disconnected is
                // sent on the next connect.
                WsConn c = WsConn.Connect(Protocol.WsUrl(_server, _room, _pass, _nick, _avatar), 20000, new ConnListener(this), out error, out httpStatus);
                if (_stop) return;
                if (c == null)
                {
                    if (httpStatus == (int)System.Net.HttpStatusCode.BadRequest || httpStatus == (int)System.Net.HttpStatusCode.Forbidden)
                    {
                        // 비밀번호·방의 문제는 재시도로 풀리지 않는다 — 여기서 멈춘다.
                        NotifyState("auth_error", error);
                        return;
                    }
                    // Backoff grows with attempt: 1 gives 1000, 4 gives 5000, and 7 or more stays
                    // at 20000.
                    attempt++;
                    NotifyState("closed", SoftError(error, attempt));
                    if (!Pause(Backoff(attempt))) return;
                }
                else
                {
                    // attempt resets only after a successful handshake, so the next drop starts
                    // the backoff afresh.
                    _conn = c;
                    attempt = 0;
                    _waitPong = false;
                    _rtt = 0;
                    StartHeartbeat();
                    // Polls every 300 ms; a Close during the sleep throws
                    // ThreadInterruptedException and ends the loop.
                    while (!_stop && c.IsOpen)
                    {
                        try { Thread.Sleep(300); } catch (Exception) { return; }
                    }
                    // Clearing the id and token makes IsOpen false until the next welcome arrives.
                    _myCid = "";
                    _token = "";
                    _waitPong = false;
                    _rtt = 0;
                    NotifySignal(0, true);
                    if (_stop) return;
                    NotifyState("closed", "다시 연결 중…");
                    // After an established connection drops, the pause is a fixed 1.2 s instead of
                    // backoff; RetryNow can cut it short.
                    if (!Pause(1200)) return;
                }
            }
        }

        /// <summary>연결이 끊어졌을 때 글줄에 놓을 말 — 앞 몇 번은 원인을 붙이지 않고 부드럽게 말한다.</summary>
        public static string SoftError(string error, int attempt)
        {
            // Example: attempt 4 with an empty error gives the generic notice; attempt 2 always
            // gives the soft notice.
            if (attempt <= 3) return "다시 연결 중…";
            return string.IsNullOrEmpty(error) ? "연결이 끊어졌습니다. 다시 연결합니다…" : error;
        }

        /// <summary>돌아옴 신호 — 연결이 끊겨 기다리는 고리의 자리를 건너뛰고 곧장 다시 붙는다.</summary>
        public void RetryNow()
        {
            if (_stop) return;
            if (IsOpen) return;
            // The flag is set before the pulse and Pause checks it in its loop, so a request made
            // just before Pause starts waiting is not lost.
            _quickRetry = true;
            WsConn c = _conn;
            if (c != null && !c.IsOpen) c.Close();       // 받는 고리의 오류를 앞당긴다 — 고리에서 끊김 알림이 간다
            lock (_sleepLock) { Monitor.PulseAll(_sleepLock); }
        }

        private bool Pause(long ms)
        {
            // The deadline is a long so adding the delay to TickCount can't overflow int; the wait
            // runs in 400 ms slices and rechecks the deadline each time.
            long until = Environment.TickCount + (ms & 0x7fffffff);
            lock (_sleepLock)
            {
                while (!_stop && !_quickRetry)
                {
                    if (until - Environment.TickCount <= 0) break;
                    try { Monitor.Wait(_sleepLock, 400); } catch (ThreadInterruptedException) { break; }   // Close 가 깨웠다
                }
                // The flag is cleared however the wait ended, so one RetryNow skips at most one
                // pause.
                _quickRetry = false;
            }
            return !_stop;
        }

        private static int Backoff(int attempt)
        {
            int[] steps = { 1000, 2000, 3000, 5000, 8000, 13000, 20000 };
            int i = attempt - 1;
            if (i < 0) i = 0;
            if (i >= steps.Length) i = steps.Length - 1;
            return steps[i];
        }

        /// <summary>내 분장을 바꿨을 때 프로필 글줄을 보낸다. 다시 연결할 때도 이 값을 싣는다.</summary>
        public void SetAvatar(string av)
        {
            // Stored even when offline, so the next connect URL carries the new value.
            _avatar = av == null ? "" : av;
            WsConn c = _conn;
            if (c == null || !c.IsOpen) return;
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "profile";
            o["av"] = _avatar;
            c.SendText(Json.Stringify(o));
        }

        public string Avatar { get { return _avatar; } }

        private void NotifyState(string state, string note)
        {
            if (StateChanged != null) { try { StateChanged(state, note); } catch (Exception) { } }
        }

        private void Handle(string text)
        {
            // Text that does not parse as an object is ignored, and so are unknown "t" values,
            // since each branch returns.
            Dictionary<string, object> f = Json.ParseObject(text);
            if (f == null) return;
            string type = Json.Str(f, "t", "");
            if (type == "pong") { OnPong(); return; }
            if (type == "welcome")
            {
                object me = Json.Get(f, "me");
                // The open state is announced only here, on welcome, because _myCid is what makes
                // IsOpen true.
                if (me is Dictionary<string, object>) _myCid = Json.Str((Dictionary<string, object>)me, "id", "");
                _token = Json.Str(f, "token", "");
                // 서버가 허용하는 파일 크기(MB)
                _serverMaxFileMB = Json.Int(f, "maxFileMB", 0);
                NotifyState("open", "연결됨");
                if (Welcomed != null) { try { Welcomed(f); } catch (Exception) { } }
                return;
            }
            if (type == "msg")
            {
                Msg m = Msg.From(f, _myCid);
                if (m != null && MessageArrived != null) { try { MessageArrived(m); } catch (Exception) { } }
                return;
            }
            if (type == "del")
            {
                string id = Json.Str(f, "id", "");
                if (id.Length > 0 && Deleted != null) { try { Deleted(id); } catch (Exception) { } }
                return;
            }
            if (type == "presence")
            {
                // count comes straight from the server, while names is built from members, so the
                // two may disagree; entries that aren't objects are skipped and a missing nick
                // adds an empty name.
                int count = Json.Int(f, "count", 0);
                StringBuilder names = new StringBuilder();
                object members = Json.Get(f, "members");
                if (members is List<object>)
                {
                    foreach (object o in (List<object>)members)
                    {
                        if (!(o is Dictionary<string, object>)) continue;
                        Dictionary<string, object> mm = (Dictionary<string, object>)o;
                        if (names.Length > 0) names.Append(", ");
                        names.Append(Json.Str(mm, "nick", ""));
                    }
                }
                if (PresenceChanged != null) { try { PresenceChanged(count, names.ToString()); } catch (Exception) { } }
                return;
            }
            if (type == "prof")
            {
                string cid = Json.Str(f, "cid", "");
                if (cid.Length > 0 && ProfileChanged != null)
                {
                    try { ProfileChanged(cid, Json.Str(f, "av", ""), Json.Str(f, "nick", "")); } catch (Exception) { }
                }
                return;
            }
            if (type == "error")
            {
                // A missing "error" field falls back to a generic retry-later message.
                if (ServerError != null) { try { ServerError(Json.Str(f, "error", "잠시 뒤 다시 시도해 주세요.")); } catch (Exception) { } }
                return;
            }
        }

        public bool Say(string text)
        {
            WsConn c = _conn;
            if (c == null || !c.IsOpen) return false;
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "say";
            o["text"] = text == null ? "" : text;
            return c.SendText(Json.Stringify(o));
        }

        /// <summary>파일은 이미 올라간 뒤라, 글줄만 보낸다.</summary>
        public bool SayFile(string fileId, string text)
        {
            WsConn c = _conn;
            if (c == null || !c.IsOpen) return false;
            // The file object carries only the id, since the upload is already done.
            Dictionary<string, object> file = Json.NewObj();
            file["id"] = fileId;
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "say";
            o["text"] = text == null ? "" : text;
            o["file"] = file;
            return c.SendText(Json.Stringify(o));
        }

        public bool Delete(string id)
        {
            WsConn c = _conn;
            if (c == null || !c.IsOpen) return false;
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "del";
            o["id"] = id;
            return c.SendText(Json.Stringify(o));
        }

        private sealed class ConnListener : WsConn.Listener
        {
            private readonly ChatClient _owner;
            public ConnListener(ChatClient owner) { _owner = owner; }
            public void OnText(WsConn c, string text) { _owner.Handle(text); }
            /// <summary>
            /// Nothing happens here; Loop learns of the end by polling c.IsOpen.
            /// </summary>
            public void OnClosed(WsConn c) { }
        }
    }
}
