/*
 * Wraps the HTTP calls a proxy client makes to its backend: login, loading the SK5 node list and
 * plan, requesting an encrypted connection credential, heartbeats, closing sessions and looking up
 * the exit IP. Several calls post a form-encoded body carrying the user token and parse a JSON
 * envelope whose "code" must be 200, throwing InvalidOperationException or
 * Sk5RealNameRequiredException otherwise. Responses that carry a "client_config" or plan
 * information refresh the instance state LastClientConfig and LastSk5Plan, so later calls such as
 * the heartbeat interval fallback read what earlier calls stored. Some requests share one static
 * HttpClient, while others build a fresh client per call, either with proxying disabled or routed
 * through a local SOCKS5 port.
 */
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using TorroVio.Models;

namespace TorroVio.Services;

public class ApiService
{
    /// <summary>
    /// Shared by every ApiService instance and configured once in the static constructor, so its
    /// Accept and User-Agent headers apply to all requests sent through it.
    /// </summary>
    private static readonly HttpClient _http;

    /// <summary>
    /// Set by the plan summary, credential and heartbeat calls; cleared to null when the plan
    /// summary reports no usable plan.
    /// </summary>
    public Sk5PlanInfo? LastSk5Plan { get; private set; }
    /// <summary>
    /// Once any config-bearing response is handled this is non-null and normalized, with every
    /// interval at least 1.
    /// </summary>
    public Sk5ClientConfig? LastClientConfig { get; private set; }

