// Stand-in for the ValsaNo05 client that Setup installs: the real client is a whole other program
// that can't be had here. It answers only what the installer and its service ask of it.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

static class Client {
	[STAThread]
	static int Main(string[] args) {
		var exe = Assembly.GetExecutingAssembly().Location;
		// NetworkServiceSetup installs this file as KLL05Network.exe, which the service control
		// manager starts as the network service.
		if (Path.GetFileName(exe) == "KLL05Network.exe") {
			ServiceBase.Run(new ServiceBase { ServiceName = "KLL05Network" });
			return 0;
		}
		// --quit closes the running copy of this same file; StopApp waits for it to go.
		if (Array.IndexOf(args, "--quit") >= 0) {
			foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
				using (process)
					try {
						if (process.Id != Process.GetCurrentProcess().Id &&
							string.Equals(process.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase))
							process.CloseMainWindow();
					} catch { }
			return 0;
		}
		// --initialize-preferences, --upgrade-preferences, --self-test and --cleanup have nothing
		// to set up or remove here.
		if (args.Length > 0) return 0;
		Application.Run(new Form { Text = "ValsaNo05", ClientSize = new System.Drawing.Size(320, 120) });
		return 0;
	}
}
