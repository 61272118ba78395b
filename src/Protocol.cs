/*
 * Builds the WebSocket address for joining a room from the server's HTTP address. The room,
 * password, nickname and profile mark are each escaped into the query string, and null values
 * become empty.
 */
using System;

namespace milaVik
{
    /// <summary>중계 서버와 맞춘 주소 꼴.</summary>
    internal static class Protocol
    {
        /// <summary>http(s)://host[/base] → ws(s)://host[/base]/ws?room=&amp;pass=&amp;nick=&amp;av= (값은 이스케이프)</summary>
        public static string WsUrl(string server, string room, string pass, string nick, string av)
        {
            string b = (server ?? "").Trim().TrimEnd('/');
            if (b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) b = "wss://" + b.Substring(8);
            else if (b.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) b = "ws://" + b.Substring(7);
            return b + "/ws?room=" + Esc(room) + "&pass=" + Esc(pass) + "&nick=" + Esc(nick) + "&av=" + Esc(av);
        }

        private static string Esc(string v)
        {
            return Uri.EscapeDataString(v ?? "");
        }
    }
}
