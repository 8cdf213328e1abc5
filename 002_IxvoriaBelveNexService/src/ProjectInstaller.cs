using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Ixvoria.BelveNex.Service
{
	/// <summary>
	/// What "WinIPservice.exe install" and "uninstall" run: the BelveNex service, started automatically
	/// as LocalSystem.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
			Installers.Add(new ServiceInstaller { ServiceName = "BelveNex", StartType = ServiceStartMode.Automatic });
		}
	}
}
