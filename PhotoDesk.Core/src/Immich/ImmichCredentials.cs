/*
 * IsEmpty needs both secrets blank, while CanSync needs an access token, since an API key alone is
 * not enough. The exception keeps the HTTP status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PhotoDesk.Core.Immich;

public sealed record ImmichCredentials(string? AccessToken, string? ApiKey)
{
    public bool IsEmpty => string.IsNullOrEmpty(AccessToken) && string.IsNullOrEmpty(ApiKey);

    public bool CanSync => !string.IsNullOrEmpty(AccessToken);
}

public sealed class ImmichApiException : Exception
{
    public ImmichApiException(HttpStatusCode status, string message) : base(message) => Status = status;
    public HttpStatusCode Status { get; }
}
