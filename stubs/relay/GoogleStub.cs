// 구글 로그인·드라이브 대역 — 진짜 구글 대신 데스크톱 OAuth(로그인 쪽, 토큰, 사용자 정보)와
// 드라이브(올리기, 링크로 나누기, 링크의 파일)를 /google/… 아래에서 메모리로 맡는다.
// 경로는 구글의 것을 그대로 쓴다. 프로그램 설정의 googleBase 를 http://127.0.0.1:5080/google 로 두면
//   accounts.google.com/o/oauth2/v2/auth → /google/o/oauth2/v2/auth   oauth2.googleapis.com/token → /google/token
//   www.googleapis.com/…(userinfo, upload, drive) → /google/…          drive.google.com/uc → /google/uc
// 로그인 쪽은 묻지 않고 바로 허락해 브라우저를 앱의 루프백 redirect_uri 로 돌려보낸다.
// 로그인한 사람의 메일은 --google-email 이다.
using System.Text.Json;
using System.Text.Json.Nodes;

static class GoogleStub
{
    public static void Map(WebApplication app, string email)
    {
        var g = new Account(email.Length > 0 ? email : "user@example.com");
        var r = app.MapGroup("/google");
        r.MapGet("/o/oauth2/v2/auth", (HttpContext ctx) => g.Authorize(ctx));
        // 돌려주는 IResult 를 버리는 RequestDelegate 로 잡히지 않게 Delegate 로 넘긴다.
        r.MapPost("/token", (Delegate)g.Token);
        r.MapGet("/oauth2/v3/userinfo", (HttpContext ctx) => g.UserInfo(ctx));
        r.MapPost("/upload/drive/v3/files", (Delegate)g.StartUpload);
        r.MapPut("/upload/drive/v3/files", (Delegate)g.FinishUpload);
        r.MapPost("/drive/v3/files/{id}/permissions", (HttpContext ctx, string id) => g.Share(ctx, id));
        r.MapGet("/uc", (HttpContext ctx) => g.Download(ctx));
    }

    record DriveFile(string Id, string Name, byte[] Data)
    {
        public bool Anyone;                                     // 링크를 가진 누구나 읽는다
    }

    /// <summary>구글 계정 하나: 내준 code·토큰, 올리는 중인 자리, 드라이브 파일 — 한 자물쇠로 지킨다.</summary>
    class Account(string email)
    {
        readonly object _gate = new();
        readonly Dictionary<string, (string client, string redirect)> _codes = new();   // 한 번만 쓴다
        readonly Dictionary<string, long> _access = new();                              // 토큰 → 끝나는 때(ms)
        readonly HashSet<string> _refresh = new();
        readonly Dictionary<string, string> _uploads = new();                           // upload_id → 파일 이름
        readonly Dictionary<string, DriveFile> _files = new();

        static string New() => Guid.NewGuid().ToString("N");
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        static IResult Error(int status, string error) =>
            Results.Json(new Dictionary<string, object?> { ["error"] = error }, statusCode: status);

        bool Live(HttpContext ctx)
        {
            string h = ctx.Request.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ")) return false;
            lock (_gate) return _access.TryGetValue(h[7..], out var until) && until > Now();
        }

