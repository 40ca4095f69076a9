/*
 * Runs the main window of a host program that works either through an installed Windows service or
 * as a host session inside this process. The constructor looks the service up by its display name.
 * If its status can be read, the window enters service mode, whose one-second timer refreshes that
 * status; otherwise it starts the in-process host on a worker thread. userModeState (Idle,
 * Starting, Running, Stopping) guards starting and stopping, and UpdateView turns it, or the
 * service status, into a busy spinner or the host view. Closing the window and changing settings
 * stop a running host first and continue from its stop callback.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using App.Pipeline;

namespace TelneRexServiceHost.Gui
{
	public partial class MainWindow : Window
	{
		private const string statusNotRunning = "Not running.";

		/// <summary>
		/// True only while ShowSettings has its modal dialog open; the finally block clears it even
		/// if the dialog throws.
		/// </summary>
		private bool settingsDialogOpen;

		private readonly SettingsStore settings;

		private ViewMode viewMode;

		internal SettingsStore Settings
		{
			get
			{
				return settings;
			}
		}

		/// <summary>
		/// Ticks every five seconds to refresh the navigation buttons through UpdateNavigation.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer urlCheckTimer;

		private BusyIndicator busyIndicator;

		private RequestStage userModeState;

		internal RequestStage UserModeState
		{
			get
			{
				return userModeState;
			}
		}

		private bool serviceMode;

		internal bool ServiceModeState
		{
			get
			{
				return serviceMode;
			}
		}

		private ThemeSession hostSession;

		/// <summary>
		/// Loopback port chosen by FindFreePort each time StartHost creates a new session.
		/// </summary>
		private int port;

		private ServiceController serviceController;

		/// <summary>
		/// Null when reading the service status threw InvalidOperationException. The constructor
		/// treats that as no service and starts the in-process host instead.
		/// </summary>
		private System.Nullable<ServiceControllerStatus> currentServiceStatus;

		internal System.Nullable<ServiceControllerStatus> CurrentServiceStatus
		{
			get
			{
				return currentServiceStatus;
			}
		}

		private string homeUrl;

		private System.Windows.Threading.DispatcherTimer serviceStatusTimer;

		private Random random;

		private WebBrowser webBrowser;

		/// <summary>
		/// Set when a close was deferred because the host was not idle; HandleHostStopped then
		/// stops the host or closes again.
		/// </summary>
		private bool closeRequested;

		internal Grid contentGrid;

		internal MenuItem infoMenuItem;

		internal MenuItem settingsMenuItem;

		internal MenuItem licenseMenuItem;

		internal Button homeButton;

		internal Button backButton;

		internal Button forwardButton;

		internal Grid hostContainer;

		internal event System.Action CurrentServiceStatusChanged;

		/// <summary>
		/// Copies the delegate first, so a handler removed between the null check and the call
		/// cannot cause a null invocation.
		/// </summary>
		protected void OnCurrentServiceStatusChanged()
		{
			Action handler = CurrentServiceStatusChanged;

			if (handler != null)
			{
				handler();
			}
		}

		internal event System.Action ProgramStatusChanged;

		internal string ProgramStatus
		{
			get
			{
				return programStatus;
			}
			private set
			{
				programStatus = value;

				OnProgramStatusChanged();
			}
		}

		private string programStatus;

		protected void OnProgramStatusChanged()
		{
			Action handler = ProgramStatusChanged;

			if (handler != null)
			{
				handler();
			}
		}

		public MainWindow()
		{
			settings = SettingsStore.Instance;

			urlCheckTimer = new System.Windows.Threading.DispatcherTimer();

			serviceController = new ServiceController(Localizations.Strings.ProgramDisplayText);

			serviceStatusTimer = new System.Windows.Threading.DispatcherTimer();

			random = new Random();

			InitializeComponent();

			ProgramStatus = Localizations.Strings.ServiceHostStatusNotRunning;

			serviceStatusTimer.Interval = TimeSpan.FromSeconds(1.0);
			serviceStatusTimer.Tick += HandleServiceStatusCheckTimer;

			urlCheckTimer.Interval = TimeSpan.FromSeconds(5.0);
			urlCheckTimer.Tick += HandleUrlCheckTick;

			Title = Localizations.Strings.LicenseWindowTitle;

			SetNavigationVisibility(Visibility.Hidden);

			Show();

			currentServiceStatus = QueryServiceStatus(serviceController);

			if (currentServiceStatus.HasValue)
			{
				StartServiceMode();
			}
			else
			{
				StartHost();
			}

			// Enabled only after the mode is chosen, so the first tick compares against the status
			// read above and raises events only on a real change.
			serviceStatusTimer.IsEnabled = true;

			// With no data directory, the settings dialog opens in its initial form. If the user
			// still leaves the directory unset, the window closes.
			if (settings.DataDirectory == null)
			{
				ShowSettings(true);
			}

			if (settings.DataDirectory == null)
			{
				Close();
			}
		}

		public void InitializeComponent()
		{
			Closing += Window_Closing;

			contentGrid = new Grid();

			infoMenuItem = new MenuItem();
			infoMenuItem.Click += infoMenuItem_Click;

			settingsMenuItem = new MenuItem();
			settingsMenuItem.Click += settingsMenuItem_Click;

			licenseMenuItem = new MenuItem();
			licenseMenuItem.Click += licenseMenuItem_Click;

			Menu menu = new Menu();
			menu.Items.Add(infoMenuItem);
			menu.Items.Add(settingsMenuItem);
			menu.Items.Add(licenseMenuItem);

			homeButton = new Button();
			homeButton.Click += btnGoHome_Click;

			backButton = new Button();
			backButton.Click += btnGoBack_Click;

			forwardButton = new Button();
			forwardButton.Click += btnGoForward_Click;

			StackPanel navigationPanel = new StackPanel();
			navigationPanel.Orientation = Orientation.Horizontal;
			navigationPanel.Children.Add(homeButton);
			navigationPanel.Children.Add(backButton);
			navigationPanel.Children.Add(forwardButton);

			DockPanel.SetDock(menu, Dock.Top);
			DockPanel.SetDock(navigationPanel, Dock.Top);

			hostContainer = new Grid();

			DockPanel layoutPanel = new DockPanel();
			layoutPanel.Children.Add(menu);
			layoutPanel.Children.Add(navigationPanel);
			layoutPanel.Children.Add(hostContainer);

			contentGrid.Children.Add(layoutPanel);

			Content = contentGrid;
		}

		/// <summary>
		/// Starts the in-process host from Idle only, otherwise throws InvalidOperationException.
		/// Setting Starting makes UpdateView show the spinner and disables Settings before any work
		/// begins.
		/// </summary>
		internal void StartHost()
		{
			if (userModeState == RequestStage.Idle)
			{
				HostStartContext context = new HostStartContext();
				context.owner = this;
				context.onStopped = HandleHostStopped;

				userModeState = RequestStage.Starting;
				ProgramStatus = Localizations.Strings.StatusStarting;

				UpdateView();
				UpdateSettingsAvailability();

				// Without a data directory the start is abandoned: the state returns to Idle, the
				// status asks for a licence, and onStopped, which is HandleHostStopped, runs at
				// once on this thread.
				if (settings.DataDirectory == null)
				{
					userModeState = RequestStage.Idle;
					ProgramStatus = Localizations.Strings.StatusNeedsLicence;

					context.onStopped();

					return;
				}

				port = FindFreePort();

				// The culture is looked up by LanguageId in LanguageInfo.LanguageItems, so the id
				// must be a valid key there.
				hostSession = new ThemeSession(settings.DataDirectory, settings.LanguageId, LanguageInfo.LanguageItems[settings.LanguageId].Culture);

				// The session is started off the UI thread; StartOnWorker receives the context
				// holding this window and the stop callback.
				new System.Threading.Thread(context.StartOnWorker).Start();

				UpdateSettingsAvailability();

				return;
			}

			throw new System.InvalidOperationException();
		}

		/// <summary>
		/// Stops the host only from Running, otherwise throws InvalidOperationException. onStopped
		/// may be null; it is carried through RunContext to run after the worker finishes stopping.
		/// </summary>
		internal void StopHostWithCallback(Action onStopped)
		{
			RunContext context = new RunContext();
			context.owner = this;
			context.action = onStopped;

			if (userModeState == RequestStage.Running)
			{
				ThreadContext threadContext = new ThreadContext();
				threadContext.context = context;
				threadContext.afterStop = threadContext.context.OnStopped;

				userModeState = RequestStage.Stopping;
				ProgramStatus = Localizations.Strings.StatusStopping;

				UpdateSettingsAvailability();
				UpdateView();

				threadContext.hostRunner = hostSession;

				// The worker stops the session that hostSession held at this moment, even if
				// hostSession is replaced later.
				new System.Threading.Thread(threadContext.StopOnWorker).Start();

				return;
			}

			throw new System.InvalidOperationException();
		}

		/// <summary>
		/// Enters service mode once. The forced refresh sets the status text and the view even when
		/// the service status has not changed.
		/// </summary>
		internal void StartServiceMode()
		{
			if (serviceMode == false)
			{
				serviceMode = true;

				RefreshServiceStatus(true);
			}
		}

		/// <summary>
		/// Leaves service mode without touching the service itself; currentServiceStatus and the
		/// view stay as they were until the next refresh.
		/// </summary>
		internal void StopServiceMode()
		{
			if (serviceMode == true)
			{
				serviceMode = false;

				UpdateNavigation();

				ProgramStatus = Localizations.Strings.ServiceHostStatusNotRunning;
			}
		}

		private void HandleServiceStatusCheckTimer(object sender, System.EventArgs e)
		{
			RefreshServiceStatus(false);
		}

		/// <summary>
		/// The lifted != treats null and a value as different, so a service appearing or
		/// disappearing counts as a change. force runs the event and view update regardless.
		/// </summary>
		internal void RefreshServiceStatus(bool force)
		{
			System.Nullable<ServiceControllerStatus> status = QueryServiceStatus(serviceController);

			if (status != currentServiceStatus || force == true)
			{
				currentServiceStatus = status;

				OnCurrentServiceStatusChanged();

				if (serviceMode == true)
				{
					string statusText = DescribeStatus(currentServiceStatus);

					ProgramStatus = statusText;
				}

				UpdateView();
			}
		}

		/// <summary>
		/// Refresh drops the controller's cached values so Status is read fresh. Status throws
		/// InvalidOperationException when the service cannot be found, and that becomes null.
		/// </summary>
		private System.Nullable<ServiceControllerStatus> QueryServiceStatus(ServiceController controller)
		{
			controller.Refresh();

			try
			{
				return controller.Status;
			}
			catch (InvalidOperationException)
			{
				return null;
			}
		}

		/// <summary>
		/// Running, StartPending and Stopped each get their own text. Every other state, such as
		/// Paused or StopPending, shares a generic unknown text, and null gets a separate
		/// state-unknown text.
		/// </summary>
		internal static string DescribeStatus(System.Nullable<ServiceControllerStatus> status)
		{
			string text;

			if (status == null)
			{
				text = Localizations.Strings.ServiceHostStatusStateUnknown;
			}
			else
			{
				if (status == System.ServiceProcess.ServiceControllerStatus.Running)
				{
					text = Localizations.Strings.ServiceHostStatusRunning;
				}
				else
				{
					if (status == System.ServiceProcess.ServiceControllerStatus.StartPending)
					{
						text = Localizations.Strings.ServiceHostStatusStarting;
					}
					else
					{
						if (status == ServiceControllerStatus.Stopped)
						{
							text = Localizations.Strings.ServiceHostStatusStopped;
						}
						else
						{
							text = Localizations.Strings.ServiceHostStatusUnknown;
						}
					}
				}
			}

			return text;
		}

		/// <summary>
		/// Chooses what fills the window. In service mode, Running shows the host view,
		/// StartPending or ContinuePending shows the spinner, and anything else shows nothing. In
		/// user mode, Idle shows nothing, Running shows the host view, and Starting or Stopping
		/// shows the spinner; for example, StartHost moving Idle to Starting switches None to
		/// Service.
		/// </summary>
		private void UpdateView()
		{
			ViewMode mode = ViewMode.None;

			if (serviceMode == true)
			{
				if (currentServiceStatus == System.ServiceProcess.ServiceControllerStatus.Running)
				{
					mode = ViewMode.UserHost;
				}
				else
				{
					if (currentServiceStatus == ServiceControllerStatus.StartPending ||
							currentServiceStatus == ServiceControllerStatus.ContinuePending)
					{
						mode = ViewMode.Service;
					}
				}
			}
			else
			{
				if (this.UserModeState != RequestStage.Idle)
				{
					mode = this.UserModeState == RequestStage.Running ? ViewMode.UserHost : ViewMode.Service;
				}
			}

			// Switching only on a change keeps the spinner from being rebuilt on every one-second
			// status tick.
			if (mode != this.viewMode)
			{
				SetViewMode(mode);
			}
		}

		/// <summary>
		/// Tears down the current view before showing the new one. This keeps busyIndicator
		/// non-null exactly while viewMode is Service, which ShowBusyIndicator(false) relies on.
		/// </summary>
		private void SetViewMode(ViewMode mode)
		{
			if (viewMode == ViewMode.Service)
			{
				ShowBusyIndicator(false);
			}
			else
			{
				if (viewMode == ViewMode.UserHost)
				{
					ShowBrowser(false);
				}
			}

			viewMode = mode;

			if (mode == ViewMode.Service)
			{
				ShowBusyIndicator(true);
			}
			else
			{
				if (mode == ViewMode.UserHost)
				{
					ShowBrowser(true);
				}
			}
		}

		private void ShowBusyIndicator(bool show)
		{
			if (show == true)
			{
				busyIndicator = new BusyIndicator();
				// The spinner takes the host container's margin and is added to contentGrid over
				// the whole layout, not inside hostContainer.
				busyIndicator.SpinnerView.Margin = hostContainer.Margin;

				contentGrid.Children.Add(busyIndicator.SpinnerView);
			}
			else
			{
				contentGrid.Children.Remove(busyIndicator.SpinnerView);

				// Dispose stops the spinner's timer, so the removed panel is no longer animated.
				busyIndicator.Dispose();
				busyIndicator = null;
			}
		}

		/// <summary>
		/// Hides or shows hostContainer as well as the three navigation buttons.
		/// </summary>
		private void SetNavigationVisibility(Visibility visibility)
		{
			forwardButton.Visibility = visibility;
			homeButton.Visibility = visibility;
			backButton.Visibility = visibility;
			hostContainer.Visibility = visibility;
		}

		private static int GetServiceProcessId()
		{
			string commandLine = GetServiceCommandLine(Localizations.Strings.ProgramDisplayText);

			string marker = Localizations.Strings.Segment;
			// The service command line is expected to contain the marker followed by a quoted
			// Base64 JSON argument. The process id is read from the first entry of its list. If no
			// process matches, commandLine is null, and then or without the marker the id is -1.
			int markerIndex = commandLine == null ? -1 : commandLine.LastIndexOf(marker);
			if (markerIndex < 0)
				return -1;
			// For a marker followed by a space and "abc", start lands on a and end on the closing
			// quote, so encoded is abc.
			int start = commandLine.IndexOf("\"", markerIndex + marker.Length) + 1;
			int end = commandLine.IndexOf("\"", start);
			string encoded = commandLine.Substring(start, end - start);

			return (int)((JArray)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)))[Localizations.Strings.SegmentList])[0]["process_id"];
		}

		/// <summary>
		/// Runs the WQL query formatted from FormatQuery with serviceName and returns the
		/// CommandLine property of the first match, or null when nothing matches. Both using blocks
		/// dispose the searcher and the results on the early return.
		/// </summary>
		private static string GetServiceCommandLine(string serviceName)
		{
			using (var query = new ManagementObjectSearcher(new WqlObjectQuery(string.Format(Localizations.Strings.FormatQuery, serviceName))))
			using (ManagementObjectCollection processes = query.Get())
			{
				foreach (ManagementObject process in processes)
				{
					return process.GetPropertyValue(Localizations.Strings.CommandLine).ToString();
				}
			}

			return null;
		}

		private void btnGoHome_Click(object sender, RoutedEventArgs e)
		{
			webBrowser.Navigate(homeUrl);

			UpdateNavigation();

			webBrowser.Focus();
		}

		/// <summary>
		/// Navigation errors are swallowed unless TaskRunner.IsFatal reports them as fatal; the
		/// buttons are refreshed either way.
		/// </summary>
		private void btnGoBack_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				webBrowser.GoBack();
			}
			catch (Exception fault)
			{
				if (TaskRunner.IsFatal(fault))
				{
					throw;
				}
			}

			UpdateNavigation();

			webBrowser.Focus();
		}

		/// <summary>
		/// Uses the same error handling as btnGoBack_Click.
		/// </summary>
		private void btnGoForward_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				webBrowser.GoForward();
			}
			catch (Exception fault)
			{
				if (TaskRunner.IsFatal(fault))
				{
					throw;
				}
			}

			UpdateNavigation();

			webBrowser.Focus();
		}

		private void webbrowser_Navigated(object sender, NavigationEventArgs e)
		{
			UpdateNavigation();
		}

		/// <summary>
		/// While the host is not Idle, the close is cancelled and the window hidden. A running host
		/// is stopped, and HandleHostStopped retries the close; in Starting or Stopping, the close
		/// waits for that callback. In service mode the method only leaves the mode and does not
		/// stop the service.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (userModeState != RequestStage.Idle)
			{
				e.Cancel = true;

				Hide();

				closeRequested = true;

				if (userModeState == RequestStage.Running)
				{
					StopHostWithCallback(null);
				}
			}

			if (serviceMode == true)
			{
				StopServiceMode();
			}
		}

		/// <summary>
		/// Compares the data directory and language before and after the modal dialog. In user mode
		/// a change restarts the host, through StopHostWithCallback when it is not Idle or directly
		/// when it is.
		/// </summary>
		private void ShowSettings(bool initial)
		{
			string dataDirectory = settings.DataDirectory;
			int languageId = settings.LanguageId;

			ServiceSettingsWindow window = new ServiceSettingsWindow(this, initial);

			this.settingsDialogOpen = true;

			try
			{
				window.ShowDialog();
			}
			finally
			{
				this.settingsDialogOpen = false;
			}

			// For example, switching language while Running stops the session with restart.Restart
			// as the stop callback, and restartAction is set to RestartHost. Service mode never
			// restarts the host here.
			if (settings.DataDirectory != dataDirectory || settings.LanguageId != languageId)
			{
				if (serviceMode == false)
				{
					RestartContext restart = new RestartContext();
					restart.restartAction = RestartHost;

					if (userModeState != RequestStage.Idle)
					{
						StopHostWithCallback(restart.Restart);
					}
					else
					{
						restart.restartAction();
					}
				}
			}
		}

		/// <summary>
		/// Settings is enabled only in Idle and Running, the two states from which ShowSettings can
		/// start or stop the host without StartHost or StopHostWithCallback throwing.
		/// </summary>
		private void UpdateSettingsAvailability()
		{
			bool enabled = userModeState == RequestStage.Idle ||
			               userModeState == RequestStage.Running;

			this.settingsMenuItem.IsEnabled = enabled;
		}

		/// <summary>
		/// Binding to port 0 lets the operating system pick a free loopback port. The listener is
		/// stopped at once and only the number is kept.
		/// </summary>
		private int FindFreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

			listener.Start();

			try
			{
				return ((IPEndPoint)listener.LocalEndpoint).Port;
			}
			finally
			{
				listener.Stop();
			}
		}

		/// <summary>
		/// The message appears only when the licence dialog returns OK, and its wording differs
		/// between user mode and service mode.
		/// </summary>
		private void licenseMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (Traeger.Dialogs.LicenseDialog.Show(Bootstrap.License.acs, Localizations.Strings.LicenseWindowTitle, null, default(System.Nullable<Traeger.ProductRetailer>), null) == System.Windows.Forms.DialogResult.OK)
			{
				MessageDialog dialog = new MessageDialog();

				string modeText;

				if (serviceMode == false)
				{
					modeText = Localizations.Strings.LicenseChangedUserMode;
				}
				else
				{
					modeText = Localizations.Strings.LicenseChangedServiceMode;
				}

				dialog.Content = Localizations.Strings.LicenseChangedContentStart + modeText + Localizations.Strings.LicenseChangedContentEnd;
				dialog.MainInstruction = Localizations.Strings.LicenseChangedMainInstruction;
				dialog.Title = Localizations.Strings.LicenseChangedTitle;
				dialog.Flags = MessageDialog.DialogFlags.AllowClosingOnEscape;
				dialog.MainIcon = MessageDialog.MessageIcon.Information;
				dialog.CommonButtons = MessageDialog.ButtonSet.Ok;
				dialog.Show(this);
			}
		}

		private void settingsMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ShowSettings(false);
		}

		private void infoMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ShowAbout();
		}

		private void ShowAbout()
		{
			AboutWindow window = new AboutWindow(this);

			window.ShowDialog();
		}

		private void HandleUrlCheckTick(object _s, EventArgs _o)
		{
			UpdateNavigation();
		}

		/// <summary>
		/// Runs after the host stops or a start is abandoned. With a close pending, it stops a host
		/// that reached Running in the meantime; otherwise it calls Close, which Window_Closing
		/// lets through only once userModeState is Idle. Without a pending close, it refreshes the
		/// view.
		/// </summary>
		private void HandleHostStopped()
		{
			UpdateSettingsAvailability();

			if (closeRequested)
			{
				if (UserModeState == RequestStage.Running)
				{
					StopHostWithCallback(null);

					return;
				}

				Close();

				return;
			}

			UpdateView();
		}

		private void RestartHost()
		{
			StartHost();
		}

		private sealed partial class HostStartContext
		{
			/// <summary>
			/// StartHost sets this to HandleHostStopped.
			/// </summary>
			public System.Action onStopped;
			public MainWindow owner;
		}

		private sealed partial class RunContext
		{
			public MainWindow owner;
			public System.Action action;
		}

		private sealed partial class ThreadContext
		{
			/// <summary>
			/// Session captured by StopHostWithCallback for the worker to stop.
			/// </summary>
			public ThemeSession hostRunner;
			public System.Action afterStop;
			public RunContext context;
			public System.Action completion;
		}

		private sealed partial class RestartContext
		{
			/// <summary>
			/// Set to RestartHost; restart.Restart is passed to StopHostWithCallback as the stop
			/// callback.
			/// </summary>
			public System.Action restartAction;
		}

		/// <summary>
		/// None shows neither the spinner nor the host view, Service shows the busy spinner, and
		/// UserHost shows the host view through ShowBrowser.
		/// </summary>
		private enum ViewMode
		{
			None = 0,
			Service = 1,
			UserHost = 2,
		}
	}
}
