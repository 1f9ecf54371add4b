using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// A WebView2 page on the private host https://caltator-video.invalid/: the page and every byte
/// it loads are answered here, nothing reaches the network. The composition control is used so the
/// picture renders inside WPF (RenderTargetBitmap captures it). All surfaces share one browser
/// environment whose data folder sits beside the other local state.
/// </summary>
public abstract class WebSurface : Grid, IDisposable
{
    internal const string Origin = "https://caltator-video.invalid";
    private static Task<CoreWebView2Environment>? environment;
    private readonly WebView2CompositionControl view = new() { DefaultBackgroundColor = System.Drawing.Color.Black };
    private Task? started;
    protected bool Disposed { get; private set; }

    protected WebSurface()
    {
        Background = Brushes.Black;
        Children.Add(view);
    }

    /// <summary>The HTML answered for the page address.</summary>
    protected abstract string Page { get; }

    /// <summary>A message the page posted; only called while the surface is alive.</summary>
    protected abstract void Received(JsonObject message);

    /// <summary>Answers a request for the private host other than the page; null gives 404.</summary>
    protected virtual Task<CoreWebView2WebResourceResponse?> Serve(CoreWebView2WebResourceRequest request, CoreWebView2Environment environment) =>
        Task.FromResult<CoreWebView2WebResourceResponse?>(null);

    /// <summary>
    /// Creates the browser and loads the page once; a missing runtime surfaces as
    /// WebView2RuntimeNotFoundException.
    /// </summary>
    protected Task Start(CancellationToken token) => (started ??= Initialize()).WaitAsync(token);

    private async Task Initialize()
    {
        environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(MediaToolStorage.Root, "WebView2"),
            new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
        await view.EnsureCoreWebView2Async(await environment);
        ObjectDisposedException.ThrowIf(Disposed, this);
        var core = view.CoreWebView2;
        var settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = settings.AreDevToolsEnabled = settings.IsStatusBarEnabled = settings.IsZoomControlEnabled = settings.AreBrowserAcceleratorKeysEnabled = false;
        core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += Requested;
        core.WebMessageReceived += (_, e) => { if (!Disposed && JsonNode.Parse(e.WebMessageAsJson) is JsonObject message) Received(message); };
        core.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal);
        core.NewWindowRequested += (_, e) => e.Handled = true;
        // Camera and microphone are granted to this page only; it asks for them only when
        // publishing a live stream.
        core.PermissionRequested += (_, e) => e.State = e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal)
            && e.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
        core.Navigate(Origin + "/");
        if (!await loaded.Task) throw new IOException("Страница плеера не загрузилась.");
    }

    private async void Requested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2Deferral? deferral = null;
        try
        {
            var environment = view.CoreWebView2.Environment;
            if (new Uri(e.Request.Uri).AbsolutePath == "/")
            {
                e.Response = environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(Page)), 200, "OK", "Content-Type: text/html; charset=utf-8");
                return;
            }
            deferral = e.GetDeferral();
            var response = Disposed ? null : await Serve(e.Request, environment);
            if (!Disposed) e.Response = response ?? environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
        // The control may be gone while a request waits; the browser then simply sees no answer.
        catch (Exception) { }
        finally { try { deferral?.Complete(); } catch (Exception) { } }
    }

    /// <summary>Runs script on the page once it is loaded; failures of a closing page are ignored.</summary>
    protected async Task Script(string code)
    {
        if (Disposed || started is not { IsCompletedSuccessfully: true }) return;
        try { await view.CoreWebView2.ExecuteScriptAsync(code); }
        catch (Exception) when (Disposed || view.CoreWebView2 is null) { }
    }

    /// <summary>A value written as a script literal.</summary>
    protected static string Literal<T>(T value) => JsonSerializer.Serialize(value);

    public virtual void Dispose()
    {
        if (Disposed) return;
        Disposed = true;
        view.Dispose();
    }
}
