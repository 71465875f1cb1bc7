/*
 * Defines seams for downloading HTTP text, checking Authenticode signatures and protecting key
 * material, with HttpClientFetcher as the only concrete one.
 */
using System.Net.Http;

namespace SelveFen.Core.Abstractions;

public interface IHttpFetcher
{
    Task<string> GetStringAsync(string url, CancellationToken cancellationToken = default);
}

public sealed class HttpClientFetcher : IHttpFetcher
{
    /// <summary>
    /// One static client with a 30-second timeout is reused by every instance and every call.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Task<string> GetStringAsync(string url, CancellationToken cancellationToken = default) =>
        Shared.GetStringAsync(url, cancellationToken);
}

public enum AuthenticodeStatus { Valid, NotValid, Unknown }

public interface IAuthenticodeChecker
{
    AuthenticodeStatus Check(string filePath);
}

public interface IKeyProtector
{
    byte[] Protect(byte[] keyMaterial);

    byte[] Unprotect(byte[] protectedKeyMaterial);
}