        /// <summary>로그인·동의 쪽: 루프백 redirect_uri 로 code 와 state 를 들려 돌려보낸다.</summary>
        public IResult Authorize(HttpContext ctx)
        {
            var q = ctx.Request.Query;
            string client = q["client_id"].ToString(), redirect = q["redirect_uri"].ToString();
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var u) || u.Scheme != "http" || !u.IsLoopback)
                return Results.BadRequest("redirect_uri 는 이 PC 의 http 루프백 주소여야 합니다.");
            if (client.Length == 0 || q["response_type"] != "code" || !q["scope"].ToString().Contains("drive.file"))
                return Results.BadRequest("client_id, response_type=code, drive.file 범위가 있어야 합니다.");
            string code = New();
            lock (_gate) _codes[code] = (client, redirect);
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code
                + "&state=" + Uri.EscapeDataString(q["state"].ToString()) + "&scope=" + Uri.EscapeDataString(q["scope"].ToString()));
        }

        /// <summary>code 나 refresh token 을 access token 으로 바꾼다.</summary>
        public async Task<IResult> Token(HttpContext ctx)
        {
            if (!ctx.Request.HasFormContentType) return Error(400, "invalid_request");
            var f = await ctx.Request.ReadFormAsync();
            string grant = f["grant_type"].ToString(), refresh, access = New();
            lock (_gate)
            {
                if (grant == "authorization_code")
                {
                    if (!_codes.Remove(f["code"].ToString(), out var c) || c.client != f["client_id"] || c.redirect != f["redirect_uri"])
                        return Error(400, "invalid_grant");
                    refresh = New();
                    _refresh.Add(refresh);
                }
                else if (grant == "refresh_token")
                {
                    refresh = f["refresh_token"].ToString();
                    if (!_refresh.Contains(refresh)) return Error(400, "invalid_grant");
                }
                else return Error(400, "unsupported_grant_type");
                _access[access] = Now() + 3600 * 1000L;
            }
            var o = new Dictionary<string, object?>
            {
                ["access_token"] = access, ["expires_in"] = 3599, ["token_type"] = "Bearer",
                ["scope"] = "https://www.googleapis.com/auth/drive.file email",
            };
            if (grant == "authorization_code") o["refresh_token"] = refresh;   // 구글처럼 처음에만 준다
            return Results.Json(o);
        }

        public IResult UserInfo(HttpContext ctx)
        {
            if (!Live(ctx)) return Error(401, "invalid_token");
            return Results.Json(new Dictionary<string, object?> { ["sub"] = "100000000001", ["email"] = email, ["email_verified"] = true });
        }

        /// <summary>resumable 올리기의 자리를 연다. 파일은 Location 의 주소로 PUT 한다.</summary>
        public async Task<IResult> StartUpload(HttpContext ctx)
        {
            if (!Live(ctx)) return Error(401, "invalid_token");
            if (ctx.Request.Query["uploadType"] != "resumable") return Error(400, "uploadType=resumable 만 받습니다.");
            string name = "";
            try { name = (JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject)?["name"]?.GetValue<string>() ?? ""; }
            catch (Exception) { return Error(400, "badContent"); }
            string id = New();
            lock (_gate) _uploads[id] = name.Length > 0 ? name : "Untitled";
            var r = ctx.Request;
            ctx.Response.Headers.Location = $"{r.Scheme}://{r.Host}{r.PathBase}/google/upload/drive/v3/files?uploadType=resumable&upload_id={id}";
            return Results.Ok();
        }

        /// <summary>연 자리로 파일 본문을 받아 드라이브 파일로 둔다.</summary>
        public async Task<IResult> FinishUpload(HttpContext ctx)
        {
            string up = ctx.Request.Query["upload_id"].ToString();
            string? name;
            lock (_gate) _uploads.TryGetValue(up, out name);
            if (name == null) return Error(404, "notFound");
            var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            var file = new DriveFile(New()[..20], name, ms.ToArray());
            lock (_gate)
            {
                _uploads.Remove(up);
                _files[file.Id] = file;
            }
            return Results.Json(new Dictionary<string, object?>
            {
                ["kind"] = "drive#file", ["id"] = file.Id, ["name"] = file.Name, ["mimeType"] = "application/octet-stream",
            });
        }

        /// <summary>"링크를 가진 누구나 읽기" 권한을 붙인다.</summary>
        public async Task<IResult> Share(HttpContext ctx, string id)
        {
            if (!Live(ctx)) return Error(401, "invalid_token");
            JsonObject? p;
            try { p = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { return Error(400, "badContent"); }
            if (p?["role"]?.ToString() != "reader" || p?["type"]?.ToString() != "anyone") return Error(400, "role=reader, type=anyone 만 받습니다.");
            lock (_gate)
            {
                if (!_files.TryGetValue(id, out var f)) return Error(404, "notFound");
                f.Anyone = true;
            }
            return Results.Json(new Dictionary<string, object?>
            {
                ["kind"] = "drive#permission", ["id"] = "anyoneWithLink", ["type"] = "anyone", ["role"] = "reader",
            });
        }

        /// <summary>받기 링크: 나눈 파일만 누구에게나 내준다.</summary>
        public IResult Download(HttpContext ctx)
        {
            DriveFile? f;
            lock (_gate) _files.TryGetValue(ctx.Request.Query["id"].ToString(), out f);
            if (f == null) return Results.NotFound();
            if (!f.Anyone) return Results.StatusCode(403);
            return Results.File(f.Data, "application/octet-stream", f.Name);
        }
    }
}
