// Part of the backend stand-in (stubs/Backend): the portal pages shown in PortalWindow. Their buttons
// talk to the client through the WebView2 bridge (chrome.webview.postMessage), or plain fetch in a browser.
using System.Net;

static class Pages
{
    private const string Bridge = """
<script>
var pending = {};
window.__pcReceive = function (id, text) { var cb = pending[id]; delete pending[id]; if (cb) cb(JSON.parse(text)); };
function hasBridge() { return window.chrome && window.chrome.webview; }
function send(message) { if (hasBridge()) window.chrome.webview.postMessage(message); else show('客户端动作：' + message.action); }
function pcPost(url, data) {
  return new Promise(function (resolve) {
    var id = 'r' + Date.now() + Math.random();
    pending[id] = resolve;
    if (hasBridge()) window.chrome.webview.postMessage({ action: 'post', url: url, requestId: id, data: data });
    else fetch(url, { method: 'POST', body: new URLSearchParams(data) }).then(function (r) { return r.text(); }).then(function (t) { window.__pcReceive(id, t); });
  });
}
function show(text) { document.getElementById('result').textContent = text; }
</script>
""";

    private static string Layout(string title, string body) => $$"""
<!doctype html>
<html lang="zh-CN">
<head>
<meta charset="utf-8">
<title>{{WebUtility.HtmlEncode(title)}}</title>
<style>body{font-family:"Microsoft YaHei UI",Arial,sans-serif;background:#eff6ff;color:#1e293b;padding:28px}main{background:#fff;border-radius:16px;padding:24px;max-width:720px}button{margin:4px 8px 4px 0;padding:8px 16px;border:0;border-radius:8px;background:#2563eb;color:#fff;cursor:pointer}input{margin:4px 0 10px;padding:6px;width:260px;display:block}#result{margin-top:12px;color:#b91c1c}</style>
{{Bridge}}
</head>
<body><main><h2>{{WebUtility.HtmlEncode(title)}}</h2>
{{body}}
<div id="result"></div></main></body>
</html>
""";

    public static string UserCenter(string username, string plan, bool realName, string token)
    {
        var t = WebUtility.HtmlEncode(token);
        return Layout("用户中心", $$"""
<p>账号：{{WebUtility.HtmlEncode(username)}}</p>
<p>套餐：{{WebUtility.HtmlEncode(plan)}}</p>
<p>实名认证：{{(realName ? "已认证" : "未认证")}}</p>
<p><a href="sk5_buy.php?token={{t}}">购买套餐</a> · <a href="sk5_renew.php?token={{t}}">续费</a> · <a href="site_login.php?token={{t}}">实名认证</a></p>
<h3>客户端登录其他账号</h3>
<input id="account" placeholder="账号"><input id="password" type="password" placeholder="密码">
<button onclick="switchAccount()">登录并连接</button>
<p>
<button onclick="send({ action: 'sk5PlanChanged' })">刷新套餐并返回</button>
<button onclick="send({ action: 'openExternal', url: 'sk5_buy.php?token={{t}}' })">在浏览器中打开</button>
<button onclick="send({ action: 'openOfficialWebsite' })">官网</button>
<button onclick="send({ action: 'exitClient' })">退出客户端</button>
</p>
<script>
function switchAccount() {
  var account = document.getElementById('account').value, password = document.getElementById('password').value;
  pcPost('login.php', { username: account, password: password }).then(function (r) {
    if (r.code !== 200) { show(r.message || r.msg || '登录失败'); return; }
    send({ action: 'connect', account: account, password: password, expireAt: r.data.end_time || '' });
  });
}
</script>
""");
    }

    public static string Purchase(string title, string kind, string token)
    {
        return Layout(title, $$"""
<p>动态IP套餐 · 2台设备 · 30天 · ¥30</p>
<button onclick="order()">{{(kind == "buy" ? "立即购买" : "立即续费")}}</button>
<script>
function order() {
  pcPost('sk5_order_api.php', { token: '{{WebUtility.HtmlEncode(token)}}', kind: '{{kind}}', days: '30' }).then(function (r) {
    if (r.code === 200) send({ action: 'sk5PlanChanged' }); else show(r.message || r.msg);
  });
}
</script>
""");
    }

    public static string RealName(bool done, string token)
    {
        if (done)
            return Layout("实名认证", "<p>已完成实名认证。</p><button onclick=\"send({ action: 'sk5PlanChanged' })\">返回客户端</button>");
        return Layout("实名认证", $$"""
<input id="name" placeholder="真实姓名"><input id="idNumber" placeholder="18位身份证号">
<button onclick="submitRealName()">提交认证</button>
<script>
function submitRealName() {
  pcPost('real_name_api.php', { token: '{{WebUtility.HtmlEncode(token)}}', name: document.getElementById('name').value, id_number: document.getElementById('idNumber').value }).then(function (r) {
    if (r.code === 200) send({ action: 'sk5PlanChanged' }); else show(r.message || r.msg);
  });
}
</script>
""");
    }

    public static string ForgotPassword(string message)
    {
        return Layout("找回密码", $"""
<form method="post">
<input name="username" placeholder="账号"><input name="phone" placeholder="注册手机号"><input name="new_password" type="password" placeholder="新密码">
<button type="submit">重置密码</button>
</form>
<p>{WebUtility.HtmlEncode(message)}</p>
""");
    }

    public static string Expired() => Layout("登录已失效", "<p>登录已失效，请在客户端重新登录。</p>");
}
