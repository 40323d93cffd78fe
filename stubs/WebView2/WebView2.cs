// Stand-in for the WebView2 SDK and its Edge runtime, which need Windows.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>Creates the profile folder; throws where it can't.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            // Only the folder is made here; the browser folder and options are ignored, unlike the
            // SDK, which uses them to find and configure the runtime.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2
    {
        private readonly Control view;

        internal CoreWebView2(CoreWebView2Environment environment, Control view) => (Environment, this.view) = (environment, view);

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;

        /// <summary>Requests the page unless NavigationStarting cancels it; completes on the window's thread.</summary>
        public async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs start = new() { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            CoreWebView2NavigationCompletedEventArgs end = new() { IsSuccess = !start.Cancel };
            if (start.Cancel) end.WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled;
            else if (uri != "about:blank")
            {
                try { using (await WebRequest.Create(uri).GetResponseAsync().ConfigureAwait(false)) { } }
                catch (WebException e) when (e.Response is null) { end = new() { WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect }; }
                catch (WebException) { }
                if (view.IsHandleCreated) view.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, end)));
                return;
            }
            NavigationCompleted?.Invoke(this, end);
        }

        /// <summary>The page asks for a permission; returns the state it ends with.</summary>
        public CoreWebView2PermissionState RequestPermission(string origin)
        {
            // The SDK has no such method; here it acts as the page, raising PermissionRequested as
            // the runtime would.
            CoreWebView2PermissionRequestedEventArgs e = new() { Uri = origin };
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        /// <summary>The page's window.open: NewWindow is navigated once the request completes.</summary>
        public void OpenWindow(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs e = new() { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            if (e.Deferral is null) e.NewWindow?.Navigate(uri);
        }

        /// <summary>The page's window.close.</summary>
        public void CloseWindow() => WindowCloseRequested?.Invoke(this, null);
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed = true;
        public bool IsWebMessageEnabled = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri;
        public bool Cancel;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus;
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs
    {
        public string Uri;
        public CoreWebView2PermissionState State;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public string Uri;
        public bool Handled;
        public CoreWebView2 NewWindow;

        public CoreWebView2Deferral GetDeferral() => Deferral ??= new() { Done = () => NewWindow?.Navigate(Uri) };
    }

    public sealed class CoreWebView2Deferral
    {
        internal Action Done;
        public void Complete() => Done();
    }

    /// <summary>
    /// The SDK's enum also has Allow, between Default and Deny.
    /// </summary>
    public enum CoreWebView2PermissionState { Default, Deny }

    /// <summary>
    /// Only three of the SDK's many error statuses exist here.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Binds the view to an environment once.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new(environment, this);
            return Task.CompletedTask;
        }
    }
}