    static ApiService()
    {
        // The timeout covers each whole request on this shared client; callers that need a
        // different timeout build their own client instead.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(AppConfig.HttpTimeoutSeconds) };
        _http.DefaultRequestHeaders.Accept.Clear();
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);
    }

    /// <summary>
    /// Returns a LoginResponse for every outcome except transport failures: an empty or non-JSON
    /// body, a JSON syntax error and a non-200 result all become LoginResponse values instead of
    /// exceptions.
    /// </summary>
    public async Task<LoginResponse?> LoginAsync(string user, string pass)
    {
        AppLogger.Info($"Login request user={user}, url={AppConfig.LoginUrl}");
        var body = new Dictionary<string, string>
        {
            ["username"] = user,
            ["password"] = pass,
        };
        using var content = new FormUrlEncodedContent(body);
        var response = await _http.PostAsync(AppConfig.LoginUrl, content);
        // Leading whitespace is trimmed so the '{' / '[' check below still accepts a JSON body
        // that starts with blank lines.
        var json = (await response.Content.ReadAsStringAsync()).TrimStart();
        AppLogger.Info($"Login response http={(int)response.StatusCode}, length={json.Length}");
        if (string.IsNullOrWhiteSpace(json))
            return new LoginResponse { Code = 500, Message = "登录接口没有返回内容" };
        // A body that does not look like JSON is reported without parsing, with a separate message
        // when the endpoint answered 404.
        if (!json.StartsWith("{") && !json.StartsWith("["))
            return new LoginResponse
            {
                Code = 500,
                Message = response.StatusCode == HttpStatusCode.NotFound
                    ? "登录接口地址不存在，请检查本地网站目录是否已更新"
                    : "登录接口返回的不是JSON，请检查网站PHP错误"
            };

        try
        {
            var root = JsonNode.Parse(json);
            // Success is accepted if either "status" or "code" equals 200; for example status 0
            // with code 200 takes the success path, and a missing field counts as 0.
            var loginStatus = root?["status"]?.GetValue<int?>() ?? 0;
            var loginCode = root?["code"]?.GetValue<int?>() ?? 0;
            // On failure only the error fields are copied from the node tree instead of
            // deserializing the whole body.
            if (loginStatus != 200 && loginCode != 200)
            {
                return new LoginResponse
                {
                    Status = loginStatus,
                    Code = loginCode,
                    Info = root?["info"]?.GetValue<string>(),
                    Msg = root?["msg"]?.GetValue<string>(),
                    Message = root?["message"]?.GetValue<string>()
                };
            }

            // Full deserialization happens only once the body is known to report success.
            return JsonSerializer.Deserialize<LoginResponse>(json);
        }
        catch (JsonException)
        {
            return new LoginResponse { Code = 500, Message = "登录接口JSON格式错误" };
        }
    }

    /// <summary>
    /// Throws when "code" is not 200, including when it is missing, because a null code also
    /// compares unequal to 200.
    /// </summary>
    public async Task<(List<Area> Areas, Sk5PlanInfo? Plan)> GetSk5AreasAsync(string token, CancellationToken cancellationToken)
    {
        AppLogger.Info($"Load SK5 nodes url={AppConfig.Sk5NodesUrl}");
        var body = new Dictionary<string, string> { ["token"] = token };
        using var content = new FormUrlEncodedContent(body);
        using var response = await _http.PostAsync(AppConfig.Sk5NodesUrl, content, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        AppLogger.Info($"SK5 nodes response http={(int)response.StatusCode}, length={json.Length}");
        var root = JsonNode.Parse(json);
        var code = root?["code"]?.GetValue<int?>();
        if (code != 200)
            throw new InvalidOperationException(root?["message"]?.GetValue<string>() ?? "线路列表获取失败");

        // A missing "nodes" array yields an empty list rather than an error, so the caller gets
        // zero areas.
        var nodes = root?["data"]?["nodes"] is { } nodesNode
            ? JsonSerializer.Deserialize<List<Sk5Node>>(nodesNode.ToJsonString()) ?? []
            : [];
        var plan = root?["data"]?["plan"] is { } planNode
            ? JsonSerializer.Deserialize<Sk5PlanInfo>(planNode.ToJsonString())
            : null;
        // Runs even when "client_config" is absent; UpdateClientConfig then keeps the previous
        // config.
        UpdateClientConfig(root?["data"]);
        AppLogger.Info($"SK5 nodes parsed count={nodes.Count}");
        var areas = nodes.Select(sk5 =>
        {
            // Keeps only positive, distinct collapse ids, falling back to the node's own id; for
            // example [0, 5, 5, 7] becomes [5, 7], and null with Id 12 becomes [12].
            var collapseIds = sk5.CollapseNodeIds?.Where(id => id > 0).Distinct().ToList() ?? [];
            if (collapseIds.Count == 0 && sk5.Id > 0)
                collapseIds.Add(sk5.Id);
            return new Area
            {
                NodeId = sk5.Id,
                Pname = string.IsNullOrWhiteSpace(sk5.ProvinceCode) ? "线路" : sk5.ProvinceCode,
                Name = sk5.RegionName,
                RegionName = sk5.RegionName,
                ProvinceCode = sk5.ProvinceCode,
                CityName = sk5.CityName,
                Sk5Host = sk5.Host,
                Sk5Port = sk5.Port,
                IpType = sk5.IpType <= 0 ? 1 : sk5.IpType,
                SupplierId = sk5.SupplierId,
                CollapseGroup = sk5.CollapseGroup,
                CollapseNodeIds = collapseIds,
                CollapseCount = sk5.CollapseCount <= 0 ? collapseIds.Count : sk5.CollapseCount,
                Address = sk5.Id.ToString(),
                Status = "1",
                Hybrid = "0"
            };
        }).ToList();
        // The plan is only returned here; LastSk5Plan is not updated by this call.
        return (areas, plan);
    }

    /// <summary>
    /// Probes every area concurrently, capped at the configured concurrency, and writes each result
    /// into area.Ping in place; cancelling the token stops the loop with
    /// OperationCanceledException.
    /// </summary>
    public static async Task MeasureAreaLatenciesAsync(IEnumerable<Area> areas, CancellationToken cancellationToken)
    {
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = AppConfig.Sk5LatencyProbeConcurrency,
            CancellationToken = cancellationToken
        };

        await Parallel.ForEachAsync(areas, options, async (area, token) =>
        {
            area.Ping = await MeasureTcpLatencyAsync(area.Sk5Host, area.Sk5Port, token);
        });
    }

    /// <summary>
    /// Returns the TCP connect time in milliseconds, or 0 when the host or port is invalid, the
    /// connect fails, or it exceeds 1500 ms.
    /// </summary>
    private static async Task<int> MeasureTcpLatencyAsync(string host, int port, CancellationToken cancellationToken)
    {
        // A port outside 1..65535 or an empty host is rejected without opening a socket.
        if (string.IsNullOrWhiteSpace(host) || port is <= 0 or > 65535)
            return 0;

        try
        {
            using var client = new TcpClient();
            // The linked source adds a 1500 ms per-probe limit while still honouring the caller's
            // cancellation.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromMilliseconds(1500));
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, cts.Token);
            sw.Stop();
            // Clamped to at least 1 so a successful sub-millisecond connect is never mistaken for
            // the 0 that means failure.
            return Math.Max(1, (int)sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return 0;
        }
        catch (SocketException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Never throws: a non-200 code, a missing limit or any exception yields 0.
    /// </summary>
    public async Task<int> GetSk5UserBandwidthLimitAsync(string token)
    {
        try
        {
            AppLogger.Info($"Load user bandwidth limit url={AppConfig.Sk5UserLimitUrl}");
            var body = new Dictionary<string, string> { ["token"] = token };
            using var content = new FormUrlEncodedContent(body);
            var response = await _http.PostAsync(AppConfig.Sk5UserLimitUrl, content);
            var json = await response.Content.ReadAsStringAsync();
            var root = JsonNode.Parse(json);
            var code = root?["code"]?.GetValue<int?>();
            if (code != 200)
                return 0;
            var limit = root?["data"]?["bandwidth_limit_kbps"]?.GetValue<int?>() ?? 0;
            AppLogger.Info($"User bandwidth limit={limit} Kbps");
            return limit;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Load user bandwidth limit failed", ex);
            return 0;
        }
    }

    /// <summary>
    /// Sent through PostDirectAsync, so it bypasses any proxy; a plan with no expiry or a
    /// non-positive device count is treated as no plan and clears LastSk5Plan.
    /// </summary>
    public async Task<Sk5PlanInfo?> GetSk5PlanSummaryAsync(string token)
    {
        AppLogger.Info($"Load SK5 plan summary url={AppConfig.Sk5PlanSummaryUrl}");
        var body = new Dictionary<string, string> { ["token"] = token };
        using var content = new FormUrlEncodedContent(body);
        // PostAsync buffers the response body by default, so the content can still be read after
        // PostDirectAsync disposes its client.
        var json = await (await PostDirectAsync(AppConfig.Sk5PlanSummaryUrl, content)).Content.ReadAsStringAsync();
        var root = JsonNode.Parse(json);
        var code = root?["code"]?.GetValue<int?>();
        if (code != 200)
            throw new InvalidOperationException(root?["message"]?.GetValue<string>() ?? "套餐状态获取失败");

        var plan = root?["data"]?["sk5_plan"] is { } planNode
            ? JsonSerializer.Deserialize<Sk5PlanInfo>(planNode.ToJsonString())
            : null;
        // The client config is refreshed before the plan check, so it updates even when the result
        // is null.
        UpdateClientConfig(root?["data"]);
        if (plan is null || string.IsNullOrWhiteSpace(plan.ExpireAt) || plan.DeviceCount <= 0)
        {
            LastSk5Plan = null;
            return null;
        }

        LastSk5Plan = plan;
        return plan;
    }

    /// <summary>
    /// Creates a one-off RSA-2048 key pair, sends the public key with device details, and decrypts
    /// the returned credential: the server's AES key is unwrapped with the private key and then
    /// opens the AES-GCM ciphertext.
    /// </summary>
    public async Task<Sk5CredentialPayload?> RequestSk5CredentialAsync(int nodeId, string token, string clientId)
    {
        AppLogger.Info($"Request SK5 credential nodeId={nodeId}, clientId={clientId}, url={AppConfig.Sk5ServerApiUrl}");
        // A new key per call means each response can only be decrypted by this call's in-memory
        // private key, which is disposed when the method returns.
        using var rsa = RSA.Create(2048);
        var publicKeyPem = rsa.ExportSubjectPublicKeyInfoPem();
        var body = new Dictionary<string, string>
        {
            ["token"] = token,
            ["node_id"] = nodeId.ToString(),
            ["client_id"] = clientId,
            ["client_mac"] = GetPrimaryMacAddress(),
            ["client_device_id"] = clientId,
            ["client_name"] = DeviceIdentityService.DeviceName,
            ["client_machine_name"] = DeviceIdentityService.MachineName,
            ["client_user_name"] = DeviceIdentityService.UserName,
            ["client_platform"] = "windows",
            ["client_app_version"] = GetAppVersion(),
            ["client_os_version"] = Environment.OSVersion.VersionString,
            ["client_public_key"] = publicKeyPem,
        };
        using var content = new FormUrlEncodedContent(body);
        using var response = await _http.PostAsync(AppConfig.Sk5ServerApiUrl, content);
        var json = await response.Content.ReadAsStringAsync();
        AppLogger.Info($"SK5 credential response http={(int)response.StatusCode}, length={json.Length}");
        var root = JsonNode.Parse(json);
        var code = root?["code"]?.GetValue<int?>();
        if (code != 200)
        {
            var apiMessage = root?["message"]?.GetValue<string>() ?? "连接账号获取失败";
            // Messages matching the real-name markers raise a distinct exception type so callers
            // can handle that case separately.
            if (IsRealNameRequiredMessage(apiMessage))
                throw new Sk5RealNameRequiredException(apiMessage);
            throw new InvalidOperationException(apiMessage);
        }
        var packet = root?["data"] is { } dataNode
            ? JsonSerializer.Deserialize<Sk5CredentialPacket>(dataNode.ToJsonString())
            : null;
        // A missing "data" object is reported as a format error before any decryption is
        // attempted.
        if (packet is null)
            throw new InvalidOperationException("连接账号返回格式错误");

        // Decrypt throws a CryptographicException if the wrapped key was not made for this public
        // key or OAEP-SHA1 padding does not match; it is not caught here.
        var aesKey = rsa.Decrypt(Convert.FromBase64String(packet.Packet.EncryptedKey), RSAEncryptionPadding.OaepSHA1);
        var nonce = Convert.FromBase64String(packet.Packet.Nonce);
        var tag = Convert.FromBase64String(packet.Packet.Tag);
        var cipher = Convert.FromBase64String(packet.Packet.Ciphertext);
        // GCM adds no padding, so the plaintext has exactly the ciphertext's length.
        var plain = new byte[cipher.Length];
        // The tag size is taken from the received tag, so the server decides it within the sizes
        // AesGcm allows.
        using var aes = new AesGcm(aesKey, tag.Length);
        // Decryption also checks the tag and throws if nonce, ciphertext or tag do not match, so
        // altered data never reaches deserialization.
        aes.Decrypt(nonce, cipher, tag, plain);
        var payload = JsonSerializer.Deserialize<Sk5CredentialPayload>(plain) ?? throw new InvalidOperationException("连接账号解析结果无效");
        // An empty session id inside the encrypted payload falls back to the one sent alongside
        // the packet.
        if (string.IsNullOrWhiteSpace(payload.SessionId))
            payload.SessionId = packet.SessionId;
        // Config priority is the encrypted payload, then the outer packet, then whatever was
        // stored before, always normalized.
        LastClientConfig = NormalizeClientConfig(payload.ClientConfig ?? packet.ClientConfig ?? LastClientConfig);
        // The plan comes from the payload when present; otherwise a minimal plan is built from the
        // outer expiry; if neither exists LastSk5Plan stays as it was.
        if (payload.UserPlan is not null)
        {
            LastSk5Plan = payload.UserPlan;
        }
        else if (!string.IsNullOrWhiteSpace(packet.PlanExpireAt))
        {
            LastSk5Plan = new Sk5PlanInfo
            {
                PlanName = "动态IP套餐",
                ExpireAt = packet.PlanExpireAt
            };
        }
        AppLogger.Info($"SK5 credential decrypted session={payload.SessionId}, node={payload.Node.Id}, host={payload.Node.Host}:{payload.Node.Port}, limit={payload.Node.BandwidthLimitKbps}");
        return payload;
    }

    /// <summary>
    /// Returns the first interface that is up, not loopback or tunnel, and has a non-empty hardware
    /// address, as colon-separated uppercase hex such as "00:1A:2B:3C:4D:5E"; the result depends on
    /// the OS enumeration order.
    /// </summary>
    private static string GetPrimaryMacAddress()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length == 0)
                    continue;
                return string.Join(":", bytes.Select(b => b.ToString("X2")));
            }
        }
        catch
        {
        }
        // Reached when no interface qualifies or enumeration throws, so callers always receive a
        // string.
        return "";
    }

    private static string GetAppVersion()
    {
        return AppConfig.Version;
    }

    /// <summary>
    /// Optional fields are added only when supplied, so an empty host, IP or location is omitted
    /// rather than sent blank.
    /// </summary>
    public async Task<Sk5HeartbeatResult> HeartbeatSk5Async(string token, string clientId, string sessionId, int? nodeId = null, string? nodeHost = null, string? exitIp = null, string? exitLocation = null)
    {
        AppLogger.Info($"SK5 heartbeat request session={sessionId}, clientId={clientId}, url={AppConfig.Sk5HeartbeatUrl}");
        var body = new Dictionary<string, string>
        {
            ["token"] = token,
            ["client_id"] = clientId,
            ["session_id"] = sessionId,
            ["client_app_version"] = GetAppVersion(),
        };
        if (nodeId.HasValue)
            body["node_id"] = nodeId.Value.ToString();
        if (!string.IsNullOrWhiteSpace(nodeHost))
            body["node_host"] = nodeHost;
        // The exit IP is sent under two keys, and the location below likewise.
        if (!string.IsNullOrWhiteSpace(exitIp))
        {
            body["client_ip"] = exitIp;
            body["exit_ip"] = exitIp;
        }
        if (!string.IsNullOrWhiteSpace(exitLocation))
        {
            body["client_location"] = exitLocation;
            body["exit_location"] = exitLocation;
        }
        using var content = new FormUrlEncodedContent(body);
        // Goes through PostDirectAsync, so the heartbeat is never sent through a configured proxy.
        using var response = await SendHeartbeatAsync(content);
        var json = await response.Content.ReadAsStringAsync();
        AppLogger.Info($"SK5 heartbeat response session={sessionId}, http={(int)response.StatusCode}, length={json.Length}, body={ShortLog(json)}");
        var root = JsonNode.Parse(json);
        var code = root?["code"]?.GetValue<int?>();
        if (code != 200)
        {
            var message = root?["message"]?.GetValue<string>() ?? "连接状态检测失败";
            AppLogger.Error($"SK5 heartbeat business failed session={sessionId}, message={message}");
            if (IsRealNameRequiredMessage(message))
                throw new Sk5RealNameRequiredException(message);
            throw new InvalidOperationException(message);
        }

        var planExpireAt = root?["data"]?["plan_expire_at"]?.GetValue<string>();
        // Runs before the interval is read, so the fallback below uses any interval delivered in
        // this same response, and LastClientConfig is non-null from here on.
        UpdateClientConfig(root?["data"]);
        // Server value first, then the stored heartbeat interval; the result is clamped below so a
        // server value of 0 or less becomes 1 second.
        var nextHeartbeatAfter = root?["data"]?["next_heartbeat_after"]?.GetValue<int?>()
                                 ?? LastClientConfig?.HeartbeatInterval ?? AppConfig.Sk5HeartbeatIntervalSeconds;
        if (!string.IsNullOrWhiteSpace(planExpireAt))
        {
            // Only the expiry is updated; an existing plan keeps its other fields, and a missing
            // plan is created with a default name.
            LastSk5Plan ??= new Sk5PlanInfo { PlanName = "动态IP套餐" };
            LastSk5Plan.ExpireAt = planExpireAt;
        }
        AppLogger.Info($"SK5 heartbeat ok session={sessionId}, planExpireAt={planExpireAt ?? ""}, nextHeartbeatAfter={nextHeartbeatAfter}");
        return new Sk5HeartbeatResult
        {
            PlanExpireAt = planExpireAt,
            NextHeartbeatAfter = Math.Max(1, nextHeartbeatAfter)
        };
    }

    private static async Task<HttpResponseMessage> SendHeartbeatAsync(HttpContent content)
    {
        return await PostDirectAsync(AppConfig.Sk5HeartbeatUrl, content);
    }

    /// <summary>
    /// Builds a new handler per request with proxying disabled and pooling turned off, so each call
    /// opens its own direct connection; timeoutSeconds overrides the configured default.
    /// </summary>
    private static async Task<HttpResponseMessage> PostDirectAsync(string url, HttpContent content, int? timeoutSeconds = null)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.Zero,
            PooledConnectionIdleTimeout = TimeSpan.Zero
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds ?? AppConfig.HttpTimeoutSeconds) };
        client.DefaultRequestHeaders.Accept.Clear();
        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);
        // The client and handler are disposed when this returns, and the caller owns the returned
        // response.
        return await client.PostAsync(url, content);
    }

    /// <summary>
    /// Escapes CR and LF so the text stays on one log line and cuts it to maxLength; a
    /// 1500-character body logs its first 1200 characters followed by "...".
    /// </summary>
    private static string ShortLog(string? text, int maxLength = 1200)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        text = text.Replace("\r", "\\r").Replace("\n", "\\n");
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }

    /// <summary>
    /// A missing "client_config" keeps the previous config, which is then normalized, so
    /// LastClientConfig always ends up non-null.
    /// </summary>
    private void UpdateClientConfig(JsonNode? data)
    {
        var config = data?["client_config"] is { } node
            ? JsonSerializer.Deserialize<Sk5ClientConfig>(node.ToJsonString())
            : null;
        config ??= LastClientConfig;
        LastClientConfig = NormalizeClientConfig(config);
    }

    /// <summary>
    /// Each interval is forced to at least 1 second, and a null config takes every value from the
    /// AppConfig defaults; for example a heartbeat interval of 0 becomes 1.
    /// </summary>
    private static Sk5ClientConfig NormalizeClientConfig(Sk5ClientConfig? config)
    {
        return new Sk5ClientConfig
        {
            HeartbeatInterval = Math.Max(1, config?.HeartbeatInterval ?? AppConfig.Sk5HeartbeatIntervalSeconds),
            PlanCheckInterval = Math.Max(1, config?.PlanCheckInterval ?? AppConfig.Sk5PlanCheckIntervalSeconds),
            DefaultDialInterval = Math.Max(1, config?.DefaultDialInterval ?? AppConfig.DefaultDialIntervalSeconds)
        };
    }

    /// <summary>
    /// Case-insensitive substring test for either of two markers; null or blank messages never
    /// match.
    /// </summary>
    private static bool IsRealNameRequiredMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        return message.Contains("实名", StringComparison.OrdinalIgnoreCase)
            || message.Contains("real", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Never throws: up to three attempts with a 5-second timeout each, success requiring both an
    /// HTTP 2xx status and code 200, and a final error log if all attempts fail.
    /// </summary>
    public async Task CloseSk5SessionAsync(string token, string clientId, string sessionId)
    {
        string lastMessage = "";
        Exception? lastException = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var body = new Dictionary<string, string>
                {
                    ["token"] = token,
                    ["client_id"] = clientId,
                    ["session_id"] = sessionId,
                };
                using var content = new FormUrlEncodedContent(body);
                using var response = await PostDirectAsync(AppConfig.Sk5CloseUrl, content, 5);
                var json = await response.Content.ReadAsStringAsync();
                var root = JsonNode.Parse(json);
                // A missing code becomes 0, so such a response counts as a failure.
                var code = root?["code"]?.GetValue<int?>() ?? 0;
                if (response.IsSuccessStatusCode && code == 200)
                {
                    AppLogger.Info($"SK5 close session={sessionId}, attempt={attempt}, http={(int)response.StatusCode}, body={ShortLog(json)}");
                    return;
                }
                // Without a server message, the log carries the HTTP status and code instead.
                lastMessage = root?["message"]?.GetValue<string>() ?? $"http={(int)response.StatusCode}, code={code}";
                AppLogger.Error($"SK5 close session business failed session={sessionId}, attempt={attempt}/3, message={lastMessage}");
            }
            catch (Exception ex)
            {
                lastException = ex;
                lastMessage = ex.Message;
                AppLogger.Error($"SK5 close session failed session={sessionId}, attempt={attempt}/3", ex);
            }

            // Back-off grows with the attempt number: 1 second after the first failure, 2 seconds
            // after the second, and no wait after the last.
            if (attempt < 3)
                await Task.Delay(TimeSpan.FromSeconds(attempt));
        }

        AppLogger.Error($"SK5 close session failed after retries session={sessionId}, message={lastMessage}", lastException);
    }

    /// <summary>
    /// Reads an array of provinces, each holding an "areas" array; areas without an address or IP
    /// are skipped, and any parse error returns the areas collected so far.
    /// </summary>
    private static List<Area> ParseAreas(string json)
    {
        var list = new List<Area>();
        try
        {
            var root = JsonNode.Parse(json);
            if (root?["data"] is not JsonArray data) return list;

            foreach (var province in data)
            {
                // A province without a name is grouped under a default label.
                var pname = province?["name"]?.GetValue<string>() ?? "其他";
                if (province?["areas"] is not JsonArray areas) continue;
                foreach (var a in areas)
                {
                    var item = new Area
                    {
                        Pname = pname,
                        Name = a?["name"]?.GetValue<string>(),
                        Address = a?["address"]?.GetValue<string>() ?? a?["ip"]?.GetValue<string>(),
                        Status = a?["status"]?.GetValue<int>() == 1 ? "1" : "0",
                        Hybrid = a?["hybrid"],
                        Ping = a?["ping"]?.GetValue<int>() ?? 0
                    };
                    if (!string.IsNullOrEmpty(item.Address))
                        list.Add(item);
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Returns the first item of the banner list, or null when the list is empty or the download or
    /// parse fails.
    /// </summary>
    public async Task<AdvItem?> GetAdvAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(AppConfig.BannerJsonUrl);
            var list = JsonSerializer.Deserialize<List<AdvItem>>(json);
            return list?.Count > 0 ? list[0] : null;
        }
        catch { return null; }
    }

    /// <summary>获取当前出口 IP 和地区归属（支持代理）</summary>
    public async Task<IpInfoItem> GetIpInfoDetailAsync(int? socksPort = null)
    {
        // Any failure, including a timeout or proxy error, is returned as an IpInfoItem with Error
        // set instead of being thrown.
        try
        {
            // With a positive port the lookup goes through the local SOCKS5 listener, so the
            // reported IP is the proxy's exit; otherwise proxying is disabled and the direct
            // address is reported.
            var handler = new SocketsHttpHandler
            {
                UseProxy = socksPort.HasValue && socksPort.Value > 0,
                Proxy = socksPort.HasValue && socksPort.Value > 0
                    ? new WebProxy($"socks5://127.0.0.1:{socksPort.Value}")
                    : null,
                PooledConnectionLifetime = TimeSpan.Zero,
                PooledConnectionIdleTimeout = TimeSpan.Zero
            };
            using var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(AppConfig.HttpTimeoutSeconds);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);

            var json = await client.GetStringAsync(AppConfig.IpInfoUrl);
            var root = JsonNode.Parse(json);
            // Field fallbacks: "ip" then "query" for the address, "location" then "addr" then
            // "city" for the place, and "" when none exist.
            return new IpInfoItem
            {
                Ip = root?["ip"]?.GetValue<string>() ?? root?["query"]?.GetValue<string>() ?? "",
                Location = root?["location"]?.GetValue<string>() ?? root?["addr"]?.GetValue<string>() ?? root?["city"]?.GetValue<string>() ?? ""
            };
        }
        catch (Exception ex)
        {
            return new IpInfoItem { Error = ex.Message };
        }
    }

    public async Task<IpInfoItem> GetSk5IpInfoDetailAsync(int nodeId)
    {
        // A non-positive node id is rejected before any request.
        if (nodeId <= 0)
            return new IpInfoItem { Error = "线路ID为空" };

        try
        {
            // Parameters join with '&' if the configured URL already has a query string, otherwise
            // with '?'.
            var separator = AppConfig.IpInfoUrl.Contains('?') ? "&" : "?";
            // The millisecond timestamp makes every request URL distinct.
            var url = $"{AppConfig.IpInfoUrl}{separator}node_id={nodeId}&_t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            using var client = new HttpClient();
            // Uses a fixed 10-second timeout and default handler settings rather than the shared
            // client.
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);

            // A leading byte-order mark and surrounding whitespace are stripped before parsing.
            var json = (await client.GetStringAsync(url)).TrimStart('\uFEFF').Trim();
            var root = JsonNode.Parse(json);
            // A missing code is treated as success; on failure the "location" field, if present,
            // is used as the error text.
            var code = root?["code"]?.GetValue<int?>() ?? 200;
            if (code != 200)
            {
                return new IpInfoItem
                {
                    Error = root?["location"]?.GetValue<string>() ?? $"归属查询失败: {code}"
                };
            }

            var ip = root?["ip"]?.GetValue<string>() ?? root?["query"]?.GetValue<string>() ?? "";
            var location = root?["location"]?.GetValue<string>() ?? root?["addr"]?.GetValue<string>() ?? root?["city"]?.GetValue<string>() ?? "";
            // A response without any IP is an error even when a location is present.
            if (string.IsNullOrWhiteSpace(ip))
            {
                return new IpInfoItem
                {
                    Error = "后端未返回IP"
                };
            }

            return new IpInfoItem
            {
                Ip = ip,
                Location = location
            };
        }
        catch (Exception ex)
        {
            return new IpInfoItem { Error = ex.Message };
        }
    }

    /// <summary>优先显示 IP + 地区。</summary>
    public async Task<string> GetIpInfoAsync(int? socksPort = null)
    {
        // Formats the lookup for display: IP and location joined by two spaces, either one alone,
        // or a failure text carrying the error when the lookup reports failure.
        var info = await GetIpInfoDetailAsync(socksPort);
        if (!info.Success) return "获取失败: " + info.Error;
        if (!string.IsNullOrEmpty(info.Ip) && !string.IsNullOrEmpty(info.Location))
            return info.Ip + "  " + info.Location;
        if (!string.IsNullOrEmpty(info.Ip)) return info.Ip;
        if (!string.IsNullOrEmpty(info.Location)) return info.Location;
        return "获取失败";
    }
}
