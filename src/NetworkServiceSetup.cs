/*
 * Installs, checks and removes a per-account Windows service whose name and folders come from a
 * hash of an owner SID, using advapi32 calls alongside ServiceController. Install locks down the
 * parent and data folders, unpacks an embedded payload into a staging folder, and swaps it into
 * place while keeping the old folder as a backup. It then configures and starts the service, and
 * if any of those steps throws, it rolls back the swap and the service state. A marker file
 * holding the SID ties a folder to its account, and Check refuses reparse points on every path
 * touched.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

internal static partial class NetworkServiceSetup {
	/// <summary>
	/// Null until SetOwner succeeds. While it is null, Sid falls back to the current process user,
	/// so Name, Root and the marker contents all follow whichever account is active.
	/// </summary>
	private static string ownerSid = null;

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern IntPtr OpenSCManager(string machine, string database, uint access);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access, uint type,
		uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error,
		string binary, string group, IntPtr tag, string dependencies, string account, string password, string display);


	/// <summary>
	/// Mirrors the native SERVICE_FAILURE_ACTIONS layout, so the field order must stay as is
	/// because the struct is passed by reference to ChangeServiceConfig2.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct ServiceFailureActions {
		public uint resetPeriod;
		public IntPtr rebootMessage;
		public IntPtr command;
		public uint actionCount;
		public IntPtr actions;
	}

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref ServiceFailureActions actions);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool DeleteService(IntPtr service);

	[DllImport("advapi32.dll")]
	private static extern bool CloseServiceHandle(IntPtr handle);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string descriptor, uint revision,
		out IntPtr security, out uint size);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool SetServiceObjectSecurity(IntPtr service, uint information, IntPtr security);

	[DllImport("kernel32.dll")]
	private static extern IntPtr LocalFree(IntPtr memory);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatusProcess status,
		int size, out int needed);

	[StructLayout(LayoutKind.Sequential)]
	private struct ServiceStatusProcess {
		public uint type;
		public uint state;
		public uint accepted;
		public uint win32Exit;
		public uint specificExit;
		public uint checkpoint;
		public uint hint;
		public uint pid;
		public uint flags;
	}

	private static string Sid {
		get { return ownerSid ?? WindowsIdentity.GetCurrent().User.Value; }
	}

	/// <summary>
	/// Accepts only an account SID written in canonical form, since a spelling that parses but
	/// differs from parsed.Value is rejected. Translate throws when the SID maps to no account, so
	/// ownerSid is set only after all three checks pass.
	/// </summary>
	public static void SetOwner(string value) {
		var parsed = new SecurityIdentifier(value);
		if (!parsed.IsAccountSid() || parsed.Value != value) { throw new ArgumentException("网络服务的安装账户无效"); }
		parsed.Translate(typeof(NTAccount));
		ownerSid = value;
	}
	/// <summary>
	/// Hashes the UTF-8 SID with SHA-256 and keeps the first 16 lowercase hex digits (8 bytes),
	/// giving each account a stable service and folder name.
	/// </summary>
	private static string Name {
		get {
			using (var sha = SHA256.Create()) {
				var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Sid));
				return "KLL05Network-" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 16);
			}
		}
	}
	private static string Root {
		get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "KuaiLianLian05Network", Name); }
	}

	/// <summary>
	/// Walks from the full path up through every ancestor until GetDirectoryName yields null at the
	/// root, and throws if any existing item is a reparse point. Parts that do not exist yet are
	/// skipped.
	/// </summary>
	private static void Check(string path) {
		for (var item = Path.GetFullPath(path); !string.IsNullOrEmpty(item);
			item = Path.GetDirectoryName(item))
			if ((Directory.Exists(item) || File.Exists(item)) &&
				(File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
				throw new Exception("网络服务目录不能包含链接");
	}

	/// <summary>
	/// Creates the folder if needed and replaces its DACL with a protected one that drops inherited
	/// rules. Administrators and SYSTEM get inheritable full control, and Users get read and
	/// execute only when usersRead is true. Ownership moves to Administrators only if it differs.
	/// </summary>
	private static void Protect(string path, bool usersRead) {
		Check(path);
		Directory.CreateDirectory(path);
		var security = new DirectorySecurity();
		security.SetAccessRuleProtection(true, false);
		var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
		if (!Directory.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier)).Equals(administrators))
			security.SetOwner(administrators);
		var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
		foreach (var sid in new[] { administrators, system })
			security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None, AccessControlType.Allow));
		if (usersRead)
			security.AddAccessRule(new FileSystemAccessRule(
				new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
				FileSystemRights.ReadAndExecute,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None, AccessControlType.Allow));
		try {
			Directory.SetAccessControl(path, security);
		} catch (Exception ex) {
			throw new IOException("无法维护网络服务目录权限：" + path, ex);
		}
	}

	public static bool Exists {
		get { foreach (var item in ServiceController.GetServices()) using (item) if (item.ServiceName == Name) return true; return false; }
	}

	/// <summary>
	/// Makes at most two tries: a failure on the first try sleeps 1.5 s and retries, and a second
	/// failure rethrows. Each try waits up to 25 s for Running and skips Start if the service
	/// already runs.
	/// </summary>
	private static void Start() {
		for (var attempt = 0; ; attempt++)
			try {
				using (var service = new ServiceController(Name)) {
					service.Refresh();
					if (service.Status != ServiceControllerStatus.Running) {
						service.Start();
						service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(25));
					}
				}
				return;
			} catch {
				if (attempt >= 1) throw;
				Thread.Sleep(1500);
			}
	}

	private static void GrantOwnerStart(IntPtr service) {
		// Protected DACL that gives SYSTEM and Administrators generic all, but gives the owner SID
		// only query config, query status, start, interrogate and read control, so that account
		// can start the service but cannot reconfigure or delete it.
		var descriptor = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;CCLCRPLORC;;;" + Sid + ")";
		IntPtr security; uint size;
		if (!ConvertStringSecurityDescriptorToSecurityDescriptor(descriptor, 1, out security, out size))
			throw new Win32Exception();
		// 4 selects the DACL. The buffer from the conversion is freed with LocalFree whether or
		// not the call succeeds.
		try { if (!SetServiceObjectSecurity(service, 4, security)) throw new Win32Exception(); }
		finally { LocalFree(security); }
	}

	private static void ConfigureRecovery(IntPtr service) {
		// (type, delay in ms) pairs: restart after 1000 ms, restart after 2000 ms, then no action,
		// so actionCount is 6 / 2 = 3. A resetPeriod of 86400 s clears the failure count after a
		// day.
		var actions = new[] { 1, 1000, 1, 2000, 0, 0 };
		var pointer = Marshal.AllocHGlobal(actions.Length * sizeof(int));
		try {
			Marshal.Copy(actions, 0, pointer, actions.Length);
			var value = new ServiceFailureActions {
				resetPeriod = 86400, actionCount = (uint)(actions.Length / 2), actions = pointer
			};
			// Level 2 is SERVICE_CONFIG_FAILURE_ACTIONS. The unmanaged array only has to live for
			// this call, so it is freed in finally.
			if (!ChangeServiceConfig2(service, 2, ref value)) throw new Win32Exception();
		} finally {
			Marshal.FreeHGlobal(pointer);
		}
	}

	/// <summary>
	/// Deletes depth-first and rechecks each folder and file before touching it, so a link inside
	/// the tree stops the removal instead of being followed.
	/// </summary>
	private static void RemoveFiles(string path) {
		Check(path);
		foreach (var item in Directory.GetDirectories(path)) RemoveFiles(item);
		foreach (var item in Directory.GetFiles(path)) { Check(item); File.Delete(item); }
		Directory.Delete(path);
	}


	public static void Install(Action<string> validate, Action afterPromotion = null) {
		var parent = Path.GetDirectoryName(Root);
		Protect(parent, true);
		var dataParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			"KuaiLianLian05Network");
		Protect(dataParent, true);
		var data = Path.Combine(dataParent, Name);
		Check(data);
		if (Directory.Exists(data)) {
			var dataOwner = Directory.GetAccessControl(data).GetOwner(typeof(SecurityIdentifier)).Value;
			// 目录名已包含账户 SID；只重新加固，拒绝管理员以下来源。
			if (dataOwner != "S-1-5-18" && dataOwner != new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value)
				throw new Exception("网络服务数据目录不可信，未更改其内容");
		}
		// Unlike the parents and the program folder, the data folder gets no Users rule.
		Protect(data, false);
		var staging = Root + ".staging-" + Guid.NewGuid().ToString("N");
		var backup = Root + ".backup-" + Guid.NewGuid().ToString("N");
		Check(Root);
		bool backupExists = false, promoted = false, stopped = false;
		// Captured before any change so rollback knows whether to deregister the service and
		// whether to restart it.
		bool existing = Exists, wasRunning = existing && IsRunning();
		// An existing Root must carry a marker holding this SID. A folder without one, or with
		// another account's SID, is refused rather than overwritten.
		if (Directory.Exists(Root) && (!File.Exists(Path.Combine(Root, "network-service.marker")) ||
			File.ReadAllText(Path.Combine(Root, "network-service.marker")) != Sid))
			throw new Exception("网络服务目录包含其他文件，未覆盖");
		Protect(staging, true);
		try {
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
				foreach (var entry in archive.Entries) {
					var destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
					// Rejects entries whose resolved path escapes staging, such as ../x. The check
					// runs before the folder-entry skip, so folder names are checked too.
					if (!destination.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
						throw new Exception("网络服务安装路径无效");
					if (entry.FullName.EndsWith("/")) continue;
					Directory.CreateDirectory(Path.GetDirectoryName(destination));
					entry.ExtractToFile(destination);
				}
			// validate sees the extracted tree before the rename, so it finds ValsaNo05.exe and
			// not KLL05Network.exe.
			validate(staging);
			File.Move(Path.Combine(staging, "ValsaNo05.exe"),
				Path.Combine(staging, "KLL05Network.exe"));
			File.WriteAllText(Path.Combine(staging, "network-service.marker"), Sid);
			// Set before Stop so that a throw from Stop still reaches the restart path in
			// rollback.
			stopped = true;
			Stop();
			if (Directory.Exists(Root)) { Directory.Move(Root, backup); backupExists = true; }
			Directory.Move(staging, Root);
			promoted = true;
			// Runs with the new files in place and before Configure. VerifyRollback passes a
			// callback here to force the rollback path.
			if (afterPromotion != null) afterPromotion();
			Configure();
			Start();
		} catch (Exception ex) {
			try {
				// Undoes the steps in reverse order: it removes the promoted folder, moves the
				// backup back, and reconfigures and restarts only when an already registered
				// service was replaced.
				if (promoted) {
					Stop();
					if (!existing) RemoveRegistration();
					RemoveFiles(Root);
				}
				if (backupExists) Directory.Move(backup, Root);
				// 只有替换已注册服务时才需要搬动后重复完整生命周期；全新安装的
				// 回滚已经移除服务注册，再次启动会把测试回滚误当成启动失败。
				if (stopped && existing) {
					if (promoted) Configure();
					if (wasRunning) Start();
				}
			} catch (Exception restoreFailure) {
				throw new IOException("网络服务安装失败，且无法恢复原服务。",
					new AggregateException(ex, restoreFailure));
			} finally {
				// Staging is removed on every failure, and errors from that cleanup are swallowed
				// so they cannot hide the original exception.
				if (Directory.Exists(staging)) try { RemoveFiles(staging); } catch { }
			}
			throw;
		}
		// The old folder is discarded only after Start succeeds. If that delete fails, the folder
		// is left behind without failing the install.
		if (backupExists) try { RemoveFiles(backup); } catch { }
	}

	/// <summary>
	/// ServiceController.Status throws when no service by that name exists, which is why Install
	/// calls this only when Exists is true.
	/// </summary>
	private static bool IsRunning() {
		using (var service = new ServiceController(Name))
			return service.Status == ServiceControllerStatus.Running;
	}

	/// <summary>
	/// Needs an installed Root, because it writes a marker file there and runs Install with fail as
	/// the post-promotion hook, expecting Setup.RollbackTestFailure. A surviving marker shows the
	/// backup was moved back, and the executable digest and running state must match their earlier
	/// values.
	/// </summary>
	public static void VerifyRollback(Action<string> validate, Action fail) {
		var executable = Path.Combine(Root, "KLL05Network.exe");
		var original = Setup.FileDigest(executable);
		bool originalRunning = IsRunning();
		var marker = Path.Combine(Root, "rollback-test-marker.txt");
		File.WriteAllText(marker, "original sandbox service directory");
		try {
			try { Install(validate, fail); }
			catch (Setup.RollbackTestFailure) {
				if (!File.Exists(marker) || !File.Exists(executable) ||
					Setup.FileDigest(executable) != original || IsRunning() != originalRunning)
					throw new IOException("网络服务回滚后的文件或服务状态有误");
				return;
			}
			// Reached when Install returns normally, meaning fail did not throw the expected
			// exception.
			throw new IOException("网络服务回滚验证未触发预期失败");
		} finally {
			if (File.Exists(marker)) File.Delete(marker);
		}
	}

	public static void Uninstall() {
		// Uses the same marker check as Install, so a folder that lacks the marker or belongs to
		// another SID is never deleted.
		Check(Root);
		if (Directory.Exists(Root) && (!File.Exists(Path.Combine(Root, "network-service.marker")) ||
			File.ReadAllText(Path.Combine(Root, "network-service.marker")) != Sid))
			throw new Exception("网络服务目录校验失败");
		Stop(); RemoveRegistration();
		if (Directory.Exists(Root)) { RemoveFiles(Root); }
	}
}
