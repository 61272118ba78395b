/*
 * Keeps the list of relay servers with the two built-in addresses always first. Addresses are
 * compared after Normalize and without regard to case. Add, Merge and Remove each return a new
 * list and leave the caller's list unchanged. Name is what identifies a built-in server, and
 * IsBuiltin, Display and Remove all rely on it.
 */
using System;
using System.Collections.Generic;

namespace milaVik
{
    // 중계 서버 목록. 기본·백업 서버는 늘 맨 앞에 있고 지울 수 없습니다.
    internal static class ServerList
    {
        public const string Default = "https://relay-server.example";
        public const string Backup = "https://relay-backup.example";

        /// <summary>
        /// BuiltinUrls and BuiltinNames are parallel arrays: the name at each index belongs to the
        /// URL at the same index.
        /// </summary>
        private static readonly string[] BuiltinUrls = { Default, Backup };
        private static readonly string[] BuiltinNames = { "기본 서버 (Cloudflare)", "백업 서버" };

        /// <summary>기본 서버의 이름, 아니면 빈 값.</summary>
        public static string Name(string url)
        {
            string u = Normalize(url);
            for (int i = 0; i < BuiltinUrls.Length; i++)
                if (string.Equals(BuiltinUrls[i], u, StringComparison.OrdinalIgnoreCase)) return BuiltinNames[i];
            return "";
        }

        public static bool IsBuiltin(string url) { return Name(url).Length > 0; }

        /// <summary>목록에 보일 글 — 기본 서버는 이름, 나머지는 주소.</summary>
        public static string Display(string url)
        {
            string n = Name(url);
            return n.Length > 0 ? n : Normalize(url);
        }

        public static bool Valid(string url)
        {
            Uri u;
            if (!Uri.TryCreate(Normalize(url), UriKind.Absolute, out u)) return false;
            // Only absolute http or https addresses with a non-empty host pass.
            return (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && u.Host.Length > 0;
        }

        /// <summary>앞뒤 빈칸과 끝의 '/' 를 뗍니다.</summary>
        public static string Normalize(string url)
        {
            return url == null ? "" : url.Trim().TrimEnd('/');
        }

        public static int IndexOf(List<string> list, string url)
        {
            if (list == null) return -1;
            string u = Normalize(url);
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(Normalize(list[i]), u, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>기본 서버를 앞에 두고, 겹치는 주소는 하나만 남깁니다.</summary>
        public static List<string> Merge(List<string> list)
        {
            List<string> r = new List<string>(BuiltinUrls);
            if (list != null) foreach (string u in list) r = Add(r, u);
            return r;
        }

        public static List<string> Add(List<string> list, string url)
        {
            // The copy keeps the caller's list unchanged. An empty or already listed address is
            // not added.
            List<string> r = new List<string>(list ?? new List<string>());
            string u = Normalize(url);
            if (u.Length > 0 && IndexOf(r, u) < 0) r.Add(u);
            return r;
        }

        public static List<string> Remove(List<string> list, string url)
        {
            List<string> r = new List<string>(list ?? new List<string>());
            // A built-in address is never removed; an unchanged copy is returned.
            if (IsBuiltin(url)) return r;
            int i;
            while ((i = IndexOf(r, url)) >= 0) r.RemoveAt(i);
            return r;
        }
    }
}
