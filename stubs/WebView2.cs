// Stand-in for the Windows-only WebView2 runtime: renders nothing, keeps what the window hands it, lets a caller act as the page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
  public enum CoreWebView2HostResourceAccessKind { Deny }
  public enum CoreWebView2PermissionState { Default, Deny }
  public enum CoreWebView2WebResourceContext { All }

  public class WebView2RuntimeNotFoundException : Exception { }

  public class CoreWebView2Environment
  {
    public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null) =>
      Task.FromResult(new CoreWebView2Environment());

    /// <summary>
    /// Keeps only the status code and drops content, reason phrase and headers, unlike WebView2,
    /// which serves them.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode,
      string reasonPhrase, string headers) => new() { StatusCode = statusCode };
  }

  public class CoreWebView2Settings { public bool AreHostObjectsAllowed, IsWebMessageEnabled, IsStatusBarEnabled; }

  public class CoreWebView2
  {
    public readonly CoreWebView2Settings Settings = new();
    public string Source = "";
    public string? MappedHost, MappedFolder;
    public readonly List<string> Filters = new(), Scripts = new(), Posted = new();
    public EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
      CoreWebView2HostResourceAccessKind accessKind) => (MappedHost, MappedFolder) = (hostName, folderPath);

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
      Filters.Add(uri);

    public Task AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
      Scripts.Add(javaScript);
      return Task.CompletedTask;
    }

    public void Navigate(string uri)
    {
      // Raises NavigationStarting synchronously and sets Source at once, whereas WebView2 returns
      // before navigation begins.
      var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, e);
      if (!e.Cancel) Source = uri;
    }

    public void PostWebMessageAsString(string webMessageAsString) => Posted.Add(webMessageAsString);
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri = ""; public bool Cancel; }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled; }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State; }
  public class CoreWebView2WebResourceRequest { public string Uri = ""; }
  public class CoreWebView2WebResourceResponse { public int StatusCode; }

  public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
  {
    public readonly CoreWebView2WebResourceRequest Request = new();
    public CoreWebView2WebResourceResponse? Response;
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
  {
    public string Source = "", Message = "";
    public string TryGetWebMessageAsString() => Message;
  }
}

namespace Microsoft.Web.WebView2.WinForms
{
  public class WebView2 : Control
  {
    public CoreWebView2 CoreWebView2 = null!;
    public Color DefaultBackgroundColor;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
      // Creates the core at once and ignores the environment; WebView2 initializes asynchronously
      // and can fail without a runtime.
      CoreWebView2 ??= new();
      return Task.CompletedTask;
    }
  }
}
