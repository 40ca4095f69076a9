/*
 * Registers the executable as an automatic LocalSystem service when run through
 * ManagedInstallerClass.InstallHelper. Before installing, it rewrites the service's command line
 * to add -RunAsService and, when a configuration was given, -Program with that configuration in
 * Base64. InstallViaHelper stores the configuration in a static field, runs the install in-process
 * so that OnBeforeInstall can read the field, and then starts the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Text;



namespace TelneRexServiceHost.ServiceSupport
	{
   	[RunInstaller(true)]
	public partial class ProjectInstaller : Installer
		{
		private ServiceProcessInstaller process;
		private ServiceInstaller service;

		/// <summary>
		/// Set only in InstallViaHelper under programSyncRoot and read in OnBeforeInstall during
		/// the same InstallHelper call.
		/// </summary>
		internal static string EncodedArguments = null;
		static readonly object programSyncRoot = new object();

		public ProjectInstaller()
			{
			InitializeComponent();
			service.ServiceName = "S7_OPCUA_TelneRex_Service_TIS";
			service.DisplayName = "S7 OPC UA & TelneRex TIS Service";
			}

		void InitializeComponent()
			{
			this.process = new ServiceProcessInstaller();
			this.service = new ServiceInstaller();

			// process 
			this.process.Account = ServiceAccount.LocalSystem;
			this.process.Username = null;
			this.process.Password = null;
			// service 
			this.service.StartType = ServiceStartMode.Automatic;
			// ProjectInstaller 
			this.Installers.AddRange(new Installer[] { this.process, this.service });
			}

		/// <summary>
		/// Quotes the path unless its second character is a space or it is at most one character
		/// long. For example, C:\a\Host.exe becomes "C:\a\Host.exe" followed by a space and the
		/// expression.
		/// </summary>
		static string PostFixCommand (
			string commandContext,
			string commandExpression
			)
			{
			if( commandContext.Length > 1 && commandContext[1] != ' ' )
				commandContext = '\"' + commandContext + '\"';
			commandContext += " " + commandExpression;
			return commandContext;
			}
		protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
			{
			// The installer registers the rewritten assemblypath as the service's command line:
			// the quoted executable, then -RunAsService, then optionally -Program= with the quoted
			// Base64 text.
			Context.Parameters[ @"assemblypath" ] = 
				  PostFixCommand( 
					Context.Parameters[ @"assemblypath" ],
					"-RunAsService" 
					+ ( (EncodedArguments != null)
					  ? " -Program=\"" + EncodedArguments + "\""
					  : ""
					  )
					);

			// The base call comes after the rewrite so that installation uses the modified path.
			base.OnBeforeInstall(savedState);
            }
		protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
			{
			base.OnBeforeUninstall(savedState);
			}

		internal static void InstallViaHelper(string altprogram)
			{
			lock (programSyncRoot)
				{
				// A null configuration clears any earlier value, so a later install does not reuse
				// an old configuration.
				ProjectInstaller.EncodedArguments = ( altprogram != null )
				                         ? EncodedArguments = Convert.ToBase64String( System.Text.Encoding.UTF8.GetBytes( altprogram ) )
				                         : null;
				// The lock is held across InstallHelper so that no other thread can change
				// EncodedArguments before OnBeforeInstall reads it.
				ManagedInstallerClass.InstallHelper(new[] { Assembly.GetEntryAssembly().Location } );
				}
			// Runs outside the lock and throws if the service is not Running within 30 seconds.
			StartService("S7_OPCUA_TelneRex_Service_TIS");
			}
		internal static void StartService(string serviceName)
			{
			using( var controller = new ServiceController( serviceName ) )
				{
				controller.Start();
				controller.WaitForStatus( ServiceControllerStatus.Running, TimeSpan.FromSeconds( 30 ) );
				}
			}
		internal static void UninstallViaHelper()
			{
			// The "/u" switch makes InstallHelper uninstall the service registered from this
			// executable.
			ManagedInstallerClass.InstallHelper(new[] { "/u" , Assembly.GetEntryAssembly().Location } );
			}
		}
	}
