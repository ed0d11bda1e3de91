/*
 * Runs a locked-down desktop browser around WebView2. It starts each browser, puts a scripting
 * object into every page, adds signed headers and a session cookie to requests for the launch
 * origin, and stops downloads and native new windows. One shared instance is read from the
 * application resources. It holds the popup list, the main window, the scripting object and the
 * launch URI that the trust check compares against. InitializeAsync wires each browser in a fixed
 * order: environment, then event handlers, then the request filter. In lockdown, dispatcher timers
 * re-check running processes, display affinity and focus. A forbidden process, a failed affinity
 * set or a lasting loss of focus ends in ExitWithoutConfirmation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DORMETRO.QSB4WindowsDesktop.Logging;
using DORMETRO.QSB4WindowsDesktop.Reporting;
using DORMETRO.QSB4WindowsDesktop.SbApi;
using DORMETRO.QSB4WindowsDesktop.Security;
using DORMETRO.QSB4WindowsDesktop.Source.Utils;
using DORMETRO.QSB4WindowsDesktop.Utils;
using static System.String;
using Application = System.Windows.Application;
using Clipboard = DORMETRO.QSB4WindowsDesktop.Utils.QmsClipboard;
using StringComparison = System.StringComparison;

namespace DORMETRO.QSB4WindowsDesktop
{
	/// <summary>
	/// A DependencyObject kept in the application resources under the key "QmsbApplication", so
	/// that static code can reach it through Instance.
	/// </summary>
	public class QmsbApplication : DependencyObject
	{
		/// <summary>
		/// The version number.
		/// </summary>
		public static readonly String AppVersionShort = "6.1.64";
		/// <summary>
		/// Its keys are matched against lowercased process names, and its values are the names
		/// shown to the user in the exit message.
		/// </summary>
		private ForbiddenProcessList forbiddenProcessList = new ForbiddenProcessList();
		/// <summary>
		/// This class uses two loggers: this one with source "QmsbApplication", and the Log
		/// property with source "App" for the process and timer checks.
		/// </summary>
		internal  readonly Log ApplicationLog = Log.ForSource("QmsbApplication");

		private Log Log { get; } = Log.ForSource("App");

		internal readonly String VersionString = $"Dorvorix Secure version {AppVersionShort}";

		internal const String STARTUP_PATH_KEY = "startupPath";

		/// <summary>
		/// Secondary windows; focus checks and the PDF exceptions in the timers read this list.
		/// </summary>
		internal readonly List<SbWindow> Popups = new List<SbWindow>();
		internal SbWindow Frame;
		private SbJavascriptApi _sbJavascriptApi;
		private DispatcherTimer activateTimer;
		private DispatcherTimer blackListCheckTimer;
		private DispatcherTimer displayAffinityCheckTimer;
		private DispatcherTimer qsbExitTimer;
		/// <summary>
		/// Passed as allowTaskManager by the periodic process check, so Task Manager is tolerated
		/// once this is set.
		/// </summary>
		public  bool            hadPdfOpen;
		internal QmsbUri        LaunchUri { get; set; }
		internal MainWindow     MainWindow { get; set; }

		/// <summary>
		/// SetTimers does nothing unless this is true.
		/// </summary>
		public static Boolean IsLockedDown    { get; set; }
		public        Boolean IsShuttingDown  { get; set; }
		public        Boolean SetDisplayConfigToDuplicate { get; set; }
		/// <summary>
		/// Reads the popups through Instance rather than this, so it needs the resource
		/// registration to be in place.
		/// </summary>
		public static Boolean IsAnySbWindowActive => Instance.Popups.Any(p => p.IsSbWindowFocused || p.IsPdf);
		
		/// <summary>
		/// The cast needs an object of this type under that key in Application.Current.Resources
		/// before any member that goes through Instance runs.
		/// </summary>
		public static QmsbApplication Instance => ( QmsbApplication ) Application.Current.Resources[ "QmsbApplication" ];

		/// <summary>
		/// Any answer other than Yes, including closing the dialog, leaves the application running.
		/// </summary>
		public void ExitWithConfirmation()
		{
			ApplicationLog.LogInfo("Displaying exit confirmation dialog.");
			if ( MessageBoxWrapper.Show( MainWindow,Properties.Resources.MessageBox_ConfirmExit_Content,
				                       Properties.Resources.MessageBox_ConfirmExit_Caption, MessageBoxButton.YesNo,
				                       MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				ApplicationLog.LogInfo("User chose yes. Exiting.");
				ExitWithoutConfirmation();
			}
		}

		public void ExitWithoutConfirmation()
		{
			ApplicationLog.LogInfo("Exiting application.");
			// Set before the shutdown work so it is already true while that work runs.
			IsShuttingDown = true;

			try
			{
				// Invoke runs the callback on the UI thread and waits, so timers and background
				// threads can call this method; Shutdown(0) requests exit with code 0, then
				// reporting is stopped and the clipboard cleared in the same callback.
				Application.Current.Dispatcher.Invoke(() =>
				{
				
					Application.Current.Shutdown( 0);
					ReportingService.Current.StopSending();
					Clipboard.Clear(ApplicationLog);
				});

				// The displays are cloned only after shutdown has been requested, and only when
				// the flag is set.
				if (SetDisplayConfigToDuplicate)
				{
					Monitors.CloneDisplays();
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.LogInfo(ex.ToString());
			}
		}

		/// <summary>
		/// Fire-and-forget: the caller gets control back before the browsing data is cleared.
		/// </summary>
		public async void OnClosing(CoreWebView2 browser)
		{
			await ClearBrowserDataAsync(browser);
		}

		/// <summary>
		/// Returns true when nothing forbidden is found. Otherwise it optionally shows a dialog,
		/// exits and returns false. The checks run in order: running process names, a file-version
		/// scan, an installed-agent check, then a remote session check. For example, a running
		/// process whose lowercased name is a key mapped to "Foo App" is listed as "Foo App" in the
		/// message.
		/// </summary>
		public Boolean ProcessBlackListCheck(Boolean showMessage, Boolean allowTaskManager = false)
		{
			var runningBlacklistProcesses = Process.GetProcesses()
				                               .Select( p => p.ProcessName.ToLower()).Unique()
				                               .Sorted().ToList()
				                               .Where( name => forbiddenProcessList.forbiddenProcesses.ContainsKey( name.ToLower()))
			                                   .ToList();
			IEnumerable<String> allRunningProcesses = null;

			// The file-version scan opens each process's main module, so it runs only when no
			// process name matched directly.
			if (runningBlacklistProcesses.Count <= 0)
			{
				var clickOnceApplications = this.GetRunningForbiddenProcesses();
				// runningBlacklistProcesses is empty here, so the union is just the scan result.
				allRunningProcesses = runningBlacklistProcesses.Union(clickOnceApplications).Distinct().ToList();
			}
			else
			{
				allRunningProcesses = runningBlacklistProcesses;
			}

			// Scan results may be renamed executables that are not keys; those keep their own
			// process name in the message.
			var namesOnly = allRunningProcesses
				                .Select( name => forbiddenProcessList.forbiddenProcesses.ContainsKey( name.ToLower()) ? forbiddenProcessList.forbiddenProcesses[ name.ToLower()] : name)
				                .ToList();

			if (allowTaskManager)
			{
				// List.Remove drops only the first exact match of that display name.
				namesOnly.Remove("Task Manager");
			}

			if ( namesOnly.Any())
			{
				var msg = "Please close the following applications and relaunch Dorvorix Secure:\n\n" +
				          Join( "\n", namesOnly);
				// Logged whether or not the dialog is shown, so the silent timer checks still
				// leave a record.
				Log.LogWarning($"Displaying dialog '{msg}'");
				if (showMessage)
				{
					MessageBoxWrapper.Show( msg, Properties.Resources.MessageBox_General_Caption, MessageBoxButton.OK,
				                       MessageBoxImage.Error);
				}
				Instance.ExitWithoutConfirmation();

				return false;
			}

			if ( DwAgentChecker.IsInstalled( out var uninstallRegKey))
			{
				Log.LogWarning("Detected DwAgent in this system. " + uninstallRegKey);
				if (showMessage)
				{
					MessageBoxWrapper.Show( "Detected DwAgent in this system. Uninstall/Remove DwAgent and relaunch Dorvorix Secure.", Properties.Resources.MessageBox_General_Caption, MessageBoxButton.OK,
					                       MessageBoxImage.Error);
				}
				Instance.ExitWithoutConfirmation();

				return false;
			}

			// True inside a Remote Desktop session; the application exits without a log line for
			// this case.
			if ( System.Windows.Forms.SystemInformation.TerminalServerSession)
			{
				if (showMessage)
				{
					MessageBoxWrapper.Show( Properties.Resources.MessageBox_RemoteSessionDetected, Properties.Resources.MessageBox_General_Caption, MessageBoxButton.OK,
				                       MessageBoxImage.Error);
				}
				Instance.ExitWithoutConfirmation();

				return false;
			}

			return true;
		}

		/// <summary>
		/// A process matches when its file description, original filename, internal name or product
		/// name contains a key plus ".exe", ignoring case. For example, key "foo" becomes
		/// "foo.exe", so a renamed copy whose OriginalFilename is "FOO.EXE" still matches.
		/// Processes whose module cannot be read land in the catch and count as no match.
		/// </summary>
		private List<String> GetRunningForbiddenProcesses()
		{
			return Process.GetProcesses()
			              .Where( p =>
			                      {
				                      try 
				                      {
					                      var fileVersion = p.MainModule?.FileVersionInfo;
					                      return forbiddenProcessList.forbiddenProcesses.Keys.Select(processName => processName + ".exe")
					                         .Where( processName =>
					                                 ContainsIgnoreCase(fileVersion.FileDescription, processName)  ||
					                                 ContainsIgnoreCase(fileVersion.OriginalFilename, processName) ||
					                                 ContainsIgnoreCase(fileVersion.InternalName, processName)     ||
					                                 ContainsIgnoreCase(fileVersion.ProductName, processName))
					                         .Any();
				                      }
				                      catch ( Exception e )
				                      {
					                      Log.LogWarning($"Error getting file version information for process {p.ProcessName}, {e.Message}");
					                      return false;
				                      }
			                      })
			              .Select( p => p.ProcessName.ToLower()).ToList();
		}

		private Boolean ContainsIgnoreCase(String source, String value)
		{
			// With a null source the lifted comparison null >= 0 is false, so a missing version
			// field never matches.
			return source?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Clears all site data the profile stored over the past 24 hours, measured in local time.
		/// A null browser or profile completes without doing anything.
		/// </summary>
		public static async Task ClearBrowserDataAsync(CoreWebView2 browser)
		{
			if (browser?.Profile != null)
			{
				var endTime = DateTime.Now;
				var startTime = DateTime.Now.AddHours(-24);
				await browser.Profile.ClearBrowsingDataAsync(
					                   CoreWebView2BrowsingDataKinds.AllSite, startTime, endTime);
			}
		}

		[DllImport("kernel32.dll", EntryPoint = "GetLastError")]
		static extern uint GetLastError();

		/// <summary>
		/// This affinity asks Windows to show the window's content only on a monitor, so screen
		/// captures see it blank.
		/// </summary>
		private const uint WDA_MONITOR = 0x00000001;
		/// <summary>
		/// SetLastError = true is what lets Marshal.GetLastWin32Error report the failure code
		/// below.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern Boolean SetWindowDisplayAffinity(IntPtr hWnd, UInt32 dwAffinity);

		
		/// <summary>
		/// A failed call logs the Win32 error, shows a message and exits; a successful one reports
		/// the new affinity. The remote-session test after it runs either way, so even a successful
		/// call ends the application inside a Remote Desktop session.
		/// </summary>
		public void SetWindowDisplayAffinity(IntPtr windowHandle)
		{
			var success = SetWindowDisplayAffinity(windowHandle, WDA_MONITOR);
			if ( !success)
			{
				var error = Marshal.GetLastWin32Error();
				ApplicationLog.LogError($"SetWindowDisplayAffinity: {success}, GetLastError {error}", new Exception("SetWindowDisplayAffinity"));
				MessageBoxWrapper.Show( Properties.Resources.MessageBox_DisplayAffinity, Properties.Resources.MessageBox_General_Caption, MessageBoxButton.OK,
				                       MessageBoxImage.Error);
				Instance.ExitWithoutConfirmation();
			}
			else
			{
				ReportingService.Current.Enqueue(CommonEvents.DisplayAffinityChanged(WDA_MONITOR));
			}

			if ( System.Windows.Forms.SystemInformation.TerminalServerSession)
			{
				MessageBoxWrapper.Show( Properties.Resources.MessageBox_RemoteSessionDetected, Properties.Resources.MessageBox_General_Caption, MessageBoxButton.OK,
			                       MessageBoxImage.Error);
				Instance.ExitWithoutConfirmation();
			}
		}
	
		/// <summary>
		/// The completion handler is attached before EnsureCoreWebView2Async so that the PDF
		/// toolbar settings are applied. Each call replaces the shared scripting object, so later
		/// host-object injections and popup requests use the object from the most recent call.
		/// </summary>
		internal async Task InitializeAsync(WebView2 browser, String userDataFolder, Int32 windowId = 0)
		{
			browser.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
		
			_sbJavascriptApi      = new SbJavascriptApi(new SecureBrowserApi());
			CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
			SetRemoteDebugPortIfApplicable(options, windowId);

			await InitializeBrowserAsync(browser, options, userDataFolder);
			// browser.CoreWebView2 exists only after the awaited initialization, so these two
			// calls must come after it.
			InitializeBrowserEventHandlers(browser.CoreWebView2);
			InitializeSecurityProtocol(browser.CoreWebView2);
		}

		private async Task InitializeBrowserAsync(WebView2 browser, CoreWebView2EnvironmentOptions options, string userDataFolder)
		{
			// A null runtime folder selects the installed WebView2 runtime; userDataFolder decides
			// which profile, cookies and cache the browser uses.
			var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
			await browser.EnsureCoreWebView2Async(environment);
			browser.CoreWebView2.Settings.AreDevToolsEnabled         = false;
			browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
		}

		private void InitializeBrowserEventHandlers(CoreWebView2 browser)
		{
			ApplicationLog.LogInfo("Events initialized" + browser.DocumentTitle);
			browser.NewWindowRequested     += Browser_NewWindowRequested;
			browser.DOMContentLoaded       += Browser_DOMContentLoaded;
			browser.ProcessFailed          += Browser_ProcessFailed;
			browser.WebResourceRequested   += Browser_WebResourceRequested;
			browser.NavigationStarting     += Browser_NavigationStarting;
			browser.FrameNavigationCompleted += Browser_FrameNavigationCompleted;
			browser.DownloadStarting       += Browser_DownloadStarting;
		}

		/// <summary>
		/// Routes window.open and target links to the scripting object's popup call instead of a
		/// native WebView2 window; Handled = true stops the default window. Missing features fall
		/// back to percentages. For example, a request with no position or size gives
		/// "href=&lt;uri&gt; top=5% left=5% width=50% height=50% resizable='true'", while Top 100
		/// and Left 50 give "top=100 left=50".
		/// </summary>
		private void Browser_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
		{
			var top = "5%";
			var left = "5%";
			var width = "50%";
			var height = "50%";

			if (e.WindowFeatures.HasPosition)
			{ 
				top = e.WindowFeatures.Top.ToString();
				left = e.WindowFeatures.Left.ToString();
			}

			if (e.WindowFeatures.HasSize)
			{
				width = e.WindowFeatures.Width.ToString();
				height = e.WindowFeatures.Height.ToString();
			}

			var options =
				$"href={e.Uri} top={top} left={left} width={width} height={height} resizable='true'";

			_sbJavascriptApi.sbPopUp(options);

			e.Handled = true;
		}

		private void InitializeSecurityProtocol(CoreWebView2 browser)
		{
			if ( Instance.LaunchUri.ActivationKind == ActivationKind.Protocol)
				SetSecurityProtocolV2CookiesIfApplicable(browser);

			// A "*" filter for all resource contexts makes WebResourceRequested fire for every
			// request, which the header signing depends on.
			browser.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
		}

		/// <summary>
		/// Without an explicit uri the launch URI is used. The cookie is set only for protocol
		/// launches and trusted destinations. Every ";", ":", space and "," in the device id
		/// becomes "_", so "a:b c" turns into "a_b_c". The cookie is scoped to the destination host
		/// and path "/", is HttpOnly, and is Secure only over https.
		/// </summary>
		private void SetSecurityProtocolV2CookiesIfApplicable(CoreWebView2 browser, Uri uri = null)
		{
			var launchUri = Instance.LaunchUri;
			if (launchUri.ActivationKind != ActivationKind.Protocol)
				return;

			uri = uri ?? launchUri.Uri;
			if (!Instance.IsTrustedDomain(uri))
				return;

			ApplicationLog.LogInfo("Using security protocol V2");
			var machineIdRegex = new Regex("[;: ,]");
			var machineId      = machineIdRegex.Replace(CommonEvents.DeviceId, "_");
			var protocol = new SecurityProtocolSessionV2(
				                               AppVersionShort,
				                               DateTime.UtcNow,
				                               machineId,
				                               launchUri.Uri.Host,
				                               launchUri.LaunchSig);

			var cookie = browser.CookieManager.CreateCookie( protocol.CookieName,protocol.CookieValue, uri.Host, "/" );
			cookie.IsHttpOnly = true;
			cookie.IsSecure = uri.Scheme.ToLower() == "https";
			browser.CookieManager.AddOrUpdateCookie(cookie);
			ApplicationLog.LogInfo("Security Protocol V2 Cookie was set");
		}

		private void SetRemoteDebugPortIfApplicable(CoreWebView2EnvironmentOptions options, int windowId)
		{
		}

		/// <summary>
		/// Relative URIs and a missing launch URI count as trusted. Otherwise the scheme, host and
		/// port must all equal the launch URI's. For example, with an https launch on the default
		/// port 443, the same host on port 8443 fails the port test.
		/// </summary>
		private Boolean IsTrustedDomain( Uri destinationUri )
		{
			ApplicationLog.LogInfo(
				$"Checking destination url '{destinationUri}' against launch url '{LaunchUri.Uri}' to determine if secure headers should be sent.");
			if ( !destinationUri.IsAbsoluteUri || LaunchUri == null)
				return true;

			if (destinationUri.Scheme != LaunchUri.Uri.Scheme)
			{
				ApplicationLog.LogInfo(
					$"destination scheme '{destinationUri.Scheme}' does not match launch scheme '{LaunchUri.Uri.Scheme}'");
				return false;
			}

			if (destinationUri.Host != LaunchUri.Uri.Host)
			{
				ApplicationLog.LogInfo(
					$"destination host '{destinationUri.Host}' does not match launch host '{LaunchUri.Uri.Host}'");
				return false;
			}

			if (destinationUri.Port != LaunchUri.Uri.Port)
			{
				ApplicationLog.LogInfo(
					$"destination port '{destinationUri.Port}' does not match launch port '{LaunchUri.Uri.Port}'");
				return false;
			}

			return true;
		}


		private async void Browser_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
		{
			ApplicationLog.LogInfo("Browser_DOMContentLoaded");
		}

		/// <summary>
		/// The message is built on the event's thread, then logged through the UI dispatcher.
		/// </summary>
		private void Browser_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
		{
			var msg = $"Error '{e.ExitCode}: {e.ProcessDescription}': \r\n" +
			      $"{e.ProcessFailedKind}\r\n" +
			      $"{e.Reason}";

			Application.Current.Dispatcher.Invoke(() => { ApplicationLog.LogError(msg, null); });
		}

		/// <summary>
		/// Only requests to the launch origin are changed. The product prefix is put before the
		/// existing User-Agent, a UTC time in dd:MM:yyyy:HH:mm with invariant digits is added, and
		/// an HMAC is computed over "9.13", the path and query, the new User-Agent, the host and
		/// that time. All of these values also travel with the request.
		/// </summary>
		private void Browser_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
		{
			if (!Instance.IsTrustedDomain(new Uri(e.Request.Uri)))
				return;

			ApplicationLog.LogInfo($"Sending custom headers for Uri {e.Request.Uri}.");
			var headers = e.Request.Headers;
			var userAgent = (headers.GetHeader("User-Agent") ?? "");  // somtimes this is 'unexpectantly' null?
			var updatedUserAgent = $"Dorvorix Secure version QSWindowsDesktop/{AppVersionShort} " + userAgent;
			headers.SetHeader("User-Agent", updatedUserAgent);

			var requestTime = DateTime.UtcNow.ToString("dd:MM:yyyy:HH:mm", CultureInfo.InvariantCulture);
			headers.SetHeader("MSIE-Version", "9.13");
			headers.SetHeader("Request-Time", requestTime);
			headers.SetHeader("urlAbsString", e.Request.Uri);
			var uri = new Uri(e.Request.Uri);
			var securityCode = HmacSha256.Sign($"9.13{uri.PathAndQuery}{updatedUserAgent}{uri.Host}{requestTime}");
			headers.SetHeader("QSB-SecurityCode", securityCode);

			ApplicationLog.LogInfo("Using security protocol V1. Sending custom headers.");
			ApplicationLog.LogInfo("Setting request headers to:");
			// Header values are logged, but Cookie, Authorization and QSB-SecurityCode are masked
			// as "***".
			foreach (var header in headers)
			{
				var value = IsSensitiveHeader(header.Key) ? "***" : header.Value;
				ApplicationLog.LogInfo($"\t{header.Key}={value}");
			}
		}

		private static Boolean IsSensitiveHeader(String name)
		{
			return String.Equals(name, "Cookie", StringComparison.OrdinalIgnoreCase) ||
			       String.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase) ||
			       String.Equals(name, "QSB-SecurityCode", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The cookie is set for the target before the request leaves, and then the host object is
		/// injected again for the new document.
		/// </summary>
		private async void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
		{
			ApplicationLog.LogInfo("Navigation starting to " + e.Uri);
			var browser = (CoreWebView2)sender;
			SetSecurityProtocolV2CookiesIfApplicable(browser, new Uri(e.Uri));
			await InjectJavaScriptObjectAsync(browser);
		}

		/// <summary>
		/// Adds the host object only when the probe finds none. It then points window.external and
		/// each child frame's external and externalshim at the synchronous proxy. Last, it
		/// registers a load listener that marks audio and video elements as nodownload after 5, 30
		/// and 60 seconds.
		/// </summary>
		internal async Task InjectJavaScriptObjectAsync( CoreWebView2 browser)
		{
			var isInitialized = await IsJavaScriptInjected(browser);
			if (!isInitialized)
				// Inject the object.
				browser.AddHostObjectToScript("external", _sbJavascriptApi);
			// The sync proxy lets page code call the host object and get a direct return value
			// instead of a promise.
			var frameScript = "window.external = window.chrome.webview.hostObjects.sync.external; var iframes = window.frames; for(var i = 0; i < iframes.length; i++) { iframes[i].external = window.external; iframes[i].externalshim = window.external; }";
			await browser.ExecuteScriptAsync(frameScript);
			frameScript = @"
                function disableDownloadsInIframes() {
                    function processFrame(doc) {
                        if (doc === null) return;  // Exit if document is null (e.g. cross-origin frame)

                        // Disable download for audio and video elements
                        ['video', 'audio'].forEach(tag => {
                            doc.querySelectorAll(tag).forEach(elem => {
                                elem.setAttribute('controlsList', 'nodownload');
                            });
                        });

                        // Recursively process nested iframes
                        doc.querySelectorAll('iframe').forEach(iframe => {
                            processFrame(iframe.contentDocument);
                        });
                    }

                    // Process top-level frames
                    var topLevelFrames = window.frames;
                    for(var i = 0; i < topLevelFrames.length; i++) {
                        // Set external properties for WebView2 communication (if needed)
                        topLevelFrames[i].external = window.external;
                        topLevelFrames[i].externalshim = window.external;
                        processFrame(topLevelFrames[i].document);
                    }
                }

                // Execute function after window load and try multiple times as the page takes time to load
                window.addEventListener('load', () => {
                    setTimeout(disableDownloadsInIframes, 5000); // 5 seconds
                    setTimeout(disableDownloadsInIframes, 30000); // 30 seconds
                    setTimeout(disableDownloadsInIframes, 60000); // 60 seconds
                });
            ";
			await browser.ExecuteScriptAsync(frameScript);
		}

		private async Task<bool> IsJavaScriptInjected(CoreWebView2 browser)
		{
			// ExecuteScriptAsync returns the script's result as JSON text.
			var res = await browser.ExecuteScriptAsync("window.external.sbGetVersion()");
			// An empty or whitespace result counts as not injected; any other result, such as a
			// quoted version string, counts as injected.
			if (String.IsNullOrWhiteSpace(res))
				return false;

			res = res.Trim().ToLower();
			// JavaScript displays either null or undefined if not injected, 
			// otherwise the real VersionString()
			return res != "null" && res != "undefined";
		}

		/// <summary>
		/// Runs injection again after each frame navigation, so frames that load later also get the
		/// object.
		/// </summary>
		private async void Browser_FrameNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			var browser = (CoreWebView2)sender;
			await InjectJavaScriptObjectAsync(browser);
		}

		/// <summary>
		/// On success it hides Save, Print and Save As in the PDF viewer toolbar; a failed
		/// initialization is ignored here.
		/// </summary>
		private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs args)
		{
			if (args.IsSuccess)
			{
				var webview = (WebView2)sender;
				webview.CoreWebView2.Settings.HiddenPdfToolbarItems = CoreWebView2PdfToolbarItems.Save | CoreWebView2PdfToolbarItems.Print | CoreWebView2PdfToolbarItems.SaveAs;
			}
		}

		/// <summary>
		/// Every download is cancelled before it begins.
		/// </summary>
		private void Browser_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
		{
			e.Cancel = true;
		}

		/// <summary>
		/// A message box being open also counts as focus, so the application's own dialogs are
		/// never treated as leaving the window.
		/// </summary>
		public Boolean IsQsbInFocus()
		{
			var fgWindow = GetForegroundWindow();
			var mainWindowHandle = new WindowInteropHelper(MainWindow).Handle;
			
			return fgWindow == mainWindowHandle || IsAnySbWindowActive || MessageBoxWrapper.IsOpen;
		}

		/// <summary>
		/// Starts the activation timer first and then the exit timer; both decide from the focus
		/// state at the time of the call.
		/// </summary>
		public void SetTimers()
		{
			if (!IsLockedDown)
			{
				return;
			}
			
			Log.LogInfo("SetTimers starting. Setting Timers since lockdown mode is enabled.");
			SetActivationTimer();
			SetExitQsbIfNotActivatedTimer();
			
			Log.LogInfo("Setting timers done.");
		}

		/// <summary>
		/// The timer is created once with a 10-second interval. Stop followed by Start restarts the
		/// interval from now, and repeated calls never add a second Tick handler.
		/// </summary>
		public void SetProcessBlackListCheckTimer()
		{
			if (blackListCheckTimer == null)
			{
				blackListCheckTimer = new DispatcherTimer();
				blackListCheckTimer.Tick += ProcessBlackListCheck_Tick;
				blackListCheckTimer.Interval = TimeSpan.FromSeconds(10);

				Log.LogInfo("SetProcessBlackListCheckTimer - created");
			}

			blackListCheckTimer.Stop();
			blackListCheckTimer.Start();
			blackListCheckTimer.IsEnabled = true;
			Log.LogInfo("SetProcessBlackListCheckTimer - started");
		}

		/// <summary>
		/// Built like the process timer: one instance, 10 seconds, restarted on each call.
		/// </summary>
		public void SetDisplayAffinityCheckTimer()
		{
			if (displayAffinityCheckTimer == null)
			{
				displayAffinityCheckTimer          =  new DispatcherTimer();
				displayAffinityCheckTimer.Tick     += DisplayAffinityCheck_Tick;
				displayAffinityCheckTimer.Interval =  TimeSpan.FromSeconds(10);

				Log.LogInfo("SetDisplayAffinityCheckTimer - created");
			}

			displayAffinityCheckTimer.Stop();
			displayAffinityCheckTimer.Start();
			displayAffinityCheckTimer.IsEnabled = true;
			Log.LogInfo("SetDisplayAffinityCheckTimer - started");
		}

		

		[DllImport("user32.dll", EntryPoint = "GetWindowDisplayAffinity")]
		private static extern Boolean GetWindowDisplayAffinity(IntPtr hwnd, out UInt32 dwAffinity);

		[DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
		private static extern IntPtr GetForegroundWindow();
				
		/// <summary>
		/// Nothing happens if reading the affinity fails or it is already WDA_MONITOR. Otherwise
		/// the value found is reported and the affinity is set again, and a failure there exits the
		/// application.
		/// </summary>
		private void DisplayAffinityCheck_Tick(object sender, EventArgs e)
		{
			var handle = new WindowInteropHelper(MainWindow).Handle;
			var success = GetWindowDisplayAffinity(handle, out var affinity);
			if (!success)
				return;

			if (affinity == WDA_MONITOR)
				return;

			ReportingService.Current.Enqueue(CommonEvents.DisplayAffinityChanged(affinity));
			SetWindowDisplayAffinity(handle);
		}

		/// <summary>
		/// With focus, an existing timer is only disabled. Without focus, a new timer is created at
		/// 1 second, but the interval is then set to 2 seconds on every call, so it ticks every 2
		/// seconds. If a PDF popup is open, the restarted timer is disabled at once.
		/// </summary>
		public void SetActivationTimer()
		{
			if (IsQsbInFocus())
			{
				if (activateTimer != null)
				{
					Log.LogInfo("SetActivationTimer - QSB window in focus. Activation Timer Disabled");
					activateTimer.IsEnabled = false;
				}
			}
			else
			{
				if (activateTimer == null)
				{
					activateTimer          =  new DispatcherTimer();
					activateTimer.Tick     += TryActivateWindow_Tick;
					activateTimer.Interval =  TimeSpan.FromSeconds(1);

					Log.LogInfo("SetActivationTimer - QSB window not in focus. Activation Timer created");
				}

				activateTimer.IsEnabled = true;
				activateTimer.Interval = TimeSpan.FromSeconds(2);
				activateTimer.Stop();
				activateTimer.Start();
				Log.LogInfo("SetActivationTimer - QSB window not in focus. Activation Timer started");
				if (Popups.Any(p => p.IsPdf))
				{
					activateTimer.IsEnabled = false;
					Log.LogInfo("SetActivationTimer - QSB window not in focus. Activation Timer started but IsEnabled set to false since PDF file open");
				}
			}
		}

		/// <summary>
		/// With focus, any pending exit timer is stopped and unhooked. Without focus, the old timer
		/// is unhooked and replaced with a new 5-second one. The deadline therefore counts from the
		/// latest call, and the old timer can no longer trigger an exit.
		/// </summary>
		public void SetExitQsbIfNotActivatedTimer()
		{
			if (IsQsbInFocus())
			{
				if (qsbExitTimer != null)
				{
					qsbExitTimer.Stop();
					qsbExitTimer.Tick -= ExitIfNotRecapture_Tick;
					Log.LogInfo("QSB window is in focus. ExitQsb Timer stopped");
				}
			}
			else
			{
				if (qsbExitTimer != null)
				{
					qsbExitTimer.Stop();
					qsbExitTimer.Tick -= ExitIfNotRecapture_Tick;
				}
				
				qsbExitTimer          =  new DispatcherTimer();
				qsbExitTimer.Tick     += ExitIfNotRecapture_Tick;
				qsbExitTimer.Interval =  TimeSpan.FromSeconds(5);
				qsbExitTimer.Start();
				Log.LogInfo("SetExitQsbIfNotActivatedTimer - QSB window is not in focus. ExitQsb Timer created");
			}
		}

		/// <summary>
		/// A silent check: exits happen without a dialog, and Task Manager is tolerated once a PDF
		/// has been open.
		/// </summary>
		private void ProcessBlackListCheck_Tick(object sender, EventArgs e)
		{
			Log.LogInfo("ProcessBlackListCheck_Tick - Checking for blacklist applications");
			ProcessBlackListCheck(false, hadPdfOpen);
		}

		/// <summary>
		/// Does nothing while a PDF popup is open; otherwise it pulls the main window to the front
		/// and gives it focus on each tick.
		/// </summary>
		private void TryActivateWindow_Tick(object sender, EventArgs e)
		{
			if (!IsQsbInFocus())
			{
				if (Popups.Any(p => p.IsPdf))
				{
					return;
				}
				
				Log.LogInfo("TryActivateWindow_Tick - QSB not in focus. Trying to activate QSB Main Window");
				MainWindow.Activate();
				MainWindow.Focus();
			}
		}

		/// <summary>
		/// This timer is never stopped here, so it checks every 5 seconds. An open PDF popup skips
		/// the tick, and the application exits on the first tick that finds no focus.
		/// </summary>
		private void ExitIfNotRecapture_Tick(object sender, EventArgs e)
		{
			Log.LogInfo("ExitIfNotRecapture_Tick - Checking if can exit");
			if (Popups.Any(p => p.IsPdf))
			{
				return;
			}

			if (!IsQsbInFocus())
			{
				Log.LogInfo($"Exiting QSB since window deactivated for more than 5 seconds. Sb Windows Count: {Popups.Count}");
				ExitWithoutConfirmation();
			}
			else
			{
				Log.LogInfo("ExitIfNotRecapture_Tick. Not exiting QSB as it is in focus.");
			}
		}
	}
}
