/*
 * Hosts a WebView2 that serves the notebook's pages from the local wwwroot folder under a virtual
 * HTTPS host, answering other HTTP and HTTPS requests with 403 unless they hit one sync endpoint
 * read from a file. Setup runs once the form is shown: a per-user profile, request, navigation and
 * permission filters, an injected desktop.js, then navigation to index.html. Messages from that
 * page resize the window, open a support mail link, trigger voice typing through
 * WindowsVoiceTyping, or save JSON backups via a save dialog, posting status strings back for the
 * last two.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PriraRio.HaruNotebook;

internal sealed class NotebookWindow : Form
{
  private const string ContactMail = "mailto:support@haru-notebook.example";
  private const string Host = "notebook.haru.example";
  /// <summary>
  /// Set in StartAsync before the request filter is registered, so the 403 handler can rely on it.
  /// </summary>
  private CoreWebView2Environment? environment;
  private readonly WebView2 view = new() { Dock = DockStyle.Fill };
  private readonly string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");

  internal NotebookWindow()
  {
    Text = "하루수첩";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    StartPosition = FormStartPosition.CenterScreen;
    Size = new Size(1200, 820);
    MinimumSize = new Size(580, 480);
    BackColor = Color.FromArgb(245, 245, 239);
    view.DefaultBackgroundColor = BackColor;
    Controls.Add(view);
    // StartAsync catches its own exceptions, so this async lambda does not surface errors from
    // setup.
    Shown += async (_, _) => await StartAsync();
  }

  private async Task StartAsync()
  {
    try
    {
      var profile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PriraRio", "HaruNotebook", "Profile");
      environment = await CoreWebView2Environment.CreateAsync(userDataFolder: profile);
      await view.EnsureCoreWebView2Async(environment);
      var core = view.CoreWebView2;
      // Deny keeps pages from other origins from loading the mapped files, while pages on Host
      // itself still can.
      core.SetVirtualHostNameToFolderMapping(Host, assets, CoreWebView2HostResourceAccessKind.Deny);
      RestrictToLocalContent(core);
      core.NavigationStarting += (_, e) =>
      {
        // Cancels anything that is not an absolute HTTPS URL on Host: a plain HTTP URL to Host
        // fails on scheme, and an HTTPS URL elsewhere fails on host.
        e.Cancel = !Uri.TryCreate(e.Uri, UriKind.Absolute, out var candidate) ||
          candidate.Scheme != Uri.UriSchemeHttps || candidate.Host != Host;
      };
      core.NewWindowRequested += (_, e) => e.Handled = true;
      core.WebMessageReceived += OnWebMessage;
      // The script runs in every new document, so its body checks the origin and top frame before
      // setting the flags and running desktop.js; the version string has three parts.
      await core.AddScriptToExecuteOnDocumentCreatedAsync("if (location.origin === 'https://" + Host +
        "' && window === window.top) { window.haruWindows = true; window.haruWindowsVersion = '" +
        typeof(NotebookWindow).Assembly.GetName().Version!.ToString(3) + "'; " +
        File.ReadAllText(Path.Combine(assets, "desktop.js")) + " }");
      core.Navigate("https://" + Host + "/index.html");
    }
    catch (WebView2RuntimeNotFoundException)
    {
      MessageBox.Show(this, "Microsoft Edge WebView2 Runtime을 설치한 뒤 하루수첩을 다시 열어 주세요.",
        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
      Close();
    }
    catch (Exception error)
    {
      if (IsDisposed) return;
      MessageBox.Show(this, "하루수첩을 열 수 없습니다.\n" + error.Message, Text,
        MessageBoxButtons.OK, MessageBoxIcon.Error);
      Close();
    }
  }

  private void RestrictToLocalContent(CoreWebView2 core)
  {
    // A missing file throws, which StartAsync's catch reports; unparsable text leaves syncEndpoint
    // null, so no request counts as sync.
    Uri.TryCreate(File.ReadAllText(Path.Combine(assets, "sync-endpoint.txt")).Trim(),
      UriKind.Absolute, out var syncEndpoint);
    core.Settings.AreHostObjectsAllowed = false;
    core.Settings.IsWebMessageEnabled = true;
    core.Settings.IsStatusBarEnabled = false;
    core.PermissionRequested += (_, e) =>
      e.State = CoreWebView2PermissionState.Deny;
    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
    core.WebResourceRequested += (_, e) =>
    {
      if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) ||
        (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
      var local = uri.Scheme == Uri.UriSchemeHttps && uri.Host == Host;
      var sync = uri.Scheme == Uri.UriSchemeHttps && uri == syncEndpoint;
      if (!local && !sync)
      {
        // Leaving e.Response unset lets local and sync requests load normally.
        e.Response = environment!.CreateWebResourceResponse(null, 403, "Forbidden", "");
      }
    };
  }

  private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
  {
    // GetLeftPart drops the query and fragment, so index.html with any query string still
    // qualifies.
    if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) ||
      source.GetLeftPart(UriPartial.Path) != "https://" + Host + "/index.html") return;
    var message = e.TryGetWebMessageAsString();
    if (message.StartsWith("planner-height:", StringComparison.Ordinal))
    {
      if (WindowState == FormWindowState.Normal &&
        int.TryParse(message.Substring("planner-height:".Length), out var height) && height is > 0 and < 32768)
      {
        var area = Screen.FromControl(this).WorkingArea;
        // Adds the window chrome (Height minus ClientSize.Height) to the page's height, then
        // clamps between MinimumSize.Height and the working area; height 700 with 40 px chrome
        // gives 740.
        var target = Math.Min(area.Height, Math.Max(MinimumSize.Height, height + Height - ClientSize.Height));
        // Shifts the top up just enough to keep the bottom on screen, never above the working
        // area: Top 400, bottom 1040, target 740 gives 300.
        var top = Math.Max(area.Top, Math.Min(Top, area.Bottom - target));
        if (target != Height || top != Top) SetBounds(Left, top, Width, target);
      }
      return;
    }
    if (message.StartsWith("open-external:", StringComparison.Ordinal))
    {
      var url = message.Substring("open-external:".Length);
      // Only mailto links to ContactMail that carry a query are opened.
      if (url.StartsWith(ContactMail + "?", StringComparison.Ordinal))
      {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception)
        {
          MessageBox.Show(this, "기본 메일 앱을 열 수 없습니다.\n" +
            ContactMail.Substring(7) + " 주소로 메일을 보내 주세요.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
      }
      return;
    }
    if (message == "start-voice-typing")
    {
      if (!ContainsFocus || !WindowsVoiceTyping.Open(Handle))
      {
        view.CoreWebView2.PostWebMessageAsString("voice-typing-unavailable");
      }
      return;
    }
    // Backups are recognised by a literal JSON prefix, so other spacing or property order is
    // ignored.
    var diaryOnly = message.StartsWith("{\"format\":\"haru-diary-backup\"", StringComparison.Ordinal);
    var fullBackup = message.StartsWith("{\"format\":\"harugyeol-backup\"", StringComparison.Ordinal);
    if (!diaryOnly && !fullBackup) return;
    // Lets the message handler return before the modal dialog opens; the window may close
    // meanwhile.
    await Task.Yield();
    if (IsDisposed) return;
    var result = "backup-canceled";
    string? temporary = null;
    try
    {
      using var dialog = new SaveFileDialog
      {
        FileName = (diaryOnly ? "하루수첩_일기백업_" : "하루수첩_백업_") +
          DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".json",
        Filter = "하루수첩 백업 (*.json)|*.json",
        DefaultExt = "json",
        AddExtension = true,
        RestoreDirectory = true
      };
      if (dialog.ShowDialog(this) == DialogResult.OK)
      {
        // Writing beside the target keeps Replace or Move within one folder.
        temporary = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, Path.GetRandomFileName());
        File.WriteAllText(temporary, message);
        if (File.Exists(dialog.FileName)) File.Replace(temporary, dialog.FileName, null);
        else File.Move(temporary, dialog.FileName);
        // Cleared so the finally block deletes only a leftover temporary file.
        temporary = null;
        result = "backup-saved";
      }
    }
    catch (IOException)
    {
      result = "backup-error";
    }
    catch (UnauthorizedAccessException)
    {
      result = "backup-error";
    }
    finally
    {
      if (temporary is not null)
      {
        try { File.Delete(temporary); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
      }
    }
    if (!IsDisposed) view.CoreWebView2.PostWebMessageAsString(result);
  }
}

/// <summary>
/// Sends a fixed four-record input sequence, only when the given window is in the foreground.
/// </summary>
internal static class WindowsVoiceTyping
{
  [DllImport("user32.dll")]
  private static extern nint GetForegroundWindow();

  [DllImport("user32.dll")]
  private static extern uint SendInput(uint count, Input[] inputs, int size);

  internal static bool Open(nint notebook)
  {
    if (GetForegroundWindow() != notebook) return false;
    var inputs = new[]
    {
      new Input { Type = 1, Key = 0x5B, Flags = 0x0001 },
      new Input { Type = 1, Key = 0x48 },
      new Input { Type = 1, Key = 0x48, Flags = 0x0002 },
      new Input { Type = 1, Key = 0x5B, Flags = 0x0003 }
    };
    // True only if SendInput reports all four records inserted.
    return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
  }

  [StructLayout(LayoutKind.Explicit, Size = 40)]
  private struct Input
  {
    [FieldOffset(0)] public uint Type;
    [FieldOffset(8)] public ushort Key;
    [FieldOffset(12)] public uint Flags;
  }
}
