// Stand-in for the status-code members that HttpRequestException gained after net48: the
// (message, inner, statusCode) constructor and StatusCode. In the program's namespace, so the
// existing lines bind to it unchanged.
using System.Net;

namespace TalvoFen.Windows;

internal sealed class HttpRequestException(string message, Exception? inner, HttpStatusCode? statusCode)
    : System.Net.Http.HttpRequestException(message, inner)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
}
