/*
 * Drives the setup end to end against a private sandbox: each test builds a Registration over its
 * own temporary folders and HKCU keys, runs installs, updates, moves and uninstalls with the
 * setup's embedded archive, and checks the files, install record, registry values, shortcuts and
 * Chrome host manifest left behind. A Registration is built again after each run because what it
 * reports about an earlier install comes from disk and registry at construction. Changes.Apply is
 * tested directly for rollback, and Main through its exit codes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Each test gets its own temporary folders and its own keys under HKCU, handed to Registration as
/// Main hands the real ones, and the setup's own embedded archive.
/// </summary>
public sealed class SetupTests : IDisposable {
    /// <summary>
    /// A fresh GUID per instance keeps tests apart, since xUnit makes a new instance for each test;
    /// Dispose removes the whole tree.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "lanravik-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Uninstall and Chrome both sit under this key, so deleting it in Dispose clears everything a
    /// test wrote to the registry.
    /// </summary>
    readonly string key = @"Software\Lanravik.Tests." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The archive comes from the installer's non-public static Payload, invoked with no arguments;
    /// the test owns it and disposes it.
    /// </summary>
    readonly ZipArchive zip = (ZipArchive)typeof(Installer).GetMethod("Payload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    string Local => Path.Combine(folder, "local");
    string Uninstall => key + @"\Uninstall";
    string Chrome => key + @"\Chrome";

    /// <summary>
    /// Deleting with throwOnMissingSubKey false lets tests that never wrote the registry finish
    /// cleanly.
    /// </summary>
    public void Dispose() {
        zip.Dispose();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
    }

    /// <summary>
    /// Local, Start menu and desktop folders all live under the test folder, and the installer
    /// assembly stands in as the setup file to copy.
    /// </summary>
    Registration Plan() => new Registration(Local, Path.Combine(folder, "programs"), Path.Combine(folder, "desktop"),
        typeof(Installer).Assembly.Location, Uninstall, Chrome);

    /// <summary>
    /// A null root falls back to DefaultRoot; the returned plan is new, so Existing and
    /// PreviousVersion describe the state after the run, not before it.
    /// </summary>
    Registration Install(string root = null, bool desktop = true) {
        var plan = Plan();
        plan.Run(zip, root ?? plan.DefaultRoot, false, true, desktop, (_, _) => { });
        return Plan();
    }

    /// <summary>
    /// Gives null when the key is missing; DWORD values come back boxed as int, so NoModify
    /// compares to 1.
    /// </summary>
    object Value(string path, string name) {
        using (var open = Registry.CurrentUser.OpenSubKey(path)) return open?.GetValue(name);
    }

    /// <summary>
    /// Writes a stdio native messaging host manifest whose path is the given exe, doubling
    /// backslashes for JSON, and points the Chrome key's default value at it. Creating the folder
    /// here is also what lets callers write other files into Data\Windows.
    /// </summary>
    string Manifest(Registration plan, string exe) {
        var manifest = Path.Combine(plan.Data, "Windows", "com.lanravik.chrome.json");
        Directory.CreateDirectory(Path.GetDirectoryName(manifest));
        File.WriteAllText(manifest, "{\"name\":\"com.lanravik.chrome\",\"path\":\"" + exe.Replace("\\", "\\\\") + "\",\"type\":\"stdio\"}");
        using (var open = Registry.CurrentUser.CreateSubKey(Chrome)) open.SetValue("", manifest);
        return manifest;
    }

    /// <summary>
    /// Every file with its hash, sorted, so a single string comparison catches any added, removed
    /// or altered file; empty folders are not seen.
    /// </summary>
    static string Snapshot(string root) =>
        string.Join("\n", Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(file => file)
            .Select(file => file + " " + InstallEngine.Hash(file)));

    /// <summary>
    /// Runs the real entry point with argument arrays: the first extract into a new folder gives 0,
    /// repeating it into the same folder gives 4, and a missing target or unknown switch gives 2.
    /// </summary>
    [Fact]
    public void VerifyExtractGivesItsExitCodes() {
        var main = typeof(Installer).Assembly.EntryPoint;
        var target = Path.Combine(folder, "verify");
        Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--verify-extract", target } }));
        Assert.True(File.Exists(Path.Combine(target, "Lanravik.exe")));
        Assert.True(File.Exists(Path.Combine(target, "ui", "index.html")));
        Assert.Equal(4, main.Invoke(null, new object[] { new[] { "--verify-extract", target } }));
        Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--verify-extract" } }));
        Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--unknown" } }));
    }

    /// <summary>
    /// The record holds the product name, then one "hash relative-path" line per archive file;
    /// folder entries, whose Name is empty, are not counted.
    /// </summary>
    [Fact]
    public void FreshInstallPlacesFilesRecordSetupCopyValuesAndShortcuts() {
        var plan = Install();
        var root = plan.DefaultRoot;
        var exe = Path.Combine(root, "Lanravik.exe");
        Assert.Equal(root, plan.Existing);
        Assert.Equal("0.5.0", plan.PreviousVersion);
        var record = File.ReadAllLines(Path.Combine(root, InstallEngine.Marker));
        var files = zip.Entries.Where(entry => entry.Name.Length > 0).ToList();
        Assert.Equal("Lanravik", record[0]);
        Assert.Equal(files.Count, record.Length - 1);
        foreach (var entry in files)
            Assert.Contains(InstallEngine.Hash(Path.Combine(root, entry.FullName)) + " " + entry.FullName.Replace('/', Path.DirectorySeparatorChar), record);
        // The kept setup copy must be byte-identical to the running installer, since
        // UninstallString points at it.
        Assert.Equal(InstallEngine.Hash(typeof(Installer).Assembly.Location), InstallEngine.Hash(plan.Setup));
        Assert.Equal(root, Value(Uninstall, "InstallLocation"));
        Assert.Equal(InstallEngine.Hash(Path.Combine(root, InstallEngine.Marker)), Value(Uninstall, "InstallManifestHash"));
        Assert.Equal("\"" + plan.Setup + "\" --uninstall", Value(Uninstall, "UninstallString"));
        Assert.Equal(1, Value(Uninstall, "NoModify"));
        Assert.Equal(exe, File.ReadLines(plan.Start).First());
        Assert.Equal(exe, File.ReadLines(plan.Desktop).First());
    }

    /// <summary>
    /// Passing false for the desktop flag on update removes the earlier desktop shortcut while the
    /// Start menu one stays.
    /// </summary>
    [Fact]
    public void UpdateInPlaceReplacesOwnedFilesAndDropsOldOnes() {
        var plan = Install();
        var root = plan.Existing;
        // An earlier version owned a file that this archive no longer holds.
        var old = Path.Combine(root, "ui", "old.js");
        File.WriteAllText(old, "old");
        var record = Path.Combine(root, InstallEngine.Marker);
        File.AppendAllLines(record, new[] { InstallEngine.Hash(old) + " " + Path.Combine("ui", "old.js") });
        // The registry hash is re-signed after editing the record; without it the update would
        // refuse the changed record as the next test shows.
        using (var open = Registry.CurrentUser.CreateSubKey(Uninstall)) open.SetValue("InstallManifestHash", InstallEngine.Hash(record));

        Plan().Run(zip, root, false, true, false, (_, _) => { });
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(Path.Combine(root, "Lanravik.exe")));
        // The rewritten record no longer lists ui/old.js, and the stored hash follows the new
        // record.
        Assert.Equal(InstallEngine.Hash(record), Value(Uninstall, "InstallManifestHash"));
        Assert.True(File.Exists(plan.Start));
        Assert.False(File.Exists(plan.Desktop));
    }

    /// <summary>
    /// An owned file whose hash no longer matches its record line stops the update, and the
    /// snapshot of the whole test folder shows nothing changed.
    /// </summary>
    [Fact]
    public void UpdateStopsWithoutChangesOnEditedFileOrRecord() {
        var plan = Install();
        var page = Path.Combine(plan.Existing, "ui", "index.html");
        File.AppendAllText(page, "<p>edited</p>");
        var before = Snapshot(folder);
        var error = Assert.Throws<IOException>(() => Plan().Run(zip, plan.Existing, false, true, true, (_, _) => { }));
        Assert.StartsWith("文件已被修改", error.Message);
        Assert.Equal(before, Snapshot(folder));

        // The page is still edited here, yet the record message is the one thrown, so the record
        // is checked against its registry hash before any file is.
        File.AppendAllText(Path.Combine(plan.Existing, InstallEngine.Marker), "\n");
        Assert.StartsWith("安装记录已更改", Assert.Throws<IOException>(() => Plan().Run(zip, plan.Existing, false, true, true, (_, _) => { })).Message);
    }

    /// <summary>
    /// Running with a root other than Existing moves the install: the old folder is gone and the
    /// location value, Start shortcut and Chrome manifest all follow.
    /// </summary>
    [Fact]
    public void MoveRelocatesFilesAndRewritesChromeHostManifest() {
        var plan = Install();
        var manifest = Manifest(plan, Path.Combine(plan.Existing, "Lanravik.exe"));
        var next = Path.Combine(folder, "elsewhere", "Lanravik");

        plan.Run(zip, next, false, true, false, (_, _) => { });
        Assert.False(Directory.Exists(plan.Existing));
        Assert.True(File.Exists(Path.Combine(next, "ui", "index.html")));
        Assert.Equal(next, Value(Uninstall, "InstallLocation"));
        Assert.Equal(Path.Combine(next, "Lanravik.exe"), File.ReadLines(plan.Start).First());
        // Undoes JSON escaping of slashes and backslashes so the path check holds however the
        // manifest was rewritten.
        var text = File.ReadAllText(manifest).Replace("\\/", "/").Replace("\\\\", "\\");
        Assert.Contains("\"path\":\"" + Path.Combine(next, "Lanravik.exe") + "\"", text);
        Assert.Contains("\"type\":\"stdio\"", text);
    }

    /// <summary>
    /// Uninstall removes the install folder, setup copy, shortcuts, the whole Uninstall key and the
    /// Chrome host value, but leaves other files under Data.
    /// </summary>
    [Fact]
    public void UninstallRemovesInstallAndKeepsUserData() {
        var plan = Install();
        var data = Path.Combine(plan.Data, "Windows", "settings.json");
        // Must come before the settings write, because it creates the Data\Windows folder.
        Manifest(plan, Path.Combine(plan.Existing, "Lanravik.exe"));
        File.WriteAllText(data, "{}");

        plan.Run(zip, plan.Existing, true, false, false, (_, _) => { });
        Assert.False(Directory.Exists(plan.Existing));
        Assert.False(File.Exists(plan.Setup));
        Assert.False(File.Exists(plan.Start));
        Assert.False(File.Exists(plan.Desktop));
        Assert.True(File.Exists(data));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall));
        Assert.Null(Value(Chrome, ""));
        Assert.Null(Plan().Existing);
    }

    /// <summary>
    /// The Chrome host value is removed only when its manifest names this install's exe; one naming
    /// another exe survives uninstall.
    /// </summary>
    [Fact]
    public void UninstallKeepsChromeHostOfAnotherExecutable() {
        var plan = Install();
        Manifest(plan, Path.Combine(folder, "other", "Lanravik.exe"));
        plan.Run(zip, plan.Existing, true, false, false, (_, _) => { });
        Assert.NotNull(Value(Chrome, ""));
    }

    /// <summary>
    /// Save records a file, Put moves a staged file into folders that do not yet exist, and
    /// ChangeValues is reached by reflection to set one existing and one new value; the thrown
    /// failure must undo all of them.
    /// </summary>
    [Fact]
    public void FailedStepPutsFilesFoldersAndValuesBack() {
        var kept = Path.Combine(folder, "kept.txt");
        var staged = Path.Combine(folder, "staged.txt");
        var placed = Path.Combine(folder, "new", "deeper", "placed.txt");
        Directory.CreateDirectory(folder);
        File.WriteAllText(kept, "kept");
        File.WriteAllText(staged, "staged");
        // The value exists beforehand so the rollback must restore 0.4.0, while NoModify, which is
        // new, must vanish.
        using (var open = Registry.CurrentUser.CreateSubKey(Uninstall)) open.SetValue("DisplayVersion", "0.4.0");
        var values = typeof(Registration).GetMethod("ChangeValues", BindingFlags.NonPublic | BindingFlags.Static);

        var failure = new InvalidOperationException("stop");
        // Apply rethrows the very exception object, not a wrapper, when undo succeeds.
        Assert.Same(failure, Assert.Throws<InvalidOperationException>(() => Changes.Apply(tx => {
            tx.Save(kept);
            tx.Put(staged, placed);
            values.Invoke(null, new object[] { tx, Uninstall, false, new (string, object)[] { ("DisplayVersion", "0.5.0"), ("NoModify", 1) } });
            throw failure;
        })));
        Assert.Equal("kept", File.ReadAllText(kept));
        // Both created folders, new and new\deeper, are removed, not just the placed file.
        Assert.False(Directory.Exists(Path.Combine(folder, "new")));
        Assert.Equal("0.4.0", Value(Uninstall, "DisplayVersion"));
        Assert.Null(Value(Uninstall, "NoModify"));
        // The placed file is deleted, as staged files are thrown away, and no backup is left.
        Assert.Equal(new[] { kept }, Directory.GetFileSystemEntries(folder));

        // A restore that fails too is reported with the original message.
        var error = Assert.Throws<IOException>(() => Changes.Apply(tx => {
            // When an undo step fails, the error is an IOException that carries the undo message
            // and keeps the first failure as InnerException.
            tx.OnFailure(() => throw new IOException("undo"));
            throw failure;
        }));
        Assert.Same(failure, error.InnerException);
        Assert.Contains("undo", error.Message);
    }

    /// <summary>
    /// A desktop link whose first line names another program blocks an install that wants a desktop
    /// shortcut.
    /// </summary>
    [Fact]
    public void ForeignShortcutStopsWhenWantedAndStaysWhenNot() {
        var plan = Plan();
        Directory.CreateDirectory(Path.GetDirectoryName(plan.Desktop));
        File.WriteAllLines(plan.Desktop, new[] { Path.Combine(folder, "Other.exe") });
        var error = Assert.Throws<IOException>(() => plan.Run(zip, plan.DefaultRoot, false, true, true, (_, _) => { }));
        Assert.StartsWith("已有同名快捷方式指向其他程序", error.Message);
        // Checked before any change: no files under the install root's parent, no Start shortcut,
        // no Uninstall key.
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(plan.DefaultRoot)));
        Assert.False(File.Exists(plan.Start));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall));

        // Without a desktop shortcut the same install succeeds and leaves the foreign link as it
        // was.
        Install(desktop: false);
        Assert.Equal(Path.Combine(folder, "Other.exe"), File.ReadLines(plan.Desktop).First());
    }

    /// <summary>
    /// Each Reject call expects Validate to throw and gives its message, so every line pins one
    /// rule by message prefix.
    /// </summary>
    [Fact]
    public void FolderRulesRejectUnsafeDestinations() {
        var plan = Plan();
        string Reject(string text) => Assert.Throws<IOException>(() => plan.Validate(text, zip)).Message;
        Assert.StartsWith("请指定安装文件夹", Reject(Path.GetPathRoot(folder)));
        Assert.StartsWith("请填写本地磁盘上的完整路径", Reject("relative/Lanravik"));
        Assert.StartsWith("路径包含无效名称", Reject(Path.Combine(folder, "CON")));
        Assert.StartsWith("路径包含无效名称", Reject(Path.Combine(folder, "name.")));
        Assert.StartsWith("路径包含无效名称", Reject(Path.Combine(folder, "a?b")));
        Assert.StartsWith("路径太长", Reject(Path.Combine(folder, new string('a', 200))));
        Assert.StartsWith("请选择独立的安装目录", Reject(Path.Combine(plan.Data, "App")));
        Assert.StartsWith("请选择独立的安装目录", Reject(Path.GetDirectoryName(typeof(Installer).Assembly.Location)));
        var busy = Path.Combine(folder, "busy");
        Directory.CreateDirectory(busy);
        File.WriteAllText(Path.Combine(busy, "file.txt"), "");
        Assert.StartsWith("该文件夹已有内容", Reject(busy));
        Assert.StartsWith("此位置已有同名文件", Reject(Path.Combine(busy, "file.txt")));
        // Surrounding spaces, quotes and a trailing slash are stripped, and the cleaned full path
        // is returned.
        Assert.Equal(Path.Combine(folder, "fine"), plan.Validate(" \"" + Path.Combine(folder, "fine") + "/\" ", zip));

        var installed = Install();
        // After an install, a new root nested inside or containing the existing one is refused,
        // while the existing root itself passes.
        Assert.StartsWith("请选择与原位置相互独立的新文件夹", Assert.Throws<IOException>(() => installed.Validate(Path.Combine(installed.Existing, "inner"), zip)).Message);
        Assert.StartsWith("请选择与原位置相互独立的新文件夹", Assert.Throws<IOException>(() => installed.Validate(Path.GetDirectoryName(installed.Existing), zip)).Message);
        Assert.Equal(installed.Existing, installed.Validate(installed.Existing, zip));
        // An uninstall whose root differs from Existing is refused rather than removing another
        // folder.
        Assert.StartsWith("卸载位置与原安装位置不一致", Assert.Throws<IOException>(() => installed.Run(zip, Path.Combine(folder, "moved"), true, false, false, (_, _) => { })).Message);
    }

    /// <summary>
    /// Existing is set only by a record in DefaultRoot or by a registry location whose record hash
    /// checks out.
    /// </summary>
    [Fact]
    public void EarlierInstallIsFoundOnlyFromRecordOrCheckedKey() {
        var plan = Plan();
        Assert.Null(plan.Existing);
        Directory.CreateDirectory(plan.DefaultRoot);
        File.WriteAllText(Path.Combine(plan.DefaultRoot, InstallEngine.Marker), "Lanravik");
        Assert.Equal(plan.DefaultRoot, Plan().Existing);

        // A legacy one-line record claims the archive's files when they stand beside it.
        File.WriteAllText(Path.Combine(plan.DefaultRoot, "Lanravik.exe"), "legacy");
        Assert.StartsWith("无法识别旧版安装目录", Assert.Throws<IOException>(() => Plan().Run(zip, plan.DefaultRoot, false, true, false, (_, _) => { })).Message);
        Directory.CreateDirectory(Path.Combine(plan.DefaultRoot, "ui"));
        File.WriteAllText(Path.Combine(plan.DefaultRoot, "ui", "index.html"), "legacy");
        Plan().Run(zip, plan.DefaultRoot, false, true, false, (_, _) => { });
        Assert.NotEqual("legacy", File.ReadAllText(Path.Combine(plan.DefaultRoot, "Lanravik.exe")));

        var custom = Path.Combine(folder, "custom");
        Directory.CreateDirectory(custom);
        // The key and its hash value were written by the run just above, so DeleteValue finds the
        // value to delete.
        using (var open = Registry.CurrentUser.CreateSubKey(Uninstall)) {
            open.SetValue("InstallLocation", custom);
            open.DeleteValue("InstallManifestHash");
        }
        // A registry location with no record hash makes the Registration constructor itself throw.
        Assert.StartsWith("自定义安装位置缺少有效记录", Assert.Throws<IOException>(() => Plan()).Message);
    }
}
