/*
 * Prompts for a new administrator password and applies it when the window closes, not when a
 * button is clicked. The passwordHandled flag decides this: Window_Closing resets the password
 * through the host interface only while the flag is false, and it refuses to close on an empty
 * entry. In standalone mode the flag starts false and Cancel is enabled; otherwise it starts true,
 * so closing applies nothing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace App.Pipeline
{
	internal partial class AdminPasswordWindow : Window
	{
		private readonly bool standalone;
		private readonly TelneRexServiceHost.Gui.MainWindow mainWindow;
		private bool passwordHandled;

		public AdminPasswordWindow(bool standalone, TelneRexServiceHost.Gui.MainWindow mainWindow, Window owner)
		{
			InitializeComponent();

			this.standalone = standalone;
			this.mainWindow = mainWindow;
			Owner = owner;

			cancelButton.IsEnabled = standalone == true;

			passwordHandled = standalone == false;

			passwordBox.Focus();
		}

		/// <summary>
		/// Initializes the host interface for the given data directory before resetting, so each
		/// reset targets the directory passed in.
		/// </summary>
		private void ResetAdminPassword(string password, string dataDirectory)
		{
			TelneRex.Code.ServiceHostInterface.HostInterface.Initialize(dataDirectory);
			TelneRex.Code.ServiceHostInterface.HostInterface.ResetAdminPassword(password);
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (passwordHandled == false)
			{
				string password = passwordBox.Password;

				// An empty password resets nothing and keeps the window open with a warning.
				if (password.Length == 0)
				{
					e.Cancel = true;

					new MessageDialog
					{
						Title = Localizations.Strings.LicenseActivationWindowTitle,
						MainInstruction = Localizations.Strings.LicenseActivationWindowMainInstruction,
						Content = Localizations.Strings.LicenseActivationWindowContent,
						MainIcon = MessageDialog.MessageIcon.Warning,
						MainUpdateIcon = MessageDialog.MessageIcon.Warning,
						CommonButtons = MessageDialog.ButtonSet.Ok,
						Flags = MessageDialog.DialogFlags.AllowClosingOnEscape,
					}
					.Show(this);

					return;
				}

				// Reads the data directory from the main window's settings, so mainWindow must be
				// non-null whenever a reset can run.
				ResetAdminPassword(password, this.mainWindow.Settings.DataDirectory);
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// Marking the password handled lets Cancel close the window without a reset. OK leaves
			// it unset, so Window_Closing applies the password.
			passwordHandled = true;
		}

		/// <summary>
		/// Only closes the window; any reset happens in Window_Closing.
		/// </summary>
		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
