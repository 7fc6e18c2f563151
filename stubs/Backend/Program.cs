// Stand-in for the TorroVio backend web site (pc_client, api, qqip and user pages): an in-memory
// ASP.NET minimal API for loopback runs and tests. Billing is not rebuilt: every purchase is refused,
// and only the test-only endpoints grant a plan. Real-name is a plain stand-in form.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var updateVersion = app.Configuration["update-version"];
var updateForce = string.Equals(app.Configuration["update-force"], "true", StringComparison.OrdinalIgnoreCase);

var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, User>();
var captchas = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, Session>();
users["demo"] = new User("demo", "demo123", "13800000000") { RealName = true };

const int ClosedNodePort = 9;
Node[] nodes =
[
    new(101, 0, "华东线路", "江苏", "南京", 2, "203.0.113.101"),
    new(201, 7, "华南线路", "广东", "广州", 2, "203.0.113.201"),
    new(202, 7, "华南线路", "广东", "深圳", 2, "203.0.113.202"),
    new(301, 0, "华北大区", "", "", 1, "203.0.113.31", ClosedNodePort)
];
var clientConfig = new { heartbeat_interval = 15, plan_check_interval = 30, default_dial_interval = 30 };

static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
static async Task<IFormCollection> FormAsync(HttpRequest request) =>
    request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
static IResult Fail(int code, string message) => Results.Json(new { code, status = code, message, msg = message });

User? Authorize(IFormCollection form) =>
    tokens.TryGetValue(form["token"].ToString(), out var user) ? user : null;

User? AuthorizeQuery(HttpRequest request) =>
    tokens.TryGetValue(request.Query["token"].ToString(), out var user) ? user : null;

object? PlanOf(User user) => user.HasPlan
    ? new { plan_name = user.PlanName, expire_at = user.PlanExpireAt!.Value.ToString("yyyy-MM-dd HH:mm:ss"), device_count = user.DeviceCount }
    : null;

object NodeJson(Node node, HttpRequest request) => new
{
    id = node.Id,
    node_code = $"N{node.Id}",
    ip_type = node.IpType,
    supplier_id = 1,
    collapse_group = node.CollapseGroup,
    collapse_node_ids = node.CollapseGroup > 0 ? nodes.Where(n => n.CollapseGroup == node.CollapseGroup).Select(n => n.Id).ToArray() : [node.Id],
    collapse_count = node.CollapseGroup > 0 ? nodes.Count(n => n.CollapseGroup == node.CollapseGroup) : 1,
    region_name = node.RegionName,
    province_code = node.ProvinceCode,
    city_name = node.CityName,
    host = request.Host.Host,
    port = node.Port ?? request.Host.Port ?? 80,
    max_sessions = 100,
    display_name = "",
    host_mask = "",
    bandwidth_limit_kbps = 0
};

app.MapPost("/pc_client/login.php", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    if (!users.TryGetValue(form["username"].ToString(), out var user) || user.Password != form["password"].ToString())
        return Fail(401, "账号或密码错误");

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    tokens[token] = user;
    return Results.Json(new
    {
        status = 200,
        code = 200,
        msg = "登录成功",
        data = new
        {
            token,
            home_url = $"{BaseUrl(request)}/pc_client/user_center.php?token={token}",
            user = user.Username,
            username = user.Username,
            conn_max = user.HasPlan ? user.DeviceCount : 0,
            end_time = user.HasPlan ? user.PlanExpireAt!.Value.ToString("yyyy-MM-dd") : null,
            tx = 0,
            type = 1
        }
    });
});

app.MapGet("/api/captcha.php", (HttpContext context) =>
{
    var sid = context.Request.Cookies["captcha_sid"];
    if (string.IsNullOrEmpty(sid))
    {
        sid = Guid.NewGuid().ToString("N");
        context.Response.Cookies.Append("captcha_sid", sid);
    }

    var code = Random.Shared.Next(1000, 10000).ToString();
    captchas[sid] = code;
    return Results.File(Png.Captcha(code), "image/png");
});

app.MapGet("/test-only/captcha-code", (HttpRequest request) =>
    captchas.TryGetValue(request.Cookies["captcha_sid"] ?? "", out var code) ? Results.Text(code) : Results.NotFound());

app.MapPost("/api/register.php", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    var username = form["username"].ToString().Trim();
    var password = form["password"].ToString();
    var phone = form["phone"].ToString().Trim();
    if (!captchas.TryRemove(request.Cookies["captcha_sid"] ?? "", out var expected) || expected != form["captcha"].ToString().Trim())
        return Fail(400, "图形验证码错误");
    if (!Regex.IsMatch(username, "^[a-zA-Z0-9_]{4,20}$"))
        return Fail(400, "账号需为4-20位字母、数字或下划线");
    if (string.IsNullOrEmpty(password) || password != form["confirmPassword"].ToString())
        return Fail(400, "密码为空或两次输入不一致");
    if (!Regex.IsMatch(phone, @"^1[3-9]\d{9}$"))
        return Fail(400, "手机号格式不正确");
    if (!users.TryAdd(username, new User(username, password, phone)))
        return Fail(409, "账号已存在");
    return Results.Json(new { code = 200, message = "注册成功" });
});

