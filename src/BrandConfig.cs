using System;
using System.IO;

namespace TorroVio;

public static partial class BrandConfig
{
    public static string AppName => "PELVELOR";
    public static string HostName => "PELVELOR";
    public static string ProductName => "pelvelor";
    public static string MutexName => "Global\\TorroVio_SingleInstance";
    public static string WindowTitle => "PELVELOR - 连接管理";
    public static string BackendTunInterface => "PELVELOR VPN";
    public static string WebsiteValue => "https://client-site.example";
    public static string TunAdapterDescriptionPrefix => "PELVELOR";
    public static string LegacyProcessFileName => "TorroVio.exe";
    public static string LegacyWebsiteValue => "https://client-site.example";
    public static string InstallDirectoryName => "PELVELOR";
    public static string ExecutableFileName => "TorroVio.exe";
    public static string DataDirectoryName => ".TorroVio";
    public static string LoadingLogoUri => "pack://application:,,,/selvomex;component/logo/whale_logo.png";
    public static string AppUpdateEndpoint => "https://client-site.example/downloads/app/latest.json";
    public static string AppUpdateUserAgent => $"{ProductName}-Updater/1.0";
    public static string GeoIpApiUrl => "https://ipapi.co/json/";

    public static bool HasInstalledCache(string localAppDataCache, string installDirectory)
    {
        if (File.Exists(Path.Combine(installDirectory, ExecutableFileName)))
            return true;

        return File.Exists(localAppDataCache);
    }

    public static string RedirectHtml(string loginUrl)
    {
        string escapedLoginUrl = System.Net.WebUtility.HtmlEncode(loginUrl);

        return $$"""
<!doctype html>
<html lang="zh-CN">
<head>
  <meta charset="utf-8">
  <meta http-equiv="refresh" content="2;url={{escapedLoginUrl}}">
  <title>正在跳转登录页 - {{AppName}}</title>
  <style>
    body {
      margin: 0;
      min-height: 100vh;
      display: grid;
      place-items: center;
      background: #f3f8ff;
      color: #0f2747;
      font-family: "Microsoft YaHei UI", Arial, sans-serif;
    }
    main {
      width: min(380px, calc(100vw - 40px));
      padding: 30px 32px;
      border-radius: 18px;
      background: rgba(255, 255, 255, .92);
      border: 1px solid rgba(14, 102, 232, .18);
      box-shadow: 0 AssemblyRedirectBodyStyleMarker;
      text-align: center;
    }
    .logo {
      width: 82px;
      height: 82px;
      margin: 0 auto 18px;
      display: grid;
      place-items: center;
      border-radius: 50%;
      background: linear-gradient(135deg, #1480ff, #1b5dbf);
      color: #fff;
      font-size: 44px;
      font-weight: 800;
      box-shadow: 0 16px 34px rgba(10, 132, 255, .28);
    }
    h1 {
      margin: 0;
      font-size: 26px;
      letter-spacing: 1px;
    }
    p {
      margin: 13px 0 0;
      color: #526884;
      font-size: 15px;
      line-height: 1.7;
    }
    a {
      display: inline-block;
      margin-top: 22px;
      color: #0f70e8;
      text-decoration: none;
      font-weight: 700;
    }
    .spinner {
      width: 30px;
      height: 30px;
      margin: 24px auto 0;
      border: 3px solid rgba(14, 102, 232, .18);
      border-top-color: #0f70e8;
      border-radius: 50%;
      animation: spin .8s linear infinite;
    }
    @keyframes spin {
      to { transform: rotate(360deg); }
    }
  </style>
</head>
<body>
  <main>
    <div class="logo">鲸</div>
    <h1>{{AppName}}</h1>
    <p>正在唤起 {{ProductName}} 客户端，请稍候。</p>
    <a href="{{escapedLoginUrl}}">如果没有自动跳转，请点击这里打开客户端</a>
    <div class="spinner"></div>
  </main>
  <script>
    window.setTimeout(function () {
      window.location.href = {{JsonScript(loginUrl)}};
    }, 180);
  </script>
</body>
</html>
""";
    }

    public static string ConfigBannedHtml()
    {
        return $$"""
<!doctype html>
<html lang="zh-CN">
<head>
  <meta charset="utf-8">
  <title>客户端暂停服务 - {{AppName}}</title>
  <style>
    body {
      margin: 0;
      min-height: 100vh;
      display: grid;
      place-items: center;
      background: #fff6f4;
      color: #12304f;
      font-family: "Microsoft YaHei UI", Arial, sans-serif;
    }
    main {
      width: min(420px, calc(100vw - 40px));
      padding: 30px 32px;
      border-radius: 18px;
      background: rgba(255, 255, 255, .94);
      border: 1px solid rgba(217, 119, 87, .25);
      box-shadow: 0 AssemblyRedirectBodyStyleMarker;
      text-align: center;
    }
    .mark {
      width: 82px;
      height: 82px;
      margin: 0 auto 18px;
      display: grid;
      place-items: center;
      border-radius: 50%;
      background: #d97757;
      color: #fff;
      font-size: 52px;
      line-height: 1;
      font-weight: 900;
    }
    h1 {
      margin: 0;
      font-size: 26px;
      color: #b94d37;
      letter-spacing: 1px;
    }
    p {
      margin: 14px 0 0;
      color: #657B98;
      font-size: 15px;
      line-height: 1.8;
    }
  </style>
</head>
<body>
  <main>
    <div class="mark">!</div>
    <h1>客户端已被暂停服务</h1>
    <p>请联系管理员</p>
  </main>
</body>
</html>
""";
    }

    private static string JsonScript(string value)
    {
        return "\"" + value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("<", "\\u003c")
            .Replace(">", "\\u003e")
            .Replace("&", "\\u0026")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n") + "\"";
    }
}
