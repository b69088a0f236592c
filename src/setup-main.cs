/*
 * Installs, updates or removes an application from a zip archive embedded as a manifest resource,
 * driven from the command line or from a wizard window. Main picks a mode from the arguments and
 * holds a per-user mutex so only one wizard runs at a time. InstallEngine.Run extracts into a
 * sibling staging folder, works out which existing files the install owns from a hash manifest,
 * and then moves files inside Changes.Apply. Changes.Apply moves replaced files to backups and
 * undoes every recorded step in reverse if anything fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Installer {
    /// <summary>
    /// Each call opens a new read-only archive over a new resource stream, so callers dispose what
    /// they get. A missing resource throws, and Main turns that into a message box.
    /// </summary>
    static ZipArchive Payload() {
        var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("application.zip");
        if (source == null) throw new InvalidDataException("缺少安装文件，请重新下载安装包。");
        return new ZipArchive(source, ZipArchiveMode.Read);
    }

    [STAThread]
    static int Main(string[] args) {
        // Verify mode takes exactly one destination, returns 4 if that folder already exists and
        // extracts without progress. It never shows a message box, so callers see only exit codes:
        // 0 success, 1 failure, 2 bad arguments.
        var verify = args.Length != 0 && args[0] == "--verify-extract";
        try {
            if (verify) {
                if (args.Length != 2) return 2;
                var destination = Path.GetFullPath(args[1]);
                if (Directory.Exists(destination)) return 4;
                using (var zip = Payload()) InstallEngine.Extract(zip, destination, (progress, text) => { });
                return 0;
            }

            var uninstall = args.Length == 1 && args[0] == "--uninstall";
            var update = args.Length == 3 && args[0] == "--update";
            // Any other argument pattern is rejected with exit code 2 before any window or mutex
            // is created.
            if (args.Length != 0 && !uninstall && !update) return 2;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool first;
            // The mutex name includes the current user's SID (the user name where the platform has no
            // SID), so one wizard may run per user.
            // `first` is false when another process already owns it.
            using (var instance = new Mutex(true, @"Local\Lanravik.Setup." + (Path.DirectorySeparatorChar == '\\' ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName), out first)) {
                if (!first) throw new IOException("已有一个安装向导正在运行，请先完成当前操作。");
                var plan = new Registration(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Path.DirectorySeparatorChar == '\\' ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Application.ExecutablePath,
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LanravikDesktop",
                    @"Software\Google\Chrome\NativeMessagingHosts\com.lanravik.chrome");
                if (update) {
                    int pid;
                    Guid nonce;
                    // Update needs an existing install, a numeric process id and a nonce in the
                    // 32-hex-digit "N" format. Otherwise it exits with 2.
                    if (plan.Existing == null || !int.TryParse(args[1], out pid) || !Guid.TryParseExact(args[2], "N", out nonce)) return 2;
                    var executable = Path.Combine(plan.Existing, "Lanravik.exe");
                    // OpenExisting throws if no event with this nonce exists. An update therefore
                    // proceeds only when a running process has created the matching event.
                    using (var app = Process.GetProcessById(pid))
                    using (var assent = EventWaitHandle.OpenExisting(@"Local\Lanravik.Update." + nonce.ToString("N")))
                    using (var zip = Payload()) {
                        Version current = null;
                        // Managed executables give their assembly version. A native image throws
                        // BadImageFormatException and falls back to the file version string,
                        // leaving current null if that string does not parse.
                        try { current = AssemblyName.GetAssemblyName(executable).Version; }
                        catch (BadImageFormatException) { Version.TryParse(FileVersionInfo.GetVersionInfo(executable).FileVersion, out current); }
                        // Refuses when the target process runs from a different path, or when the
                        // installed version is already equal to or newer than this installer's. A
                        // null version skips the version test.
                        if (!InstallEngine.Same(app.MainModule.FileName, executable) || (current != null && current >= Assembly.GetExecutingAssembly().GetName().Version))
                            throw new IOException("安装位置或版本已变化，请重新检查更新。");
                        plan.Validate(plan.Existing, zip);
                        // The event is set only after validation passes, and the running process
                        // is then given 60 seconds to exit before the update is cancelled.
                        assent.Set();
                        if (!app.WaitForExit(60000)) throw new IOException("Lanravik 尚未退出，已取消更新。");
                        try { plan.Run(zip, plan.Existing, false, File.Exists(plan.Start), File.Exists(plan.Desktop), (progress, text) => { }); }
                        catch (Exception failure) {
                            MessageBox.Show(failure.Message, "更新未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            // After a failed update the executable is still relaunched if it
                            // exists. Exit code 1 is returned only when it is gone.
                            if (!File.Exists(executable)) return 1;
                        }
                        Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = plan.Existing, UseShellExecute = false });
                        return 0;
                    }
                }
                if (uninstall && plan.Existing == null) throw new IOException("没有找到已安装的 Lanravik。");
                using (var zip = Payload())
                using (var wizard = new SetupWizard(plan, zip, uninstall))
                    Application.Run(wizard);
                return 0;
            }
        }
        catch (Exception error) {
            if (!verify) MessageBox.Show(error.Message, "Lanravik 安装向导", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}

internal sealed class Changes {
    readonly Stack<Action> undo = new Stack<Action>();
    readonly List<string> backups = new List<string>();

    public void OnFailure(Action restore) { undo.Push(restore); }

    /// <summary>
    /// Runs the change with a fresh instance. On failure it pops undo actions last-in-first-out, so
    /// later steps are reversed before earlier ones. It keeps the first undo error and wraps it
    /// with the original message; if no undo fails, it rethrows the original exception unchanged.
    /// Backups are deleted only after success, and delete failures are ignored, leaving stray .mz-
    /// files rather than failing a completed change.
    /// </summary>
    public static void Apply(Action<Changes> change) {
        var files = new Changes();
        try { change(files); }
        catch (Exception error) {
            Exception incomplete = null;
            while (files.undo.Count > 0) {
                try { files.undo.Pop()(); }
                catch (Exception inner) { incomplete = incomplete ?? inner; }
            }
            if (incomplete != null) {
                throw new IOException(error.Message + "\n恢复未完成，请保留目录中的 .mz- 备份。\n" + incomplete.Message, error);
            }
            throw;
        }
        foreach (var backup in files.backups) {
            try { File.Delete(backup); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Moves an existing file aside to a randomly named .mz-….bak in the same folder, which is how
    /// files are removed. The move is undone on failure and the backup is deleted after success.
    /// Missing files are skipped silently.
    /// </summary>
    public void Save(string file) {
        if (!File.Exists(file)) return;
        var backup = Path.Combine(Path.GetDirectoryName(file), ".mz-" + Guid.NewGuid().ToString("N") + ".bak");
        File.Move(file, backup);
        OnFailure(() => File.Move(backup, file));
        backups.Add(backup);
    }

    /// <summary>
    /// Refuses to overwrite any existing target. Missing parent folders are pushed deepest first,
    /// so enumerating the stack creates the outermost first. Each gets an undo that removes it only
    /// if empty; because undo runs in reverse, the file is deleted before its folders.
    /// </summary>
    public void Put(string from, string to) {
        if (File.Exists(to)) throw new IOException("为保护已有文件，未覆盖 " + to);
        var folder = Path.GetDirectoryName(to);
        if (!Directory.Exists(folder)) {
            var created = new Stack<string>();
            for (var parent = folder; !string.IsNullOrEmpty(parent) && !Directory.Exists(parent); parent = Path.GetDirectoryName(parent))
                created.Push(parent);
            foreach (var dir in created) {
                Directory.CreateDirectory(dir);
                OnFailure(() => InstallEngine.RemoveEmpty(dir));
            }
        }
        File.Move(from, to);
        OnFailure(() => File.Delete(to));
    }
}

internal static class InstallEngine {
    public const string Marker = ".lanravik-install";
    static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Matches the Windows reserved device names, including superscript-digit COM and LPT forms,
    /// optionally followed by spaces and an extension.
    /// </summary>
    static readonly Regex Device = new Regex(@"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³]) *(\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool Same(string a, string b) { return Names.Equals(a, b); }
    /// <summary>
    /// Requires a separator after the parent, so C:\A contains C:\A\B but not C:\AB. Comparison
    /// ignores case.
    /// </summary>
    public static bool ContainsPath(string parent, string child) {
        return Same(parent, child) || child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty segments, so leading or doubled separators, are rejected. Any segment ending in a dot
    /// is rejected too, which includes "." and "..", so checked names cannot climb out of the
    /// folder they are combined with.
    /// </summary>
    static void CheckParts(string path) {
        foreach (var part in path.Split(new[] { '/', '\\' })) {
            if (part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                part.IndexOfAny(new[] { ':', '<', '>', '"', '|', '?', '*' }) >= 0 || Device.IsMatch(part))
                throw new IOException("路径包含无效名称，请检查文件夹名称。");
        }
    }

    /// <summary>
    /// Walks from the path up to its root and rejects any existing component that is a reparse
    /// point. Components that do not exist yet are skipped.
    /// </summary>
    public static void CheckLinks(string path) {
        for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            try {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("请选择不包含链接或目录联接的本地文件夹。\n" + current);
            }
            catch (DirectoryNotFoundException) { }
            catch (FileNotFoundException) { }
        }
    }

    /// <summary>
    /// Normalises user input by trimming spaces and quotes, expanding environment variables and
    /// turning '/' into the separator. On Windows it then requires a drive-letter path. "D:\" trims
    /// to "D:", which is no longer than its root, so it is rejected.
    /// </summary>
    public static string Destination(string text, string dataFolder, string installer, int longest) {
        var value = Environment.ExpandEnvironmentVariables(text.Trim().Trim('"')).Replace('/', Path.DirectorySeparatorChar);
        if ((Path.DirectorySeparatorChar == '\\' && !Regex.IsMatch(value, @"^[a-zA-Z]:\\")) || !Path.IsPathRooted(value))
            throw new IOException("请填写本地磁盘上的完整路径，例如 D:\\Apps\\Lanravik。");
        var root = Path.GetPathRoot(value);
        value = value.TrimEnd(Path.DirectorySeparatorChar);
        if (value.Length <= root.Length) throw new IOException("请指定安装文件夹，不能直接安装到磁盘根目录。");
        CheckParts(value.Substring(root.Length));
        value = Path.GetFullPath(value);
        // Example: a 100-character folder with longest = 50 gives 100 + 50 + 42 = 192, which
        // passes. A sum of 255 or more fails.
        if (value.Length + longest + 42 >= 255) throw new IOException("路径太长，请选择层级更少的文件夹。");
        // The folder may not lie inside or contain the data folder, and may not contain the
        // installer's own path.
        if (ContainsPath(dataFolder, value) || ContainsPath(value, dataFolder) || ContainsPath(value, installer))
            throw new IOException("请选择独立的安装目录，避开用户数据和安装包所在的目录。");
        if (Path.DirectorySeparatorChar == '\\') {
            var drive = new DriveInfo(root);
            if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                throw new IOException("请选择可用的本地磁盘。");
        }
        CheckLinks(value);
        if (File.Exists(value)) throw new IOException("此位置已有同名文件，请另选文件夹。");
        return value;
    }

    public static void CheckFresh(string path) {
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            throw new IOException("该文件夹已有内容。为保护其中的文件，请选择空文件夹或新建一个子文件夹。");
    }

    /// <summary>
    /// Validates an archive or manifest name and converts both slash styles to the platform
    /// separator. The marker name is reserved so an entry cannot replace the install record.
    /// </summary>
    static string Relative(string name) {
        CheckParts(name);
        var result = name.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        if (Same(result, Marker)) throw new InvalidDataException("安装包包含保留文件名。");
        return result;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters. The manifest relies on this fixed width.
    /// </summary>
    public static string Hash(string path) {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// ExtractToFile without an overwrite flag throws on an existing file, so duplicate entry names
    /// fail. Progress runs from 5 to 62: with total 200 and done 100, 5 + 5700 / 200 = 33. It is
    /// reported only when the integer changes. Max(1, …) avoids division by zero for an empty
    /// archive.
    /// </summary>
    public static void Extract(ZipArchive zip, string to, Action<int, string> progress) {
        if (Directory.Exists(to) || File.Exists(to)) throw new IOException("临时目录已存在。");
        CheckLinks(to);
        Directory.CreateDirectory(to);
        long done = 0, total = Math.Max(1, zip.Entries.Sum(item => item.Length));
        int shown = -1;
        foreach (var entry in zip.Entries) {
            // Entries with an empty Name are folders and are skipped.
            if (entry.Name.Length == 0) continue;
            var target = Path.Combine(to, Relative(entry.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            entry.ExtractToFile(target);
            done += entry.Length;
            int value = (int)(5 + done * 57 / total);
            if (value != shown) progress(value, "正在解压应用文件");
            shown = value;
        }
        if (!File.Exists(Path.Combine(to, "Lanravik.exe"))) throw new InvalidDataException("安装包中缺少 Lanravik.exe。");
    }

    public static void RemoveEmpty(string folder) {
        try { Directory.Delete(folder, false); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the relative paths the install may replace or remove. With no expected hash, it
    /// accepts only a one-line plain record next to the executable and ui\index.html, and then
    /// claims every archive entry. Otherwise the record's own hash must match, and each line is
    /// "&lt;64 hex&gt; &lt;path&gt;". A file is owned only if it still exists with that hash, so
    /// files edited by the user are left alone.
    /// </summary>
    static IEnumerable<string> InstalledFiles(ZipArchive zip, string root, string expectedHash, out bool keepFolder) {
        var manifest = Path.Combine(root, Marker);
        CheckLinks(manifest);
        if (!File.Exists(manifest)) throw new IOException("未找到安装记录，已保留原目录。");
        var lines = File.ReadAllLines(manifest);
        keepFolder = lines.Length != 0 && lines[0] == "Lanravik keep-folder";
        if (lines.Length == 0 || (!keepFolder && lines[0] != "Lanravik")) throw new IOException("无法识别安装记录，已保留原目录。");
        if (string.IsNullOrEmpty(expectedHash)) {
            if (keepFolder || lines.Length != 1 || !File.Exists(Path.Combine(root, "Lanravik.exe")) || !File.Exists(Path.Combine(root, "ui", "index.html")))
                throw new IOException("无法识别旧版安装目录，已保留其中的文件。");
            return zip.Entries.Where(item => item.Name.Length > 0).Select(item => Relative(item.FullName));
        }
        if (!Same(Hash(manifest), expectedHash)) throw new IOException("安装记录已更改，已保留原目录。");
        var safe = new List<string>();
        foreach (var line in lines.Skip(1)) {
            // A length of at least 66 guarantees the 64-character hash, the space at index 64 and
            // a non-empty path.
            if (line.Length < 66 || line[64] != ' ') throw new InvalidDataException("安装记录有误。");
            var relative = Relative(line.Substring(65));
            var file = Path.Combine(root, relative);
            CheckLinks(file);
            if (File.Exists(file) && Same(Hash(file), line.Substring(0, 64))) safe.Add(relative);
        }
        return safe;
    }

    /// <summary>
    /// `existing` means a previous install at previousRoot, or at root when that is null. `remove`
    /// uninstalls. Moving to a new folder needs an existing install, and the two folders may not
    /// overlap.
    /// </summary>
    public static void Run(ZipArchive zip, string root, bool existing, string expectedHash, bool remove, Action<Changes, string> integrate, Action<int, string> progress, string previousRoot = null) {
        CheckLinks(root);
        var original = previousRoot ?? root;
        bool moving = !Same(original, root);
        if (moving && (!existing || remove || ContainsPath(original, root) || ContainsPath(root, original)))
            throw new IOException("请选择与原位置相互独立的新文件夹。");
        if (moving) CheckLinks(original);
        if (!existing || moving) CheckFresh(root);
        if (remove && !existing) throw new IOException("没有找到已安装的 Lanravik。");
        // Staging sits beside the target, so later File.Move calls stay on one volume.
        var stage = Path.Combine(Path.GetDirectoryName(root), ".mz-" + Guid.NewGuid().ToString("N"));
        var owned = new HashSet<string>(Names);
        // A folder that already existed before install is marked keep-folder, so uninstall later
        // removes only files. For existing installs the value is replaced by what the record says.
        bool keepOriginal = Directory.Exists(root);
        try {
            if (!remove) Extract(zip, stage, progress);
            progress(remove ? 12 : 65, "正在核对文件");
            if (existing) owned.UnionWith(InstalledFiles(zip, original, expectedHash, out keepOriginal));
            // Checked again after the extraction, in case the folder gained content meanwhile.
            if (!existing || moving) CheckFresh(root);
            string manifest = null;
            var next = new List<string>();
            if (!remove) {
                foreach (var entry in zip.Entries.Where(item => item.Name.Length > 0)) {
                    var relative = Relative(entry.FullName);
                    var file = Path.Combine(root, relative);
                    CheckLinks(file);
                    // Existing files may be replaced only in place and only if owned. Any other
                    // file at a target path stops the install before anything moves.
                    if (File.Exists(file) && (moving || !owned.Contains(relative)))
                        throw new IOException("文件已被修改，未覆盖原文件。请先移走该文件再重试。\n" + file);
                    next.Add(relative);
                }
                var installMarker = Path.Combine(stage, Marker);
                File.WriteAllLines(installMarker, new[] { (moving ? Directory.Exists(root) : keepOriginal) ? "Lanravik keep-folder" : "Lanravik" }
                    .Concat(next.Select(relative => Hash(Path.Combine(stage, relative)) + " " + relative)));
                // The record's hash is passed to integrate, and a later run checks it as
                // expectedHash.
                manifest = Hash(installMarker);
                next.Add(Marker);
            }
            progress(remove ? 38 : 73, remove ? "正在移除应用文件" : "正在写入应用文件");
            // Owned files and the old record are moved to backups first, which frees the target
            // paths for Put. On removal `next` is empty, so the backups alone remove the files.
            Changes.Apply(files => {
                if (existing)
                    foreach (var file in owned.Concat(new[] { Marker })) {
                        var saved = Path.Combine(original, file);
                        CheckLinks(saved);
                        files.Save(saved);
                    }
                foreach (var relative in next) files.Put(Path.Combine(stage, relative), Path.Combine(root, relative));
                progress(91, remove ? "正在清理快捷方式" : "正在保存安装设置");
                integrate(files, manifest);
            });
            // Prunes folders left empty by owned files, walking up to but not including the
            // original root.
            foreach (var old in owned)
                for (var folder = Path.GetDirectoryName(Path.Combine(original, old)); !Same(folder, original); folder = Path.GetDirectoryName(folder))
                    RemoveEmpty(folder);
            if ((remove || moving) && !keepOriginal) RemoveEmpty(original);
        }
        finally {
            // A removal never creates the stage, so there is nothing to clean up. Cleanup failures
            // are ignored.
            if (!remove && Directory.Exists(stage)) {
                try { Directory.Delete(stage, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        progress(100, remove ? "卸载完成" : "安装完成");
    }
}
