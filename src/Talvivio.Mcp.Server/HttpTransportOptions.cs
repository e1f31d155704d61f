using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
namespace Talvivio.Mcp.Server;

public class HttpTransportOptions
{
    public string Host { get; set; }

    public int Port { get; set; }

    public string AuthToken { get; set; }

    public McpAuthorizer Authorize { get; set; }

    public X509Certificate2 Certificate { get; set; }

    public LogLevel FrameworkLogLevel { get; set; }

    public ILoggerProvider LoggerProvider { get; set; }

    public bool UsesTls()
    {
        return this.Certificate != null;
    }

    public bool ExigeAuth()
    {
        // Authentication is required when either a callback or a non-empty token is set. An empty
        // string token alone does not turn it on.
        return (this.Authorize != null) || !string.IsNullOrEmpty(this.AuthToken);
    }

    public HttpTransportOptions()
    {
        this.Host = "127.0.0.1";
        this.Port = 3000;
        this.AuthToken = null;
        this.Authorize = null;
        this.Certificate = null;
        this.FrameworkLogLevel = LogLevel.Warning;
        this.LoggerProvider = null;
    }

    public HttpTransportOptions(int puerto)
        : this()
    {
        this.Port = puerto;
    }

    public HttpTransportOptions(string host, int puerto)
        : this()
    {
        // A null or blank host keeps the default 127.0.0.1. The port is stored as given, with no
        // range check.
        if (!string.IsNullOrWhiteSpace(host))
        {
            this.Host = host;
        }
        this.Port = puerto;
    }

    public string Url()
    {
        return this.Esquema() + "://" + this.HostEnUrl() + ":" + this.Port;
    }

    /// <summary>
    /// The host as a URL writes it: an IPv6 address such as ::1 goes between brackets.
    /// </summary>
    public string HostEnUrl()
    {
        string h = this.Host ?? "";
        return h.Contains(':') && !h.StartsWith('[') ? "[" + h + "]" : h;
    }

    private string Esquema()
    {
        return this.UsesTls() ? "https" : "http";
    }

    public bool EscuchaEnTodo()
    {
        string h = (this.Host ?? "").Trim();
        return (h == "0.0.0.0") || (h == "::") || (h == "[::]") || (h == "*") || (h == "+");
    }

    public bool SoloLoopback()
    {
        string h = (this.Host ?? "").Trim();
        if ((h == "127.0.0.1") || (h == "::1") || (h == "[::1]"))
        {
            return true;
        }
        return string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase);
    }

    public string UrlDeEnlace()
    {
        return this.EscuchaEnTodo() ? (this.Esquema() + "://*:" + this.Port) : this.Url();
    }
}
