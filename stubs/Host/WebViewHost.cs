// Stand-in for the platform part of MAUI's BlazorWebView on a system MAUI does not support: a
// WebViewManager whose "web view" is a browser page served on loopback, its message channel a WebSocket.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace ElriRia.SensorTerminal.Host;

public sealed class WebViewHost : WebViewManager
{
    private const string NavigatePrefix = "__head:navigate:";

    /// <summary>
    /// Put in front of blazor.webview.js: gives it window.external over the WebSocket and starts
    /// Blazor (the host page loads it with autostart="false").
    /// </summary>
    private const string BridgeScript = """
        <script>
        (() => {
            const pending = [], listeners = [];
            const socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/');
            socket.onopen = () => pending.splice(0).forEach(m => socket.send(m));
            socket.onmessage = e => e.data.startsWith('__head:navigate:')
                ? location.href = e.data.slice(16)
                : listeners.forEach(l => l(e.data));
            window.external = {
                sendMessage: m => socket.readyState === WebSocket.OPEN ? socket.send(m) : pending.push(m),
                receiveMessage: l => listeners.push(l),
            };
            document.addEventListener('DOMContentLoaded', () => Blazor.start());
        })();
        </script>

        """;

    private readonly Uri _baseUri;
    private Channel<string>? _page;

    private WebViewHost(IServiceProvider services, Uri baseUri, IFileProvider files, string hostPage)
        : base(services, Microsoft.AspNetCore.Components.Dispatcher.CreateDefault(), baseUri, files, new JSComponentConfigurationStore(), hostPage)
    {
        _baseUri = baseUri;
    }

    /// <summary>
    /// Hosts the view's root components. The host page's folder (wwwroot) is the app's base: served
    /// from the output folder when it was published there, else from the build's static web assets.
    /// </summary>
    public static WebViewHost Create(IServiceProvider services, Uri baseUri, BlazorWebView view)
    {
        var hostPage = view.HostPage ?? "wwwroot/index.html";
        var root = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage)!);
        IFileProvider files = Directory.Exists(root) ? new PhysicalFileProvider(root) : new NullFileProvider();
        var host = new WebViewHost(services, baseUri, files, Path.GetFileName(hostPage));
        foreach (var component in view.RootComponents)
        {
            var parameters = ParameterView.FromDictionary(component.Parameters ?? new Dictionary<string, object?>());
            _ = host.Dispatcher.InvokeAsync(() => host.AddRootComponentAsync(component.ComponentType!, component.Selector!, parameters));
        }
        host.Navigate("/");
        return host;
    }

    /// <summary>
    /// A WebSocket request is the page's message channel (closed when the head stops); any other
    /// request is static content.
    /// </summary>
    public async Task ServeAsync(HttpContext context, CancellationToken stopping)
    {
        if (context.WebSockets.IsWebSocketRequest)
        {
            await AttachAsync(context, stopping);
            return;
        }

        var path = context.Request.Path.Value ?? "/";
        TryGetResponseContent(new Uri(_baseUri, path.TrimStart('/')).AbsoluteUri, !Path.HasExtension(path),
            out var status, out _, out var content, out var headers);
        context.Response.StatusCode = status;
        foreach (var (name, value) in headers) context.Response.Headers[name] = value;
        await using (content)
        {
            if (headers["Content-Type"].StartsWith("text/html"))
                await context.Response.WriteAsync(WithBridge(await new StreamReader(content).ReadToEndAsync()));
            else
                await content.CopyToAsync(context.Response.Body);
        }
    }

    private static string WithBridge(string html)
    {
        var at = html.IndexOf("_framework/blazor.webview.js", StringComparison.Ordinal);
        at = at < 0 ? -1 : html.LastIndexOf("<script", at, StringComparison.OrdinalIgnoreCase);
        return at < 0 ? html : html.Insert(at, BridgeScript);
    }

    /// <summary>
    /// One page at a time: a new page (a reload) takes the channel over from the previous one.
    /// </summary>
    private async Task AttachAsync(HttpContext context, CancellationToken stopping)
    {
        using var closing = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var page = Channel.CreateUnbounded<string>();
        Interlocked.Exchange(ref _page, page)?.Writer.TryComplete();
        var origin = context.Request.Headers.Origin.ToString();
        var pageUri = origin.Length > 0 ? new Uri(origin + "/") : _baseUri;
        var sending = SendAllAsync(socket, page.Reader);
        try
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, closing.Token);
                if (received.MessageType == WebSocketMessageType.Close || _page != page) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                MessageReceived(pageUri, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        Interlocked.CompareExchange(ref _page, null, page);
        page.Writer.TryComplete();
        await sending;
    }

    private static async Task SendAllAsync(WebSocket socket, ChannelReader<string> messages)
    {
        try
        {
            await foreach (var message in messages.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
    }

    protected override void SendMessage(string message) => _page?.Writer.TryWrite(message);

    /// <summary>A forced navigation: the page loads the address; the new page attaches by itself.</summary>
    protected override void NavigateCore(Uri absoluteUri) => _page?.Writer.TryWrite(NavigatePrefix + absoluteUri);
}
