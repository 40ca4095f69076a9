/*
 * Builds the About dialog's text from the program license and its licensed features, then keeps a
 * status label in step with the owner window. The constructor joins the license user's address and
 * contact fields, retailer, usage days, serial number, support expiry and the feature set from
 * Bootstrap.License.Features into one multi-line text for LicenseLabel. It then collapses the
 * subtitle and version labels and moves their text into the footer. It subscribes to the owner's
 * ProgramStatusChanged event, and Window_Closed removes that handler again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using TelneRexServiceHost.Gui;
using System.Reflection;
using System.Windows.Input;

namespace App.Pipeline
{
	// The About dialog.
	internal partial class AboutWindow : Window
	{
        internal const string TraegerLicenseContactInformation = "Sample Automation Ltd\n"
                                                               + "Example Road 1\n"
                                                               + "00000 Sampletown\n"
                                                               + "Tel.: +00 000 000 00 00";
        
        private readonly MainWindow mainWindow;

		// Constructor
		public AboutWindow(MainWindow owner)
		{
			this.InitializeComponent();

			// Kept as the typed MainWindow so the status handler can read ProgramStatus and
			// Window_Closed can unsubscribe.
			this.mainWindow = owner;
			this.Owner = owner;
            
            this.Title = StringTable.ge(1677);
			
            this.TitleLabel.Content = StringTable.ge(1734);
            this.FooterText.Text = StringTable.ge(1779);
            
            var user = Bootstrap.License.License.User;

			var description = new StringBuilder();			// Build license description.
			
            if (user.CompanyName != null)
			{
				description.AppendLine(user.CompanyName);
			}
			// The line is written when either part is present; a null part concatenates as empty,
			// so a street name alone yields the name followed by the separator text.
			if (user.StreetName != null || user.StreetNumber != null)
			{
				description.AppendLine(user.StreetName + StringTable.ge(510) + user.StreetNumber);
			}
			if (user.ZipCode != null || user.CityName != null)
			{
				// Uses Append, not AppendLine, so the country text lands on the same line; the
				// AppendLine below ends that line.
				description.Append(user.ZipCode + StringTable.ge(510) + user.CityName);
			}
			if (user.CountryName != null)
			{
				description.Append(StringTable.ge(1842) + user.CountryName);
			}
			// Ends the zip, city and country line, or adds an empty line if none was written; the
			// next call leaves a blank line before the contact block.
			description.AppendLine();
			description.AppendLine();
			if (user.FirstName != null || user.LastName != null)
			{
				description.AppendLine(user.FirstName + StringTable.ge(510) + user.LastName);
			}
			if (user.Email != null)
			{
				description.AppendLine(user.Email);
			}
			description.AppendLine();
			description.AppendLine(StringTable.ge(1847) + Bootstrap.License.License.User.RetailerName);
			// Without a usage-day limit a fixed text is shown; otherwise the remaining day count
			// is shown followed by a suffix text.
			description.AppendLine(StringTable.ge(1868) + (!Bootstrap.License.License.HasMaxUsageDays ? StringTable.ge(1916) : Bootstrap.License.License.RemainingUsageDays + StringTable.ge(1905)));
			if (Bootstrap.License.License.SerialNumber != null)
			{
				description.AppendLine(StringTable.ge(1933) + Bootstrap.License.License.SerialNumber);
			}
			// DateTime.MinValue means there is no support expiry date, so the line is skipped.
			if (Bootstrap.License.License.SupportExpiryDate != DateTime.MinValue)
			{
				description.AppendLine(StringTable.ge(1964) + Bootstrap.License.License.SupportExpiryDate.ToShortDateString());
			}
			description.AppendLine();
		
			var features = Bootstrap.License.Features;
		
            // Collects one text per licensed edition flag, joined below with the same separator
            // used before the country; with no flag set, the label is followed by nothing.
            var editions = new List<String>();
			if (features.AllowRemote)	
            {
                editions.Add(StringTable.ge(2011));
            }
			if (features.AllowDataExport)	
            {
                editions.Add(StringTable.ge(2018));
            }
			if (features.AllowArchive)	
            {
                editions.Add(StringTable.ge(2025));
            }
			
            description.AppendLine(StringTable.ge(2040) + string.Join(StringTable.ge(1842), editions));
			// A null limit means unlimited and shows a fixed text instead of a number; the client
			// limit below follows the same rule.
			description.AppendLine(StringTable.ge(2061) + (!features.MaxSessions.HasValue ? StringTable.ge(2098) : features.MaxSessions.Value.ToString()));
			description.AppendLine(StringTable.ge(2117) + (!features.MaxClients.HasValue ? StringTable.ge(2098) : features.MaxClients.Value.ToString()));
			
			this.LicenseLabel.Content = description.ToString();

			// License ID.
			this.SubtitleLabel.Content = StringTable.ge(1734);
			
            // Version.
			this.VersionLabel.Content = StringTable.ge(2152) + Assembly.GetExecutingAssembly().GetName().Version.ToString();
			
            // The subtitle and version labels keep their Content after being collapsed, and the
            // footer below reuses that content.
            this.LogoImage.Visibility = Visibility.Collapsed;
			this.WebsiteLabel.Visibility = Visibility.Collapsed;
			this.SubtitleLabel.Visibility = Visibility.Collapsed;
			this.VersionLabel.Visibility = Visibility.Collapsed;

			// The footer becomes subtitle, separator, version, separator, then the footer text set
			// earlier; this must run after both labels and the footer have been assigned.
			this.FooterText.Text = this.SubtitleLabel.Content + StringTable.ge(2169)
                               + this.VersionLabel.Content + StringTable.ge(2172)
                               + this.FooterText.Text;

            // Register event handlers.
            owner.ProgramStatusChanged += ProgramStatusChanged;
			// Called once directly so the label shows the current status before the first event
			// fires.
			ProgramStatusChanged();
		}

		/// <summary>
		/// Runs on each ProgramStatusChanged of the owner and copies its current ProgramStatus into
		/// the label.
		/// </summary>
		private void ProgramStatusChanged()
		{
			// Update content control.
			this.StatusLabel.Content = mainWindow.ProgramStatus;
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
		}

		private void Label_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Open the website.
			System.Diagnostics.Process.Start(StringTable.ge(1521));
		}

		/// <summary>
		/// Without this, the owner's event would keep a reference to the closed dialog and keep
		/// updating its label.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
		{
			// Unregister event handlers.
			mainWindow.ProgramStatusChanged -= ProgramStatusChanged;
		}
	}
}
