using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

internal static partial class NetworkServiceSetup {
	// Access rights, service type, start type and error control from the Win32 service API.
	private const uint ManagerConnect = 0x1, ManagerCreateService = 0x2;
	private const uint ServiceQueryStatus = 0x4, ServiceAllAccess = 0xF01FF, Delete = 0x10000;
	private const uint OwnProcess = 0x10, DemandStart = 3, ErrorNormal = 1;
	private const int ServiceDoesNotExist = 1060;

	private static IntPtr OpenManager(uint access) {
		var manager = OpenSCManager(null, null, access);
		if (manager == IntPtr.Zero) throw new Win32Exception();
		return manager;
	}

	// Returns IntPtr.Zero when the service does not exist.
	private static IntPtr OpenExisting(IntPtr manager, uint access) {
		var service = OpenService(manager, Name, access);
		var error = Marshal.GetLastWin32Error();
		if (service == IntPtr.Zero && error != ServiceDoesNotExist) throw new Win32Exception(error);
		return service;
	}

	/// <summary>
	/// Registers the service to run Root\KLL05Network.exe in its own process as LocalSystem,
	/// started on demand, or updates an existing registration to that.
	/// </summary>
	private static void Configure() {
		var binary = "\"" + Path.Combine(Root, "KLL05Network.exe") + "\"";
		var display = ProductInfo.DisplayName + " 网络服务";
		var manager = OpenManager(ManagerConnect | ManagerCreateService);
		try {
			var service = OpenExisting(manager, ServiceAllAccess);
			var created = service == IntPtr.Zero;
			if (created)
				service = CreateService(manager, Name, display, ServiceAllAccess, OwnProcess, DemandStart, ErrorNormal,
					binary, null, IntPtr.Zero, null, null, null);
			if (service == IntPtr.Zero) throw new Win32Exception();
			try {
				if (!created && !ChangeServiceConfig(service, OwnProcess, DemandStart, ErrorNormal, binary, null,
					IntPtr.Zero, null, "LocalSystem", "", display))
					throw new Win32Exception();
				GrantOwnerStart(service);
				ConfigureRecovery(service);
			} finally { CloseServiceHandle(service); }
		} finally { CloseServiceHandle(manager); }
	}

	/// <summary>
	/// Stops the service if it exists and waits until its process has exited, so its folder can
	/// be moved.
	/// </summary>
	private static void Stop() {
		var manager = OpenManager(ManagerConnect);
		try {
			var service = OpenExisting(manager, ServiceQueryStatus);
			if (service == IntPtr.Zero) return;
			ServiceStatusProcess status; int needed;
			try {
				if (!QueryServiceStatusEx(service, 0, out status, Marshal.SizeOf(typeof(ServiceStatusProcess)), out needed))
					throw new Win32Exception();
			} finally { CloseServiceHandle(service); }
			using (var controller = new ServiceController(Name)) {
				if (controller.Status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending)
					controller.Stop();
				controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
			}
			// A stopped service reports no process; a process that is already gone throws ArgumentException.
			if (status.pid != 0)
				try {
					using (var process = Process.GetProcessById((int)status.pid))
						if (!process.WaitForExit(25000)) throw new IOException("网络服务进程未退出");
				} catch (ArgumentException) { }
		} finally { CloseServiceHandle(manager); }
	}

	/// <summary>
	/// Deletes the service's registration; a service that does not exist is no error.
	/// </summary>
	private static void RemoveRegistration() {
		var manager = OpenManager(ManagerConnect);
		try {
			var service = OpenExisting(manager, Delete);
			if (service == IntPtr.Zero) return;
			try { if (!DeleteService(service)) throw new Win32Exception(); }
			finally { CloseServiceHandle(service); }
		} finally { CloseServiceHandle(manager); }
	}
}