app.MapGet("/user/forgot_password.php", () => Results.Content(Pages.ForgotPassword(""), "text/html; charset=utf-8"));
app.MapPost("/user/forgot_password.php", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    var newPassword = form["new_password"].ToString();
    if (!users.TryGetValue(form["username"].ToString().Trim(), out var user) || user.Phone != form["phone"].ToString().Trim())
        return Results.Content(Pages.ForgotPassword("账号与手机号不匹配"), "text/html; charset=utf-8");
    if (string.IsNullOrEmpty(newPassword))
        return Results.Content(Pages.ForgotPassword("新密码不能为空"), "text/html; charset=utf-8");
    user.Password = newPassword;
    return Results.Content(Pages.ForgotPassword("密码已重置，请用新密码登录"), "text/html; charset=utf-8");
});

app.MapPost("/pc_client/accounts_detail_api.php", async (HttpRequest request) =>
{
    var user = Authorize(await FormAsync(request));
    if (user == null)
        return Fail(401, "登录已失效，请重新登录");
    return Results.Json(new { code = 200, data = new { username = user.Username, sk5_plan = PlanOf(user), client_config = clientConfig } });
});

app.MapPost("/pc_client/sk5_user_limit_api.php", async (HttpRequest request) =>
{
    var user = Authorize(await FormAsync(request));
    if (user == null)
        return Fail(401, "登录已失效，请重新登录");
    return Results.Json(new { code = 200, data = new { bandwidth_limit_kbps = user.HasPlan ? user.BandwidthLimitKbps : 0 } });
});

app.MapPost("/pc_client/sk5_nodes_api.php", async (HttpRequest request) =>
{
    var user = Authorize(await FormAsync(request));
    if (user == null)
        return Fail(401, "登录已失效，请重新登录");
    var listed = nodes.GroupBy(n => n.CollapseGroup > 0 ? -n.CollapseGroup : n.Id).Select(g => NodeJson(g.First(), request));
    return Results.Json(new { code = 200, data = new { nodes = listed, plan = PlanOf(user), client_config = clientConfig } });
});

app.MapPost("/pc_client/sk5_server_api.php", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    var user = Authorize(form);
    if (user == null)
        return Fail(401, "登录已失效，请重新登录");
    if (!user.HasPlan)
        return Fail(403, "当前账号没有可用套餐，请先购买套餐");
    if (!user.RealName)
        return Fail(403, "请先完成实名认证后再连接");
    var node = nodes.FirstOrDefault(n => n.Id.ToString() == form["node_id"].ToString());
    if (node == null)
        return Fail(404, "线路不存在或已下线");

    using var rsa = RSA.Create();
    try
    {
        rsa.ImportFromPem(form["client_public_key"].ToString());
    }
    catch (Exception)
    {
        return Fail(400, "客户端公钥无效");
    }

    var sessionId = Guid.NewGuid().ToString("N");
    sessions[sessionId] = new Session(user, form["client_id"].ToString());
    var payload = JsonSerializer.SerializeToUtf8Bytes(new
    {
        session_id = sessionId,
        username = $"sk5_{user.Username}_{sessionId[..8]}",
        password = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
        node = NodeJson(node, request),
        client_config = clientConfig,
        user_plan = PlanOf(user)
    });
    var key = RandomNumberGenerator.GetBytes(32);
    var nonce = RandomNumberGenerator.GetBytes(12);
    var tag = new byte[16];
    var cipher = new byte[payload.Length];
    using (var aes = new AesGcm(key, tag.Length))
        aes.Encrypt(nonce, payload, cipher, tag);

    return Results.Json(new
    {
        code = 200,
        data = new
        {
            session_id = sessionId,
            packet = new
            {
                alg = "RSA-OAEP-SHA1+AES-256-GCM",
                encrypted_key = Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA1)),
                nonce = Convert.ToBase64String(nonce),
                tag = Convert.ToBase64String(tag),
                ciphertext = Convert.ToBase64String(cipher)
            },
            client_config = clientConfig,
            plan_expire_at = user.PlanExpireAt!.Value.ToString("yyyy-MM-dd HH:mm:ss")
        }
    });
});

app.MapPost("/pc_client/sk5_session_heartbeat.php", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    var user = Authorize(form);
    if (user == null)
        return Fail(401, "登录已失效，请重新登录");
    if (!sessions.TryGetValue(form["session_id"].ToString(), out var session) || session.User != user || session.ClientId != form["client_id"].ToString())
        return Fail(404, "连接会话不存在或已关闭");
    if (!user.HasPlan)
        return Fail(403, "套餐已到期，请续费");
    return Results.Json(new
    {
        code = 200,
        data = new { plan_expire_at = user.PlanExpireAt!.Value.ToString("yyyy-MM-dd HH:mm:ss"), next_heartbeat_after = clientConfig.heartbeat_interval, client_config = clientConfig }
    });
});

app.MapPost("/pc_client/sk5_session_close.php", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    if (Authorize(form) == null)
        return Fail(401, "登录已失效，请重新登录");
    sessions.TryRemove(form["session_id"].ToString(), out _);
    return Results.Json(new { code = 200, message = "会话已关闭" });
});

