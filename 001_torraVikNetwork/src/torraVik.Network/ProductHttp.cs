/*
 * Builds the SocketsHttpHandler used for product HTTP traffic. The parameterless overload applies
 * the 30-second default connect timeout. Each call returns a new handler.
 */
using System.Net;
using System.Net.Http;

namespace torraVik.Network;

/// <summary>
/// 统一的 HTTP 处理器工厂：不使用 Cookie，走系统代理（带默认凭据），
/// 最多自动跟随 10 次重定向，不做自动解压，可指定连接超时。
/// </summary>
internal static class ProductHttp
{
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);

    public static SocketsHttpHandler CreateHandler() => CreateHandler(DefaultConnectTimeout);

    /// <summary>
    /// With decompression off, the body stream yields the bytes exactly as the server sent them.
    /// </summary>
    public static SocketsHttpHandler CreateHandler(TimeSpan connectTimeout) => new()
    {
        UseCookies = false,
        UseProxy = true,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
        Credentials = null,
        PreAuthenticate = false,
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 10,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = connectTimeout,
    };
}
