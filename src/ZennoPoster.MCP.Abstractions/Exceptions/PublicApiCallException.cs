using System.Net;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.DTOs;

namespace CyneRex.AI.MCP.ZennoPoster.Abstractions.Exceptions;

/// <summary>
/// A non-success answer from ZennoPoster.PublicApi: its status code and error envelope.
/// </summary>
public class PublicApiCallException : Exception
{
    public PublicApiCallException(HttpStatusCode statusCode, ApiError error)
        : base($"ZennoPoster.PublicApi returned {(int)statusCode}: {error.Message ?? error.Error}")
    {
        StatusCode = statusCode;
        Error = error;
    }

    public HttpStatusCode StatusCode { get; }

    public ApiError Error { get; }
}