app.MapGet("/qqip/index.php", (HttpContext context) =>
{
    var nodeId = context.Request.Query["node_id"].ToString();
    if (string.IsNullOrEmpty(nodeId))
        return Results.Json(new { code = 200, ip = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "", location = "本机网络" });
    var node = nodes.FirstOrDefault(n => n.Id.ToString() == nodeId);
    return node == null
        ? Results.Json(new { code = 404, location = "线路不存在" })
        : Results.Json(new { code = 200, ip = node.ExitIp, location = $"{node.ProvinceCode} {node.CityName}".Trim() is { Length: > 0 } place ? place : node.RegionName });
});

app.MapGet("/qqip/adv.json", (HttpRequest request) =>
    Results.Json(new[] { new { img = $"{BaseUrl(request)}/qqip/banner.png", url = $"{BaseUrl(request)}/user/forgot_password.php" } }));
app.MapGet("/qqip/banner.png", () => Results.File(Png.Banner(480, 120), "image/png"));

app.MapGet("/qqip/win-update.json", (HttpRequest request) => string.IsNullOrEmpty(updateVersion)
    ? Results.NotFound()
    : Results.Json(new { version = updateVersion, url = $"{BaseUrl(request)}/qqip/TorroVio-setup-{updateVersion}.exe", force = updateForce, notes = $"版本 {updateVersion} 更新说明：修复已知问题。" }));
app.MapGet("/qqip/TorroVio-setup-{version}.exe", (string version) => string.IsNullOrEmpty(updateVersion) || version != updateVersion
    ? Results.NotFound()
    : Results.File(Encoding.UTF8.GetBytes($"TorroVio installer stand-in {updateVersion}\n"), "application/octet-stream"));

app.MapGet("/pc_client/user_center.php", (HttpRequest request) => AuthorizeQuery(request) is { } user
    ? Results.Content(Pages.UserCenter(user.Username, PlanOf(user) == null ? "暂无套餐" : $"{user.PlanName}，到期 {user.PlanExpireAt:yyyy-MM-dd}", user.RealName, request.Query["token"]!), "text/html; charset=utf-8")
    : Results.Content(Pages.Expired(), "text/html; charset=utf-8"));
app.MapGet("/pc_client/sk5_buy.php", (HttpRequest request) => AuthorizeQuery(request) != null
    ? Results.Content(Pages.Purchase("购买套餐", "buy", request.Query["token"]!), "text/html; charset=utf-8")
    : Results.Content(Pages.Expired(), "text/html; charset=utf-8"));
app.MapGet("/pc_client/sk5_renew.php", (HttpRequest request) => AuthorizeQuery(request) != null
    ? Results.Content(Pages.Purchase("续费套餐", "renew", request.Query["token"]!), "text/html; charset=utf-8")
    : Results.Content(Pages.Expired(), "text/html; charset=utf-8"));
app.MapGet("/pc_client/site_login.php", (HttpRequest request) => AuthorizeQuery(request) is { } user
    ? Results.Content(Pages.RealName(user.RealName, request.Query["token"]!), "text/html; charset=utf-8")
    : Results.Content(Pages.Expired(), "text/html; charset=utf-8"));

app.MapPost("/pc_client/sk5_order_api.php", async (HttpRequest request) =>
    Authorize(await FormAsync(request)) == null
        ? Fail(401, "登录已失效，请重新登录")
        : Fail(402, "支付未开通：本地服务不收款，订单未完成"));

app.MapPost("/pc_client/real_name_api.php", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    var user = Authorize(form);
    if (user == null)
        return Fail(401, "登录已失效，请重新登录");
    if (form["name"].ToString().Trim().Length < 2 || !Regex.IsMatch(form["id_number"].ToString().Trim(), @"^\d{17}[\dXx]$"))
        return Fail(400, "请填写真实姓名和18位身份证号");
    user.RealName = true;
    return Results.Json(new { code = 200, msg = "实名认证已通过" });
});

app.MapPost("/test-only/grant-plan", async (HttpRequest request) =>
{
    var form = await FormAsync(request);
    if (!users.TryGetValue(form["username"].ToString(), out var user))
        return Fail(404, "账号不存在");
    user.PlanExpireAt = DateTime.Now.AddDays(int.TryParse(form["days"], out var days) ? days : 30);
    return Results.Json(new { code = 200, data = PlanOf(user) });
});

app.Run();

sealed class User(string username, string password, string phone)
{
    public string Username { get; } = username;
    public string Password { get; set; } = password;
    public string Phone { get; } = phone;
    public bool RealName { get; set; }
    public DateTime? PlanExpireAt { get; set; }
    public string PlanName => "动态IP套餐";
    public int DeviceCount => 2;
    public int BandwidthLimitKbps => 20480;
    public bool HasPlan => PlanExpireAt > DateTime.Now;
}

sealed record Node(int Id, int CollapseGroup, string RegionName, string ProvinceCode, string CityName, int IpType, string ExitIp, int? Port = null);

sealed record Session(User User, string ClientId);
