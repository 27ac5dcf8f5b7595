/*
 * Registers the service with Windows at install time. RunInstaller lets install tools find this
 * installer, which installs the service to start automatically under the LocalSystem account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using CardioLog.API;

namespace CardioLog.Services
{
	/// <summary>
	/// Summary description for MonitorInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class MonitorInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Sets the service and display names and the automatic start mode in InitializeComponent.
		/// </summary>
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		/// <summary>
		/// Runs the service process as LocalSystem, so the null user name and password are not
		/// used.
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MonitorInstaller()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.DisplayName = "CardioLog Lite Diagnostics Service";
			this.serviceInstaller1.ServiceName = "CardioLog Lite Diagnostics Service";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// MonitorInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                                                                           this.serviceInstaller1,
                                                                           this.serviceProcessInstaller1});

		}
		#endregion

		private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			
		}

	}
}
