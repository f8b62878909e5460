/*
 * Exercises the built Setup assembly by reflection. Call looks up a private static method by name,
 * and Run passes an argument array to its Run method and returns the exit code. Tests build state
 * in a per-instance scratch folder or under the current user's local application data, desktop and
 * uninstall registry key. Dispose deletes those same paths afterwards. LayInstall, Snapshot and
 * RegistrationValues record an earlier install so a test can compare disk and registry before and
 * after a run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

// Drives the built Setup.exe through its own private members, as Main and the installer join them.
public class SetupTests : IDisposable {
	/// <summary>
	/// Passing true makes a missing Setup assembly fail when the class loads, rather than returning
	/// null.
	/// </summary>
	static readonly Type Setup = Type.GetType("Setup, Setup", true);
	static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	static readonly string Target = Path.Combine(Local, "Programs", "ValsaNo05Test");
	const string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValsaNo05Test";
	static readonly string DesktopShortcut = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "syvezo 测试.lnk");
	/// <summary>
	/// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
	/// scratch folder.
	/// </summary>
	readonly string scratch = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));

	/// <summary>
	/// The C library's symlink returns 0 on success, which the link test asserts.
	/// </summary>
	[DllImport("libc")]
	static extern int symlink(string target, string link);

	static object Call(string name, params object[] args) {
		// Reflection wraps whatever Setup throws in TargetInvocationException; rethrowing the
		// inner exception lets assertions match its real type and message.
		try { return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
		catch (TargetInvocationException ex) { throw ex.InnerException; }
	}

	/// <summary>
	/// The array is wrapped in an object array so it reaches Run as its single string[] parameter
	/// instead of being spread as separate arguments.
	/// </summary>
	static int Run(params string[] args) { return (int)Call("Run", new object[] { args }); }

	static void ExtractPayload(string dir) {
		using (var zip = Setup.Assembly.GetManifestResourceStream("payload.zip"))
		using (var archive = new ZipArchive(zip)) archive.ExtractToDirectory(dir);
	}

	static Dictionary<string, string> Manifest(string dir) {
		return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
			File.ReadAllText(Path.Combine(dir, "manifest.json")));
	}

	// An earlier test install as Install leaves it: the payload, its marker and a registration.
	static void LayInstall(bool marker = true) {
		ExtractPayload(Target);
		// Passing false lays an install without app.marker, which uninstall must refuse.
		if (marker)
			File.WriteAllText(Path.Combine(Target, "app.marker"),
				(string)Setup.GetField("Marker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
		using (var key = Registry.CurrentUser.CreateSubKey(Registration)) {
			key.SetValue("DisplayName", "earlier install");
			key.SetValue("InstallLocation", Target);
		}
	}

	static Dictionary<string, string> Snapshot() {
		// Only files directly in Target are compared, keyed by name with their digest.
		return Directory.GetFiles(Target).ToDictionary(Path.GetFileName, file => (string)Call("FileDigest", file));
	}

	static Dictionary<string, object> RegistrationValues() {
		using (var key = Registry.CurrentUser.OpenSubKey(Registration))
			return key == null ? null : key.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
	}

	public void Dispose() {
		foreach (var dir in new[] { Target, DesktopShortcut, scratch })
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
		// Passing false makes this a no-op when the key was never created or is already gone.
		Registry.CurrentUser.DeleteSubKeyTree(Registration, false);
	}

	[Fact]
	public void BuiltPayloadHoldsJustItsManifestFilesAndPassesValidation() {
		ExtractPayload(scratch);
		Call("ValidatePayload", scratch);
		// Adding manifest.json to the manifest's keys means any unlisted extra file fails the
		// comparison.
		var expected = Manifest(scratch).Keys.Concat(new[] { "manifest.json" }).OrderBy(name => name);
		Assert.Equal(expected, Directory.GetFiles(scratch).Select(Path.GetFileName).OrderBy(name => name));
	}

	[Fact]
	public void FailedInstallRollsBackToTheEarlierInstall() {
		// The WebView2 runtime's registration is host state that the requirement check reads.
		using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
			key.SetValue("pv", "120.0.2210.91");
		LayInstall();
		var files = Snapshot();
		var values = RegistrationValues();
		// A directory at the shortcut path makes the run fail on the check whose message is
		// asserted below.
		Directory.CreateDirectory(DesktopShortcut);

		Assert.Equal(1, Run("--test", "--silent"));

		Assert.Contains("安装元数据路径不能指向目录或链接", File.ReadAllText(Path.Combine(Local, "ValsaNo05", "setup-test-error.log")));
		Assert.Equal(files, Snapshot());
		Assert.Equal(values, RegistrationValues());
		// No other folder starting with ValsaNo05Test may remain, so nothing from the failed run
		// is left beside the install.
		Assert.Equal(new[] { Target }, Directory.GetDirectories(Path.GetDirectoryName(Target), "ValsaNo05Test*"));
	}

	[Fact]
	public void UninstallRemovesAMarkedInstallOnly() {
		LayInstall(marker: false);
		// Without the marker the run exits with 1 and leaves the files in place.
		Assert.Equal(1, Run("--uninstall", "--test", "--silent"));
		Assert.True(File.Exists(Path.Combine(Target, "ValsaNo05.exe")));

		// Clears the first layout so the second LayInstall starts from an empty target.
		Dispose();
		LayInstall();
		Assert.Equal(0, Run("--uninstall", "--test", "--silent"));
		Assert.False(Directory.Exists(Target));
		Assert.Null(RegistrationValues());
	}

	[Fact]
	public void ValidatePayloadRefusesIncompleteEscapingOrAlteredPayloads() {
		ExtractPayload(scratch);
		var manifest = Manifest(scratch);
		Action<Dictionary<string, string>, string> refuses = (changed, message) => {
			File.WriteAllText(Path.Combine(scratch, "manifest.json"), new JavaScriptSerializer().Serialize(changed));
			Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Call("ValidatePayload", scratch)).Message);
		};
		// Each call rewrites manifest.json and expects an exact message: a dropped Uninstall.exe
		// entry, then a key escaping the folder, then altered bytes under the original manifest.
		refuses(manifest.Where(item => item.Key != "Uninstall.exe").ToDictionary(item => item.Key, item => item.Value), "安装清单不完整");
		refuses(new Dictionary<string, string>(manifest) { { "../manifest.json", "" } }, "安装清单路径错误");
		File.AppendAllText(Path.Combine(scratch, "Uninstall.exe"), "altered");
		refuses(manifest, "安装文件校验失败，请重新下载安装包。");
	}

	[Fact]
	public void RemoveInstalledFilesStopsAtALink() {
		ExtractPayload(scratch);
		var outside = Path.Combine(scratch, "outside.exe");
		var installed = Path.Combine(scratch, "ValsaNo05.exe");
		File.Move(installed, outside);
		// Arguments are the target first, then the link, so ValsaNo05.exe now points at
		// outside.exe.
		Assert.Equal(0, symlink(outside, installed));

		Assert.Equal("检测到文件链接，已停止卸载", Assert.ThrowsAny<Exception>(() => Call("RemoveInstalledFiles", scratch)).Message);
		// The file behind the link must survive the refused removal.
		Assert.True(File.Exists(outside));
	}

	[Fact]
	public void OwnerSidIsRefusedOutsideAServiceMode() {
		// S-1-5-18 is the LocalSystem SID; Run throws here instead of returning an exit code.
		Assert.Throws<UnauthorizedAccessException>(() => Run("--silent", "--owner-sid", "S-1-5-18"));
	}
}
