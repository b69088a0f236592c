/*
 * Works out the per-user paths for the program folder, data folder, maintenance copy of the setup
 * executable and both shortcuts, and finds an earlier install from the uninstall registry key or a
 * marker file in the default folder. Validate turns the typed folder into a destination and
 * rejects folders that overlap the old one or fail the fresh-folder check. Run repeats that check,
 * then tests the maintenance path, free disk space and running copies before handing the archive
 * to InstallEngine.Run. Inside its callback each shortcut, manifest, setup copy and registry
 * change is recorded on the Changes object through Save, Put or OnFailure. The constructor must
 * run first, because it sets Existing and the stored manifest hash that both later calls read.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

sealed class Registration {
	public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
	/// <summary>
	/// The two keys are subkey paths under HKEY_CURRENT_USER, and source is the path of the running
	/// setup executable.
	/// </summary>
	readonly string uninstall, chrome, source;
	[DataContract]
	sealed class HostManifest : IExtensibleDataObject {
		public ExtensionDataObject ExtensionData { get; set; }
		[DataMember(Name = "path")]
		public string Executable { get; set; }
	}
	public Registration(string local, string programs, string desktop, string executable, string uninstallKey, string chromeKey) {
		if(!Path.IsPathRooted(local) || !Path.IsPathRooted(programs) || !Path.IsPathRooted(desktop)) throw new IOException("无法定位当前账户的应用数据或快捷方式目录。");
		DefaultRoot = Path.Combine(local, "Programs", "Lanravik");
		Data = Path.Combine(local, "Lanravik");
		Setup = Path.Combine(Data, "Maintenance", "Lanravik-Setup.exe");
		Start = Path.Combine(programs, "Lanravik.lnk");
		Desktop = Path.Combine(desktop, "Lanravik.lnk");
		source = executable;
		uninstall = uninstallKey;
		chrome = chromeKey;
		using(var key = Registry.CurrentUser.OpenSubKey(uninstall)) {
			string root = key?.GetValue("InstallLocation") as string;
			if(string.IsNullOrEmpty(root)) root = DefaultRoot;
			// With no registry key, only a marker file in the default folder counts as an install;
			// otherwise Existing stays null and the run is treated as fresh.
			if(key == null && !File.Exists(Path.Combine(root, InstallEngine.Marker))) return;
			if(!Directory.Exists(root)) return;
			Existing = root;
			PreviousVersion = key?.GetValue("DisplayVersion") as string;
			markerHash = key?.GetValue("InstallManifestHash") as string;
			// A recorded folder away from the default that has no manifest hash cannot be checked,
			// so construction fails instead of treating it as a fresh install.
			if(string.IsNullOrEmpty(markerHash) && !InstallEngine.Same(root, DefaultRoot))
				throw new IOException("自定义安装位置缺少有效记录，已保留原文件。");
		}
	}
	public readonly string DefaultRoot, Data, Setup, Start, Desktop;
	public string Existing { get; private set; }
	public string PreviousVersion { get; private set; }
	string markerHash;
	public string Validate(string text, ZipArchive zip) {
			// Gives Destination the longest entry name length, at least 48: names of 30 characters
			// give 48, and one of 60 gives 60. Max throws on an archive with no entries.
			int length = Math.Max(48, zip.Entries.Max(entry => entry.FullName.Length));
			string root = InstallEngine.Destination(text, Data, source, length);
			if(Existing == null) InstallEngine.CheckFresh(root);
			else if(!InstallEngine.Same(Existing, root)) {
				// Moving an install needs a folder that neither contains nor lies inside the old
				// one; reusing the same folder skips the fresh-folder check.
				if(InstallEngine.ContainsPath(Existing, root) || InstallEngine.ContainsPath(root, Existing))
					throw new IOException("请选择与原位置相互独立的新文件夹。");
				InstallEngine.CheckFresh(root);
			}
			return root;
		}
	public void Run(ZipArchive zip, string root, bool remove, bool start, bool desktop, Action<int,string> report) {
			// Runs the validation again, so callers may pass the raw folder text.
			root = Validate(root, zip);
			string exe = Path.Combine(root, "Lanravik.exe"), oldExe = Path.Combine(Existing ?? root, "Lanravik.exe");
			bool moving = !InstallEngine.Same(exe, oldExe);
			// An uninstall must act on the recorded location, never on a newly typed one.
			if(moving && remove) throw new IOException("卸载位置与原安装位置不一致。");
			if(!InstallEngine.Same(source, Setup)) {
				InstallEngine.CheckLinks(Setup);
				// The file at the maintenance path gets saved or replaced, so it must not be a
				// link and must be an assembly with this program's name.
				if(File.Exists(Setup) && AssemblyName.GetAssemblyName(Setup).Name != Assembly.GetExecutingAssembly().GetName().Name)
					throw new IOException("维护目录中有其他程序的同名文件，已保留该文件。");
			}
			if(!remove) {
				DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
				// Needs the uncompressed entry sizes, plus the setup copy when it lands on the
				// same drive: 40 MB of entries and a 2 MB setup need 42 MB free.
				long size = zip.Entries.Sum(entry => entry.Length);
				if(InstallEngine.Same(drive.Name, Path.GetPathRoot(Setup)) && !InstallEngine.Same(source, Setup))
					size += new FileInfo(source).Length;
				if(drive.AvailableFreeSpace < size) throw new IOException("所选磁盘剩余空间不足，请清理磁盘或更换安装目录。");
			}
			// Processes whose module path cannot be read are skipped; a match on the new or old
			// executable stops the run before anything changes.
			foreach(Process process in Process.GetProcessesByName("Lanravik"))
				using(process) {
					string path;
					try {
						path = process.MainModule?.FileName;
					} catch(Win32Exception) {
						continue;
					} catch(InvalidOperationException) {
						continue;
					}
					if(InstallEngine.Same(path, exe) || InstallEngine.Same(path, oldExe))
						throw new IOException("请先退出 Lanravik，暂停 Chrome 中的 Lanravik 扩展后再试。");
				}
			InstallEngine.Run(zip, root, Existing != null, markerHash, remove, (tx, hash) => {
				Shortcut(tx, Start, exe, oldExe, !remove && start);
				Shortcut(tx, Desktop, exe, oldExe, !remove && desktop);
				if(moving && UsesChromeHost(oldExe)) MoveChromeHost(tx, oldExe, exe);
				if(remove) {
					// The host key's default value is removed only when its manifest names this
					// install's executable.
					if(UsesChromeHost(exe)) ChangeValues(tx, chrome, true, ("", null));
					if(!InstallEngine.Same(source, Setup) && File.Exists(Setup)) tx.Save(Setup);
				} else if(!InstallEngine.Same(source, Setup)) {
					string directory = Path.GetDirectoryName(Setup);
					Directory.CreateDirectory(directory);
					// The copy goes to a temporary name in the same folder, the existing file is
					// saved, and only then is it put in place; finally removes a leftover
					// temporary file.
					string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
					try {
						File.Copy(source, temporary);
						tx.Save(Setup);
						tx.Put(temporary, Setup);
					} finally {
						if(File.Exists(temporary)) File.Delete(temporary);
					}
				}
				// On uninstall only the names are used and each value is deleted; the integer
				// flags are stored as DWORD values.
				ChangeValues(tx, uninstall, remove,
					("DisplayName", "Lanravik"), ("DisplayVersion", Version), ("DisplayIcon", exe),
					("InstallLocation", root), ("UninstallString", "\"" + Setup + "\" --uninstall"), ("InstallManifestHash", hash),
					("NoModify", 1), ("NoRepair", 1));
			}, report, Existing);
		}
	static void ChangeValues(Changes tx, string path, bool remove, params (string, object)[] values) {
			using(RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) {
				// Raw values are read without expanding environment names, with their kinds, and
				// absent values are recorded as null so the restore deletes them.
				var old = values.Select(v => (v.Item1, key.GetValue(v.Item1, null,
					RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValue(v.Item1) == null ? RegistryValueKind.None : key.GetValueKind(v.Item1)))
					.ToArray();
				// The restore is registered before any value changes, so a failure partway through
				// still puts back every snapshotted value.
				tx.OnFailure(() => {
					using(var open = Registry.CurrentUser.CreateSubKey(path))
						foreach(var value in old)
							if(value.Item2 == null) open.DeleteValue(value.Item1, false);
							else open.SetValue(value.Item1, value.Item2, value.Item3);
					DeleteIfEmpty(path);
				});
				foreach(var value in values) {
					if(remove) key.DeleteValue(value.Item1, false);
					else key.SetValue(value.Item1, value.Item2);
				}
			}
			if(remove) DeleteIfEmpty(path);
		}
	/// <summary>
	/// Deletes the key only when it exists with no values and no subkeys; the false argument
	/// tolerates a key that is already gone.
	/// </summary>
	static void DeleteIfEmpty(string path) {
		using(RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
			if(key == null || key.ValueCount > 0 || key.SubKeyCount > 0) return;
		Registry.CurrentUser.DeleteSubKey(path, false);
	}
	bool UsesChromeHost(string exe) {
		using(RegistryKey key = Registry.CurrentUser.OpenSubKey(chrome)) {
			string manifest = key?.GetValue("") as string;
			// Returns true only for the manifest under Data\Windows that exists, parses and names
			// exe; unreadable or malformed files give false.
			if(!InstallEngine.Same(manifest, Path.Combine(Data, "Windows", "com.lanravik.chrome.json")) || !File.Exists(manifest)) return false;
			try {
				using(FileStream input = File.OpenRead(manifest)) {
					var serializer = new DataContractJsonSerializer(typeof(HostManifest));
					var value = (HostManifest)serializer.ReadObject(input);
					return InstallEngine.Same(value?.Executable, exe);
				}
			} catch(SerializationException) {
				return false;
			} catch(IOException) {
				return false;
			}
		}
	}
	void MoveChromeHost(Changes tx, string previous, string next) {
		string manifest = Path.Combine(Data, "Windows", "com.lanravik.chrome.json");
		InstallEngine.CheckLinks(manifest);
		var serializer = new DataContractJsonSerializer(typeof(HostManifest));
		HostManifest value;
		using(FileStream input = File.OpenRead(manifest)) value = (HostManifest)serializer.ReadObject(input);
		// The manifest is rewritten only while it still names the previous executable.
		if(!InstallEngine.Same(value.Executable, previous)) return;
		value.Executable = next;
		// CreateNew on a unique sibling name keeps the original untouched until it has been saved
		// and replaced.
		string temporary = manifest + "." + Guid.NewGuid().ToString("N");
		try {
			using(FileStream output = File.Open(temporary, FileMode.CreateNew, FileAccess.Write))
				serializer.WriteObject(output, value);
			tx.Save(manifest);
			tx.Put(temporary, manifest);
		} finally {
			if(File.Exists(temporary)) File.Delete(temporary);
		}
	}
	static void Shortcut(Changes tx, string link, string exe, string oldExe, bool wanted) {
		// A link that points elsewhere is left alone when not wanted and raises an error when
		// wanted; a link to the old executable is handed to tx.Save first.
		if(!wanted && !File.Exists(link)) return;
		dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
		try {
			if(File.Exists(link)) {
				dynamic item = shell.CreateShortcut(link);
				try {
					if(!InstallEngine.Same((string)item.TargetPath, oldExe)) {
						if(!wanted) return;
						throw new IOException("已有同名快捷方式指向其他程序。请取消勾选相应的快捷方式。\n" + link);
					}
				} finally {
					if(Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item);
				}
				tx.Save(link);
			}
			if(!wanted) return;
			Directory.CreateDirectory(Path.GetDirectoryName(link));
			dynamic created = shell.CreateShortcut(link);
			try {
				created.TargetPath = exe;
				created.WorkingDirectory = Path.GetDirectoryName(exe);
				created.IconLocation = exe + ",0";
				// Registered before Save, so a partly written link is also deleted on rollback.
				tx.OnFailure(() => File.Delete(link));
				created.Save();
				if(!File.Exists(link)) throw new IOException("未能创建快捷方式。\n" + link);
			} finally {
				if(Marshal.IsComObject(created)) Marshal.FinalReleaseComObject(created);
			}
		} finally {
			// Each COM object is released in a finally block, including on the early returns.
			if(Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
		}
	}
}
