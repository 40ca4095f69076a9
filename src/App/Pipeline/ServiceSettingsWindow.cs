using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TelneRexServiceHost.Gui;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Pipeline
{
	// Settings and control of the service.
	internal partial class ServiceSettingsWindow : Window
	{
		private MainWindow OwnerWindow;

        private SettingsStore ServiceSettings;

		private bool ProgramBusy;
		private System.Windows.Forms.FolderBrowserDialog DataDirectoryChooser;
		private bool SettingsLoaded;
		private bool SettingsChanged;
		
		// Constructor.
		public ServiceSettingsWindow(MainWindow owner, bool expandAdvancedOptions)
		{	
			InitializeComponent();

			this.OwnerWindow = owner;
            this.Owner = owner;

			foreach (var languageInfo in LanguageInfo.LanguageItems.Values)
			{
                this.LanguageBox.Items.Add(languageInfo);
            }

			this.OptionsExpander.IsExpanded = expandAdvancedOptions;
            
			// Load settings.
			this.ServiceSettings = owner.Settings;
            this.DataDirectoryBox.Text = ServiceSettings.DataDirectory;
            this.PortBox.Text = (ServiceSettings.ServicePort.HasValue) ? (ServiceSettings.ServicePort.Value.ToString(CultureInfo.InvariantCulture)) : StringTable.ge(3544);
			// The stored language ID must be a key of LanguageItems, or this lookup throws.
			this.LanguageBox.SelectedItem = LanguageInfo.LanguageItems[this.ServiceSettings.LanguageId];
			
			// Register event handler.
            Action StatusChanged = delegate
            {
                this.CheckButtons();
            };
            
			owner.CurrentServiceStatusChanged += StatusChanged;
			this.Closed += delegate(object _, EventArgs __)
            {
                owner.CurrentServiceStatusChanged -= StatusChanged;
            };

			// Set only after the controls are filled, so the change handlers fired while loading
			// are ignored.
			SettingsLoaded = true;
			// An invalid stored directory counts as an unsaved change, so Install becomes the only
			// service action enabled.
			if (IsDataDirectoryValid() == false) 
				SettingsChanged = true;
			
			SetInfoHeader();
			CheckButtons();

			DataDirectoryChooser = new System.Windows.Forms.FolderBrowserDialog();
			DataDirectoryChooser.Description = StringTable.ge(3549);
			DataDirectoryChooser.SelectedPath = DataDirectoryBox.Text;
		}


		// Browse for data directory.
		private void btnBrowse_Click(object sender, RoutedEventArgs e)
		{
			if (this.DataDirectoryChooser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{	
				this.DataDirectoryBox.Text = DataDirectoryChooser.SelectedPath;
			}
		}


		// Check whether data directory exists.
		public bool IsDataDirectoryValid()
		{
			var path = this.DataDirectoryBox.Text;
			
			// Paths of two characters or fewer, such as a bare drive letter, are rejected before
			// checking the disk.
			return path.Length > 2 
				&& Directory.Exists(path);
		}


		// Keep the window open while a setup process is running.
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Canceling is forbidden while a background process is running.
			if (this.ProgramBusy)
				e.Cancel = true;
		}


		// New data directory: Update Info header to warn it is not saved.
        private void txtDataDirectory_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Ignore while loading.
			if (!this.SettingsLoaded)
			{
				return;
			}
			
			// Changing the data directory invalidates the server's state.
			this.SettingsChanged = true;
			
			SetInfoHeader();
			CheckButtons();
		}


		// New interface language: Update Info header to warn it is not saved.
		private void cboLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ignore while loading.
			if (!this.SettingsLoaded)
			{
				return;
			}
			
			// Changing the language invalidates the server's state.
			this.SettingsChanged = true;
			
			SetInfoHeader();
			CheckButtons();
		}


		// Update displayed state.
		private void CheckButtons()
		{
			var serviceStatus = this.OwnerWindow.CurrentServiceStatus;
			
			bool txtDataDirectoryIsEnabled;

			// Settings are editable only when the service is not installed (null status) and no
			// setup process runs.
			if (this.ProgramBusy == false)
				txtDataDirectoryIsEnabled = serviceStatus == null;
			else
				txtDataDirectoryIsEnabled = false;
			
			this.PortBox.IsEnabled = 
            this.BrowseButton.IsEnabled = 
            this.DataDirectoryBox.IsEnabled = txtDataDirectoryIsEnabled;

			// While busy, the buttons keep the state set by the caller and the status label is not
			// overwritten.
			if (this.ProgramBusy)
				return;

			var statusText = MainWindow.DescribeStatus(serviceStatus);
			
            ServiceStatusLabel.Content = (statusText);
            
            // Unsaved changes allow only Install; otherwise Install is offered only when no
            // service exists.
            this.InstallButton.IsEnabled = (SettingsChanged ? true : (serviceStatus == null));
            
            this.StartButton.IsEnabled = ((SettingsChanged || serviceStatus == null) ? false : serviceStatus.Value == ServiceControllerStatus.Stopped);
            
            this.StopButton.IsEnabled = ((SettingsChanged || serviceStatus == null) ? false : serviceStatus.Value == ServiceControllerStatus.Running);
            
            // Uninstall is allowed only from a settled Stopped or Running state, not while the
            // service is changing state.
            this.UninstallButton.IsEnabled = ((SettingsChanged || serviceStatus == null) ? false : serviceStatus.Value == ServiceControllerStatus.Stopped || serviceStatus.Value == ServiceControllerStatus.Running);
        }


		// Start or stop the service.
		private void OpenSetupProcess(bool start)
		{
			Action<int> refresh = delegate(int exitCode) { this.CheckButtons(); };
			
			this.OpenSetupProcess(
				start ? StringTable.ge(133) : StringTable.ge(158), 
				refresh
			);
		}
		
		// Install or uninstall the service.
        private void OpenSetupProcess(bool install, string args)
        {
            Action<int> onExit = delegate(int exitCode)
            {
                // Clears the busy flag before refreshing, or CheckButtons would return early and
                // leave all buttons disabled. After a successful run the saved settings are the
                // service's, so they no longer count as changed.
                this.ProgramBusy = false;
                if (exitCode == 0)
                    this.SettingsChanged = false;
                SetInfoHeader();
                this.CheckButtons();
            };
            
			ProgramBusy = true;
			SetInfoHeader();

            OpenSetupProcess(
				install ? StringTable.ge(10) + args : StringTable.ge(100),
				onExit
			);
        }

		// Run the program elevated with the given command.
		private void OpenSetupProcess(string command, Action<int> onExit)
		{
			var processStartInfo = new ProcessStartInfo(
				Assembly.GetEntryAssembly().Location, 
				(StringTable.ge(2678) + Convert.ToBase64String(Encoding.UTF8.GetBytes(command)) + StringTable.ge(507))
			);
            
			// UseShellExecute is required for the elevation verb to take effect.
			processStartInfo.UseShellExecute = true;
			
			processStartInfo.Verb = StringTable.ge(2737);
            
			Process setupProcess;
            try
            {
                setupProcess = Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                if (TaskRunner.IsFatal(ex))
                    throw;

                // Elevation was refused.
                if (ex is Win32Exception)
                {
                    onExit(1);
                    return;
                }

                throw;
            }

			// Wait for the process and report its exit code on the UI thread.
			new Thread(delegate()
			{
				int exitCode;
				using (setupProcess)
				{
					setupProcess.WaitForExit();
					exitCode = setupProcess.ExitCode;
				}

                this.Dispatcher.Invoke(new Action(delegate
                {
                    onExit(exitCode);
                }));
            }).Start();
		
        }
		
		// Save the settings and install the service.
		private void btnInstallService_Click_1(object sender, RoutedEventArgs e)
		{
			if (OwnerWindow.UserModeState == RequestStage.Stopping || OwnerWindow.UserModeState == RequestStage.Starting)
            {
                MessageDialog.Show(
                    this,
                    StringTable.ge(2748),
                    null,
                    StringTable.ge(2857),
                    MessageDialog.ButtonSet.Ok,
                    MessageDialog.MessageIcon.Warning
                );

                return;
            }
			
			ushort port;
			
			try
			{
				// Parse throws on empty text, non-digits and values above 65535; the error is
				// shown and nothing is saved.
				port = ushort.Parse(
					this.PortBox.Text, 
					CultureInfo.InvariantCulture
				);
			}
			catch (Exception ex)
			{
				if (TaskRunner.IsFatal(ex))
					throw;

				MessageDialog.Show(
					this, 
					ex.Message, 
					StringTable.ge(2880), 
					StringTable.ge(2919),
					MessageDialog.ButtonSet.Ok, 
					MessageDialog.MessageIcon.Error
				);
				
                return;
			}

			// Write new sub-settings.
			this.ServiceSettings.ServicePort = port;
			this.ServiceSettings.DataDirectory = this.DataDirectoryBox.Text;
			this.ServiceSettings.LanguageId = ((LanguageInfo)this.LanguageBox.SelectedItem).Id;
			// The settings must be stored before the configuration is built, and SettingsStore
			// writes nothing by itself.
			this.ServiceSettings.Save();
						
			// Update display.
			this.ProgramBusy = true;
			this.ServiceStatusLabel.Content = StringTable.ge(2930);
			this.CheckButtons();
			
			SetInfoHeader();

			// Temporarily disable control buttons.
			this.InstallButton.IsEnabled = 
            this.StartButton.IsEnabled = 
            this.StopButton.IsEnabled = 
            this.UninstallButton.IsEnabled = 
                false;
			
			var jObjData = new JObject(
				new JProperty(StringTable.ge(2995), null),
				new JProperty(StringTable.ge(3000), port),
				new JProperty(StringTable.ge(3009), null)
			);
			
			var jObjConfList = new JArray();
			jObjConfList.Add(jObjData);

			var configuration = new JObject(
				new JProperty(StringTable.ge(3026), jObjConfList),
				new JProperty(StringTable.ge(3043), ServiceSettings.DataDirectory),
				new JProperty(StringTable.ge(3070), ServiceSettings.LanguageId)
			);

			// Wrapped in a delegate so that, depending on UserModeState, it runs either after the
			// host stops or at once.
			Action installAction = delegate
			{
				this.OpenSetupProcess(true, configuration.ToString(Formatting.None));
			};

			if (this.OwnerWindow.UserModeState != RequestStage.Idle)
			{
				this.OwnerWindow.StopHostWithCallback(installAction);
				return;
			}

			installAction();
		}

		// Uninstall the service.
		private void btnUninstallService_Click_1(object sender, RoutedEventArgs e)
		{
			// ProgramBusy is set before CheckButtons, so that call only disables the inputs and
			// returns early.
			this.ProgramBusy = true;
			this.ServiceStatusLabel.Content = StringTable.ge(3091);
			
			// Temporarily disable control buttons.
			this.CheckButtons();
			this.InstallButton.IsEnabled = 
            StartButton.IsEnabled = 
            StopButton.IsEnabled = 
            UninstallButton.IsEnabled = 
                false;
			
			OpenSetupProcess(
                false, 
                null
            );
		}

		// Start the service.
		private void btnStartService_Click(object sender, RoutedEventArgs e)
		{
			this.InstallButton.IsEnabled = 
			this.StartButton.IsEnabled = 
			this.StopButton.IsEnabled = 
			this.UninstallButton.IsEnabled = 
                false;
			
			// Start and stop do not set ProgramBusy, so the window can be closed while the helper
			// runs.
			OpenSetupProcess(true);
		}

		// Stop the service.
		private void btnStopService_Click(object sender, RoutedEventArgs e)
		{
			InstallButton.IsEnabled = 
			StartButton.IsEnabled = 
			StopButton.IsEnabled = 
			UninstallButton.IsEnabled = 
                false;
			
			OpenSetupProcess(false);
			
		}
		
		// Reset the administrator password.
		private void btnResetPassword_Click(object sender, RoutedEventArgs e)
		{
			ResetUser(true);
		}
		
		// change user
		private void ResetUser(bool addUser)
		{
            var resetUserWin = new AdminPasswordWindow(addUser, OwnerWindow, this);
            
			resetUserWin.ShowDialog();
		}

		// Show in the title whether a setup process runs or the settings are not saved.
		private void SetInfoHeader()
		{
			this.Title = Localizations.Strings.LicenseWindowTitle + (this.ProgramBusy ? " ..." : this.SettingsChanged ? " *" : "");
		}

		// Store the data directory and language, save and close.
		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			this.ServiceSettings.DataDirectory = this.DataDirectoryBox.Text;
			this.ServiceSettings.LanguageId = ((LanguageInfo)this.LanguageBox.SelectedItem).Id;
			this.ServiceSettings.Save();

			Close();
		}
    }
}
