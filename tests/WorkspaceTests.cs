/*
 * Runs the Soltator assembly's entry point on its own STA thread, with XDG_DATA_HOME pointed at a
 * fresh temp path, then finds the main form through Application.OpenForms. Until polls a condition
 * every 100 ms, and On runs calls on the window's UI thread. Each test drives the page through the
 * WebView2 classes and checks the program's guards, its retry button and its address label.
 * Dispose closes every window, waits for the thread and removes the temp path, which may be a file
 * or a folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Soltator.Tests;

/// <summary>Runs the program from its entry point; the stand-in plays the page.</summary>
public sealed class WorkspaceTests : IDisposable
{
    /// <summary>
    /// Only a name: nothing is created here, so the program or a test decides whether it becomes a
    /// folder or a file.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private Thread program;
    private Form window;

    private CoreWebView2 Shell => Until(() => Part<WebView2>().CoreWebView2);

    private void Start()
    {
        // Set before the program starts, so its profile lands under this path, as
        // home/Soltator/WorkspaceProfile shows.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // Invoking with null arguments works only while the entry point takes no parameters.
        program = new(() => Assembly.Load("Soltator").EntryPoint.Invoke(null, null));
        // WinForms needs a single-threaded apartment for its message loop.
        program.SetApartmentState(ApartmentState.STA);
        program.Start();
        window = Until(() => Windows("Soltator").FirstOrDefault());
    }

    private static Form[] Windows(string title) => Application.OpenForms.Cast<Form>().Where(f => f.Text == title).ToArray();

    private static T Until<T>(Func<T> found)
    {
        // 300 tries at 100 ms give up after about 30 s; a default result, such as false or null,
        // counts as not yet found.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            try { if (found() is T value && !value.Equals(default(T))) return value; }
            catch (InvalidOperationException) { } // OpenForms changed
        throw new TimeoutException();
    }

    /// <summary>
    /// Marshals to the thread that owns window; after the pop-up test reassigns window, calls go to
    /// the child form instead.
    /// </summary>
    private T On<T>(Func<T> act) => (T)window.Invoke(act);

    private void On(Action act) => window.Invoke(act);

    /// <summary>
    /// Single throws InvalidOperationException on zero or several matches, which Until swallows, so
    /// polling continues until exactly one exists.
    /// </summary>
    private T Part<T>() => window.Controls.OfType<T>().Single();

    public void Dispose()
    {
        // BeginInvoke queues the close without blocking on the UI thread, and Join then waits up
        // to 30 s for the loop to end.
        foreach (Form form in Windows("Soltator")) form.BeginInvoke(new Action(form.Close));
        program.Join(30000);
        // EngineFailureShowsTheErrorAndTheRetryBar turns home into a file, so both kinds are
        // removed.
        if (File.Exists(home)) File.Delete(home);
        else Directory.Delete(home, true);
    }

    [Fact]
    public void StartOpensThePortalInItsOwnProfile()
    {
        Start();
        Assert.False(Shell.Settings.AreHostObjectsAllowed || Shell.Settings.IsWebMessageEnabled);
        Assert.True(Directory.Exists(Path.Combine(home, "Soltator", "WorkspaceProfile")));
        Until(() => Part<Button>().Visible);
        Assert.False(Part<Label>().Visible);
    }

    [Fact]
    public void RetryNavigatesAgainAndASuccessHidesTheBar()
    {
        Start();
        Until(() => Part<Button>().Visible);
        bool failed = false;
        Shell.NavigationCompleted += (s, e) => failed = !e.IsSuccess;
        string profile = Path.Combine(home, "Soltator");
        Directory.Delete(profile, true);
        On(Part<Button>().PerformClick);
        Until(() => failed);
        // The folder stays missing, so retry only navigates again: creating a new environment
        // would rebuild it through CreateAsync.
        Assert.False(Directory.Exists(profile));
        // about:blank completes at once with success, hiding the bar; the http address is then
        // cancelled by the guard, and the bar stays hidden.
        On(() => Shell.Navigate("about:blank"));
        On(() => Shell.Navigate("http://soltator.example/"));
        Assert.False(Part<Button>().Visible);
    }

    [Fact]
    public void NavigationGuardAllowsOnlyHttpsAndShowsForeignSites()
    {
        Start();
        bool cancel = false;
        Shell.NavigationStarting += (s, e) => cancel = e.Cancel;
        string Address(string uri)
        {
            On(() => Shell.Navigate(uri));
            // null means the guard cancelled; otherwise the label's text is returned when shown,
            // or "" when it is hidden.
            return cancel ? null : Part<Label>().Visible ? Part<Label>().Text : "";
        }
        // ?? evaluates each address only while the previous one gave null, so the result stays
        // null only if all three are cancelled.
        Assert.Null(Address("http://soltator.example/") ?? Address("https://user@soltator.example/") ?? Address("not an address"));
        Assert.Equal("https://elsewhere.example", Address("https://elsewhere.example/page"));
        Assert.Equal("", Address("https://soltator.example/home"));
        // A port other than the default makes the origin foreign, so the label shows it.
        Assert.Equal("https://soltator.example:8443", Address("https://soltator.example:8443/"));
    }

    [Fact]
    public void PermissionGuardDeniesOtherOrigins()
    {
        Start();
        string Ask(string origin) => On(() => Shell.RequestPermission(origin)).ToString();
        // "::" is not a usable origin, so it is denied like a foreign one.
        Assert.Equal("Deny Deny Default", $"{Ask("https://elsewhere.example")} {Ask("::")} {Ask("https://soltator.example")}");
    }

    [Fact]
    public void PopUpOpensAChildWindowThatClosesAlone()
    {
        Start();
        Form parent = window;
        bool handled = false;
        // Subscribed after the program's handler, so it reads Handled once the program has set it.
        Shell.NewWindowRequested += (s, e) => handled = e.Handled;
        On(() => Shell.OpenWindow("https://elsewhere.example/chat"));
        CoreWebView2Environment engine = Shell.Environment;
        // The child form has the same title; reassigning window makes Shell and Part refer to it
        // from here on.
        window = Until(() => Windows("Soltator").FirstOrDefault(f => f != parent));
        Assert.True(handled && Shell.Environment == engine);
        Assert.Equal("https://elsewhere.example", Part<Label>().Text);
        On(Shell.CloseWindow);
        Until(() => Windows("Soltator").SequenceEqual(new[] { parent }));
    }

    [Fact]
    public void EngineFailureShowsTheErrorAndTheRetryBar()
    {
        // A file at home makes CreateAsync's CreateDirectory throw, which leads to the error box.
        File.WriteAllText(home, "");
        Start();
        Form box = Until(() => Windows("Soltator · Microsoft WebView2").FirstOrDefault());
        Assert.True(Part<Button>().Visible);
        On(box.Close);
        Until(() => Part<Button>().Enabled);
    }
}
