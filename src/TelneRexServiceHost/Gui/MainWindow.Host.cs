using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using App.Pipeline;

namespace TelneRexServiceHost.Gui
{
	public partial class MainWindow
	{
		// The navigation buttons follow the browser: shown with it, and enabled where it can go.
		private void UpdateNavigation()
		{
			SetNavigationVisibility(webBrowser == null ? Visibility.Hidden : Visibility.Visible);

			if (webBrowser == null)
			{
				return;
			}

			backButton.IsEnabled = webBrowser.CanGoBack;
			forwardButton.IsEnabled = webBrowser.CanGoForward;
			homeButton.IsEnabled = webBrowser.Source == null || webBrowser.Source.ToString() != homeUrl;
		}

		// Shows the host's pages in a browser, or removes the browser. The home page is the
		// user-mode host on its port, or the service on its configured port.
		private void ShowBrowser(bool show)
		{
			if (show == true)
			{
				int hostPort = serviceMode ? settings.ServicePort.GetValueOrDefault() : port;
				homeUrl = "http://127.0.0.1:" + hostPort.ToString(CultureInfo.InvariantCulture) + "/";

				webBrowser = new WebBrowser();
				webBrowser.Navigated += webbrowser_Navigated;
				hostContainer.Children.Add(webBrowser);
				webBrowser.Navigate(homeUrl);

				urlCheckTimer.IsEnabled = true;
			}
			else
			{
				urlCheckTimer.IsEnabled = false;

				hostContainer.Children.Remove(webBrowser);
				webBrowser.Dispose();
				webBrowser = null;
			}

			UpdateNavigation();
		}

		private sealed partial class HostStartContext
		{
			// Starts the host on the worker thread and reports the outcome on the UI thread. The
			// stop callback runs either way, so a close requested meanwhile is carried out.
			public void StartOnWorker()
			{
				Exception failure = null;

				try
				{
					owner.hostSession.Start(owner.port);
				}
				catch (Exception ex)
				{
					if (TaskRunner.IsFatal(ex))
					{
						throw;
					}

					failure = ex;
				}

				owner.Dispatcher.Invoke(new Action(delegate
				{
					owner.userModeState = failure == null ? RequestStage.Running : RequestStage.Idle;
					owner.ProgramStatus = failure == null ? Localizations.Strings.ServiceHostStatusRunning : failure.Message;

					onStopped();
				}));
			}
		}

		private sealed partial class RunContext
		{
			// Runs on the UI thread once the host has stopped, then hands on to the caller's action.
			public void OnStopped()
			{
				owner.userModeState = RequestStage.Idle;
				owner.hostSession = null;
				owner.ProgramStatus = Localizations.Strings.ServiceHostStatusNotRunning;

				owner.HandleHostStopped();

				if (action != null)
				{
					action();
				}
			}
		}

		private sealed partial class ThreadContext
		{
			// Stops the host on the worker thread, then reports on the UI thread.
			public void StopOnWorker()
			{
				try
				{
					hostRunner.Stop();
				}
				catch (Exception ex)
				{
					if (TaskRunner.IsFatal(ex))
					{
						throw;
					}

					TaskRunner.HandleException(ex);
				}

				context.owner.Dispatcher.Invoke(afterStop);
			}
		}

		private sealed partial class RestartContext
		{
			public void Restart()
			{
				restartAction();
			}
		}
	}
}
