/*
 * Drives the notebook window end to end. Each test hands a body to Run, which queues it onto one
 * shared background thread; that thread creates the window, waits for its WebView2 core, runs the
 * body inside Application.Run, and closes the window when the body finishes. Bodies act as the
 * page by raising the core's events through Raise, Send and Status. They then read back what the
 * window did from the core's recorded Source, Scripts, Filters and Posted. Dialogs are found
 * through Application.OpenForms and driven by clicking their buttons, with Poll doing all waiting
 * inside the message loop.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PriraRio.HaruNotebook.Tests;

// One class, so the tests run one by one: they share wwwroot.
public class WindowTests
{
  /// <summary>
  /// The address the window must load; Send uses it as the default Source, so messages count as
  /// coming from the page unless another origin is given.
  /// </summary>
  private const string Page = "https://notebook.haru.example/index.html";
  private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
  private static readonly string Assets = Path.Combine(Output, "wwwroot");

  [Fact]
  public void OpensTheLocalPageWithTheBridge() => Run(async (_, core) =>
  {
    Assert.Equal(Page, core.Source);
    // The host must map to the output's wwwroot, and Single fails unless exactly one
    // document-created script exists holding both the flag and the full text of desktop.js.
    Assert.Equal(("notebook.haru.example", Assets), (core.MappedHost, core.MappedFolder));
    Assert.Contains("window.haruWindows = true;", core.Scripts.Single());
    Assert.Contains(File.ReadAllText(Assets + "/desktop.js"), core.Scripts.Single());
  });

  [Fact]
  public void ClosesWithAMessageWhenDesktopJsIsMissing()
  {
    // Renaming desktop.js makes the window fail at startup; the finally block renames it back so
    // later tests sharing wwwroot still find it.
    File.Move(Assets + "/desktop.js", Assets + "/away.js");
    try
    {
      Run(async (window, _) =>
      {
        var closed = new TaskCompletionSource<bool>();
        window.FormClosed += (_, _) => closed.SetResult(true);
        Assert.StartsWith("하루수첩을 열 수 없습니다.", await MessageText());
        await closed.Task;
      });
    }
    finally { File.Move(Assets + "/away.js", Assets + "/desktop.js"); }
  }

  [Fact]
  public void ASecondLaunchHandsOverAndExits()
  {
    // Five seconds give the first instance time to start; the handover counts only if the second
    // exits with code 0 within 30 seconds while the first still runs.
    var exe = '"' + Path.Combine(Output, "HaruNotebook.exe") + '"';
    using var first = Process.Start("mono", exe);
    Thread.Sleep(5000);
    using var second = Process.Start("mono", exe);
    var handedOver = second.WaitForExit(30000) && second.ExitCode == 0 && !first.HasExited;
    // Killed before asserting so a failure doesn't leave the first instance running.
    first.Kill();
    Assert.True(handedOver);
  }

  [Fact]
  public void KeepsThePageToLocalContent()
  {
    // The endpoint written here is the one outside address whose requests the window must let
    // through; the file is rewritten afterward for the other tests.
    File.WriteAllText(Assets + "/sync-endpoint.txt", "https://sync.example/\n");
    try
    {
      Run(async (_, core) =>
      {
        // The stub sets Source only when Cancel stays false, so an unchanged Source shows the
        // window's handler canceled the navigation.
        core.Navigate("https://else.example/index.html");
        Assert.Equal(Page, core.Source);
        Assert.Equal("*", core.Filters.Single());
        // Status gives null when the handler leaves Response unset, letting the request through,
        // and 403 when it blocks it; plain http to the page's own host is blocked too.
        Assert.Equal(403, Status(core, "https://else.example/a.js"));
        Assert.Equal(403, Status(core, "http://notebook.haru.example/index.html"));
        Assert.Null(Status(core, Page));
        Assert.Null(Status(core, "https://sync.example/"));
        Assert.True(Raise(core.NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs()).Handled);
        var permission = Raise(core.PermissionRequested, new CoreWebView2PermissionRequestedEventArgs());
        Assert.Equal(CoreWebView2PermissionState.Deny, permission.State);
      });
    }
    finally { File.WriteAllText(Assets + "/sync-endpoint.txt", ""); }
  }

  [Fact]
  public void FitsTheWindowToThePlanner() => Run(async (window, core) =>
  {
    // With a 1040-pixel working area and a 39-pixel frame, a planner height of 700 gives a client
    // height of min(700, 1001) = 700.
    var frame = window.Height - window.ClientSize.Height;
    Send(core, "planner-height:700");
    Assert.Equal(Math.Min(700, Screen.FromControl(window).WorkingArea.Height - frame), window.ClientSize.Height);
    var height = window.Height;
    // A height that isn't a number must leave the window unchanged.
    Send(core, "planner-height:tall");
    Assert.Equal(height, window.Height);
  });

  [Fact]
  public void GivesTheAddressWhenNoMailAppOpens() => Run(async (_, core) =>
  {
    // Started before anything is sent, so its polling can run inside the modal loop of a box shown
    // during Send, find it and close it.
    var text = MessageText();
    var path = Environment.GetEnvironmentVariable("PATH");
    // Without xdg-open on the path, Mono can't open mailto:.
    Environment.SetEnvironmentVariable("PATH", "");
    Send(core, "open-external:https://else.example/");
    Send(core, "open-external:mailto:support@haru-notebook.example");
    // Neither the https link nor the plain mailto may have shown a box by now; only the mailto
    // with a query must show one, with the address followed by a space on its own line.
    var dropped = !text.IsCompleted;
    Send(core, "open-external:mailto:support@haru-notebook.example?subject=x");
    Environment.SetEnvironmentVariable("PATH", path);
    Assert.True(dropped);
    Assert.Contains("\nsupport@haru-notebook.example ", await text);
  });

  [Fact]
  public void AnswersVoiceTypingUnavailableWithoutTheFocus() => Run(async (window, core) =>
  {
    using var elsewhere = new Form();
    elsewhere.Show();
    elsewhere.Activate();
    // Waits until the notebook window no longer holds the focus, failing after ten seconds.
    await Poll(() => window.ContainsFocus ? null : elsewhere);
    Send(core, "start-voice-typing");
    Assert.Equal("voice-typing-unavailable", core.Posted.Single());
  });

  [Fact]
  public void SavesABackupThroughTheDialog() => Run(async (_, core) =>
  {
    var file = Path.GetTempPath() + Path.GetRandomFileName() + ".json";
    const string diary = "{\"format\":\"haru-diary-backup\"}", full = "{\"format\":\"harugyeol-backup\"}";
    Assert.Equal("backup-saved", await Save(core, diary, "하루수첩_일기백업_", file));
    Assert.Equal(diary, File.ReadAllText(file));
    // Saving to the same file again brings up the replace prompt that Save answers.
    Assert.Equal("backup-saved", await Save(core, full, "하루수첩_백업_", file));
    Assert.Equal(full, File.ReadAllText(file));
    File.Delete(file);
    Assert.Equal("backup-canceled", await Save(core, full, "하루수첩_백업_", null));
    // A backup from another origin and one whose text differs only in spacing must open no dialog,
    // leaving Posted at the three answers above.
    Send(core, full, "https://else.example/index.html");
    Send(core, "{\"format\": \"harugyeol-backup\"}");
    await Task.Delay(500);
    Assert.Null(Dialog());
    Assert.Equal(3, core.Posted.Count);
  });

  // Mono's WinForms posts awaits to the first thread that used it, so all windows run on one.
  private static readonly BlockingCollection<Action> Loops = new();

  /// <summary>
  /// One background thread drains Loops for the process's lifetime, so each queued window runs to
  /// its end before the next starts.
  /// </summary>
  static WindowTests() =>
    new Thread(() => { foreach (var loop in Loops.GetConsumingEnumerable()) loop(); }) { IsBackground = true }.Start();

  // Runs the window as NotebookApp creates it, in a message loop, with the test in it.
  private static void Run(Func<NotebookWindow, CoreWebView2, Task> test)
  {
    Task? run = null;
    using var ended = new ManualResetEventSlim();
    Loops.Add(() =>
    {
      var window = new NotebookWindow();
      run = Test();
      // Closing the window when the test ends, passed or failed, lets Application.Run return; the
      // disposed check covers a window that already closed itself.
      run.ContinueWith(_ => { if (!window.IsDisposed) window.Close(); }, TaskContinuationOptions.ExecuteSynchronously);
      Application.Run(window);
      ended.Set();
      // Assumes the WebView2 is the window's first control; the body starts only once its core
      // exists.
      async Task Test() => await test(window, await Poll(() => ((WebView2)window.Controls[0]).CoreWebView2));
    });
    ended.Wait();
    // If the window closed first, run is unfinished and this fails; otherwise GetResult rethrows
    // the test's own exception.
    Assert.True(run?.IsCompleted, "The window closed before the test ended.");
    run!.GetAwaiter().GetResult();
  }

  // Waits in the message loop, ten seconds at most.
  private static async Task<T> Poll<T>(Func<T?> probe) where T : class
  {
    // 200 tries, 50 ms apart, make the ten seconds; the probe runs before the first delay, so a
    // ready value returns at once.
    for (var i = 0; i < 200; i++, await Task.Delay(50)) if (probe() is { } found) return found;
    throw new TimeoutException();
  }

  /// <summary>
  /// Any open form other than the notebook window and besides counts as a dialog; Save passes its
  /// save dialog to find the prompt on top of it.
  /// </summary>
  private static Form? Dialog(Form? besides = null) =>
    Application.OpenForms.Cast<Form>().FirstOrDefault(form => form is not NotebookWindow && form != besides);

  private static void Click(Form form, string button) =>
    form.Controls.OfType<Button>().Single(control => control.Text == button).PerformClick();

  // Waits for a message box, closes it and returns its text, which Mono keeps in msgbox_text.
  private static async Task<string> MessageText()
  {
    var box = await Poll(() => Dialog());
    box.Close();
    return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
  }

  // Acts as the page.
  private static T Raise<T>(EventHandler<T>? handler, T args)
  {
    // The sender is null, and an event the window never subscribed to throws here.
    handler!(null, args);
    return args;
  }

  private static void Send(CoreWebView2 core, string message, string source = Page) =>
    Raise(core.WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs { Source = source, Message = message });

  private static int? Status(CoreWebView2 core, string uri) =>
    Raise(core.WebResourceRequested, new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = uri } }).Response?.StatusCode;

  // Answers the save dialog with the file, or Cancel, and returns the window's answer.
  private static async Task<string> Save(CoreWebView2 core, string backup, string proposed, string? file)
  {
    // Counting Posted first makes the last Poll wait for a new answer, not an earlier one.
    var answers = core.Posted.Count;
    Send(core, backup);
    var dialog = await Poll(() => Dialog());
    var name = dialog.Controls.OfType<ComboBox>().Single(box => box.Text.StartsWith(proposed));
    if (file is not null) name.Text = file;
    // Mono asks before it replaces a file.
    var replace = file is not null && File.Exists(file) ? Confirm() : Task.CompletedTask;
    Click(dialog, file is null ? "Cancel" : "Save");
    await replace;
    return await Poll(() => core.Posted.Count > answers ? core.Posted.Last() : null);

    async Task Confirm() => Click(await Poll(() => Dialog(dialog)), "OK");
  }
}
