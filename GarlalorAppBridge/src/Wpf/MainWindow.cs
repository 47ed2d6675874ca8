using System.IO;
using System.Text.Json;
using System.Windows;
using Garlalor.App.Bridge;
using Garlalor.Core.Diagnostics;
using Garlalor.Core.Localization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Garlalor.App;

/// <summary>
/// The main window: a WebView2 showing the embedded web interface from the app's folder. Each web
/// message is a <see cref="BridgeRequest"/> for the window's one <see cref="CleaningBridge"/>; its
/// progress frames and final response go back as JSON web messages on the UI thread.
/// </summary>
public sealed class MainWindow : Window
{
    private const string Host = "garlalor.local";
    private readonly WebView2 _web = new();
    private readonly CleaningBridge _bridge = new();

    public MainWindow()
    {
        Title = "Garlalor";
        Width = 1100;
        Height = 760;
        Content = _web;
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            await _web.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            GarlalorLog.Error("app", "WebView2 başlatılamadı", ex);
            MessageBox.Show(Strings.Get("app.webview_missing", ex.Message), "Garlalor", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }

        var core = _web.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            CoreWebView2HostResourceAccessKind.Deny);
        core.WebMessageReceived += OnWebMessage;
        core.Navigate($"https://{Host}/index.html");
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        BridgeRequest? request;
        try { request = JsonSerializer.Deserialize<BridgeRequest>(e.WebMessageAsJson, BridgeResponse.Json); }
        catch (JsonException ex)
        {
            GarlalorLog.Warn("app", "Okunamayan mesaj atlandı: " + ex.Message);
            return;
        }
        if (request is null) return;

        // Progress may be reported from a worker thread; it is posted in order on the UI thread.
        var response = await _bridge.HandleAsync(request, progress =>
        {
            if (Dispatcher.CheckAccess()) Post(progress);
            else Dispatcher.BeginInvoke(() => Post(progress));
        });
        Post(response);
    }

    private void Post(BridgeResponse response) =>
        _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(response, BridgeResponse.Json));
}
