/*
 * Hosts the web client in a WinForms window, using a WebView2 browser profile kept in the user's
 * local application data folder. Once the window is shown, OpenWorkspace creates the engine
 * environment, Bind attaches it and wires the events, and then the login page loads.
 * NavigationStarting cancels any navigation that is not https or that carries user info, and shows
 * a top strip with the page's authority whenever it leaves the portal host. Permission requests
 * from other origins are denied, and pop-ups open in new Workspace windows that share the same
 * environment. A retry button appears after failed loads or setup errors.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Soltator;

/// <summary>Window hosting the web client.</summary>
internal sealed class Workspace : Form
{
    private const string Login = "https://soltator.example/login?client=Windows#sign-in";

    private readonly WebView2 view = new();
    private readonly Button retry = new();
    private readonly Label address = new();

    /// <summary>Creates a native window.</summary>
    internal Workspace()
    {
        Text = "Soltator";
        Size = new Size(1280, 820);
        MinimumSize = new Size(360, 420);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        view.Dock = DockStyle.Fill;
        Controls.Add(view);
        address.Dock = DockStyle.Top;
        address.TextAlign = ContentAlignment.MiddleLeft;
        address.Visible = false;
        Controls.Add(address);
        retry.Text = "↻  Soltator";
        retry.Dock = DockStyle.Top;
        retry.Visible = false;
        // The view is created only once, so a retry after setup has succeeded just navigates
        // again.
        retry.Click += delegate { OpenWorkspace(); };
        Controls.Add(retry);
    }

    /// <summary>Runs the Soltator web client in its own Edge profile.</summary>
    private async void OpenWorkspace()
    {
        // Disabling the button during the awaits stops a second click from starting overlapping
        // setup, and the finally block always re-enables it.
        retry.Enabled = false;
        try
        {
            if (view.CoreWebView2 is null)
            {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soltator", "WorkspaceProfile");
                CoreWebView2Environment engine = await CoreWebView2Environment.CreateAsync(null, data, null);
                await Bind(engine);
            }

            view.CoreWebView2.Navigate(Login);
        }
        catch (Exception e)
        {
            // Catches both setup and navigation failures and leaves the retry button visible.
            retry.Visible = true;
            MessageBox.Show(this, e.Message, "Soltator · Microsoft WebView2", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            retry.Enabled = true;
        }
    }

    /// <summary>Initializes the web view and wires its navigation, permission and child window events.</summary>
    private async Task Bind(CoreWebView2Environment engine)
    {
        await view.EnsureCoreWebView2Async(engine);
        CoreWebView2 shell = view.CoreWebView2;
        shell.Settings.AreHostObjectsAllowed = false;
        shell.Settings.IsWebMessageEnabled = false;
        shell.NavigationStarting += NavigationStarting;
        shell.PermissionRequested += delegate (object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri origin) || !IsPortal(origin)) e.State = CoreWebView2PermissionState.Deny;
        };
        shell.NavigationCompleted += delegate (object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Cancelled navigations, including those rejected in NavigationStarting, are not
            // counted as load failures. Any other result shows retry only when the load failed.
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) retry.Visible = !e.IsSuccess;
        };
        shell.NewWindowRequested += async delegate (object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // The deferral keeps the request pending while the child window is built
            // asynchronously, and the finally block always completes it.
            CoreWebView2Deferral deferral = e.GetDeferral();
            e.Handled = true;
            Workspace child = null;
            try
            {
                child = new Workspace();
                child.Show(this);
                // Reusing the parent's engine gives the pop-up the same profile. The child never
                // calls OpenWorkspace, so it shows only the pop-up content.
                await child.Bind(engine);
                e.NewWindow = child.view.CoreWebView2;
                child.view.CoreWebView2.WindowCloseRequested += delegate { child.Close(); };
            }
            catch (Exception)
            {
                if (child is not null) child.Close();
            }
            finally
            {
                deferral.Complete();
            }
        };
    }

    /// <summary>Validates a requested navigation before Microsoft WebView2 commits it.</summary>
    private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Passes about:blank without changing the authority strip.
        if (e.Uri == "about:blank") return;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0)
        {
            e.Cancel = true;
            return;
        }
        address.Text = uri.GetLeftPart(UriPartial.Authority);
        address.Visible = !IsPortal(uri);
    }

    /// <summary>Starts the process inside its synchronization context.</summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using Workspace window = new();
        // Starts setup after the window is first displayed. OpenWorkspace catches its own errors,
        // so none escape the async void call.
        window.Shown += delegate { window.OpenWorkspace(); };
        Application.Run(window);
    }

    /// <summary>Accepts only the encrypted Soltator authority.</summary>
    private static bool IsPortal(Uri uri)
    {
        // For https, IsDefaultPort means port 443, so ":443" passes and ":8443" fails. IdnHost
        // compares the ASCII-encoded host name.
        return uri.Scheme == "https" && uri.IdnHost == "soltator.example" && uri.IsDefaultPort && uri.UserInfo.Length == 0;
    }
}
