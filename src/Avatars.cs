/*
 * Builds round avatar images from an avatar code, a nickname and a pixel size, and caches each
 * result under a key made of those inputs. A code starting with "a" starts a background download
 * through HttpFile. Until that photo arrives, a colored circle with the nickname's initial stands
 * in, and Loaded fires once the photo is cached so the caller can redraw. Every read and write of
 * the two dictionaries happens under one lock, because download threads write into them too. Clear
 * empties both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;

namespace milaVik {
    // "나"와 상대의 표식을 원 안에 담아 돌려줍니다.
    //  - "a<id>" 는 서버에 올려 둔 사진, 그 밖에는 색을 골라 처음 글자를 얹은 원
    //  - 사진은 받는 대로 쓰고, 그 사이엔 글(처음 글자)로 채운 원을 놔 둡니다.
    internal sealed class Avatars {
        private readonly Dictionary<string, Image> _cache = new Dictionary<string, Image>(StringComparer.Ordinal);
        /// <summary>
        /// Marks photo keys whose download is in flight or already done, so each photo is requested
        /// at most once until a failure clears its mark.
        /// </summary>
        private readonly Dictionary<string, bool> _asked = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly object _lock = new object();

        public string Server = "";
        public string Token = "";
        /// <summary>
        /// Runs on the download thread, not the UI thread.
        /// </summary>
        public Action Loaded;          // 사진이 들어오면 불림(거는 쪽이 알아서 번갑니다)

        public void Clear() {
            lock (_lock) { _cache.Clear(); _asked.Clear(); }
        }

        public Image Get(string av, string nick, int size) {
            // For example, code "a12", nick "x" and size 32 give the key "a12|x|32". A null code
            // or nick becomes an empty part.
            string key = (av ?? "") + "|" + (nick ?? "") + "|" + size;
            lock (_lock) {
                Image cached;
                if (_cache.TryGetValue(key, out cached)) return cached;
            }
            Image made = Make(av, nick, size);
            // 사진은 "photo:" 칸에 따로 남으니, 받는 동안 놓는 색 원은 여기 두지 않습니다.
            if (av != null && av.StartsWith("a")) return made;
            lock (_lock) { _cache[key] = made; }
            return made;
        }

        private Image Make(string av, string nick, int size) {
            int idx = Profile.ColorIndex(av);
            // The photo path is taken only when the color index is negative and the code begins
            // with 'a'. The rest of the code after the 'a' is the photo id.
            if (idx < 0 && av != null && av.Length > 0 && av[0] == 'a') {
                Image photo = PhotoFor(av.Substring(1), size);
                if (photo != null) return photo;
                idx = 0;        // 사진을 받는 동안에는 색 원으로 놔 둡니다
            }
            if (idx < 0) idx = 0;
            return Circle(Profile.Colors[idx], Profile.Initial(nick), size);
        }

        private Image PhotoFor(string id, int size) {
            string key = "photo:" + id + ":" + size;
            lock (_lock) {
                Image cached;
                if (_cache.TryGetValue(key, out cached)) return cached;
                // A pending or failed-but-not-yet-cleared request returns null here, so no second
                // thread starts for the same photo.
                if (_asked.ContainsKey(key)) return null;
                _asked[key] = true;
            }
            string url = HttpFile.AvatarUrl(Server, Token, "a" + id);
            // Clearing the mark lets a later call try again, for example once Server or Token is
            // set.
            if (url.Length == 0) { lock (_lock) { _asked.Remove(key); } return null; }

            new Thread(() => {
                byte[] data = HttpFile.GetBytes(url);
                if (data != null) {
                    try {
                        // The decoded image is copied into a new Bitmap so the memory stream can
                        // be disposed. GDI+ needs the source stream for the whole life of an image
                        // made by FromStream.
                        using (MemoryStream ms = new MemoryStream(data))
                        using (Image src = Image.FromStream(ms))
                        using (Bitmap copy = new Bitmap(src)) {
                            Image made = Circle(copy, "", size);
                            lock (_lock) { _cache[key] = made; }
                            if (Loaded != null) Loaded();
                        }
                        return;
                    } catch (Exception) { }
                }
                // Reached when the download returns null or decoding throws. The photo stays
                // uncached.
                lock (_lock) { _asked.Remove(key); }   // 다음에 다시 해 봅니다
            }) { IsBackground = true }.Start();
            return null;
        }

        public Image FromFile(string path, int size) {
            long mtime = 0;
            try {
                if (File.Exists(path)) mtime = File.GetLastWriteTimeUtc(path).Ticks;
            } catch (Exception) { }
            // The file's write time is part of the key, so an edited file gets a new cache entry.
            // If the file is missing, mtime stays 0, and the load below throws and returns null.
            string key = "file:" + path + ":" + mtime + ":" + size;
            lock (_lock) {
                Image cached;
                if (_cache.TryGetValue(key, out cached)) return cached;
            }
            try {
                using (Image src = Image.FromFile(path))
                using (Bitmap copy = new Bitmap(src)) {
                    Image made = Circle(copy, "", size);
                    lock (_lock) { _cache[key] = made; }
                    return made;
                }
            } catch (Exception) { return null; }
        }

        // ---- 원 안에 담기 ----------------------------------------------------------

        public static Image Circle(Image src, string initial, int size) {
            Bitmap dst = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(dst)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                if (src != null) {
                    // Crops the centered square. A 200x100 source gives s = 100 and srcRect (50,
                    // 0, 100, 100).
                    int s = Math.Min(src.Width, src.Height);
                    Rectangle srcRect = new Rectangle((src.Width - s) / 2, (src.Height - s) / 2, s, s);
                    using (GraphicsPath path = new GraphicsPath()) {
                        // Using size - 1 keeps the ellipse's right and bottom edges inside the
                        // bitmap.
                        path.AddEllipse(0, 0, size - 1, size - 1);
                        g.SetClip(path);
                        g.DrawImage(src, new Rectangle(0, 0, size, size), srcRect, GraphicsUnit.Pixel);
                        g.ResetClip();
                    }
                }
            }
            return dst;
        }

        public static Image Circle(Color color, string initial, int size) {
            Bitmap dst = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(dst)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush b = new SolidBrush(color))
                    g.FillEllipse(b, 0, 0, size - 1, size - 1);
                string txt = string.IsNullOrEmpty(initial) ? "?" : initial;
                // The font is 42% of the size. At size 32 that is 13.44 px. Below about 17 px the
                // 7 px floor applies.
                using (Font f = new Font(Ui.Family, Math.Max(7f, size * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush w = new SolidBrush(Color.White)) {
                    SizeF sz = g.MeasureString(txt, f);
                    // Centers the measured text box within the circle.
                    g.DrawString(txt, f, w, (size - sz.Width) / 2f, (size - sz.Height) / 2f);
                }
            }
            return dst;
        }
    }
}
