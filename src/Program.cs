/*
 * Shows a fixed-size wizard window that collects a target folder and shortcut choices, then hands
 * the work to Registration.Run on a background task while a progress panel shows percentages. The
 * constructor picks one of three modes (remove, update or fresh install) from the remove flag and
 * whether app.Existing is set, and that mode drives captions, button labels and which controls are
 * visible. Proceed handles the main button twice: the first click validates and runs, and once
 * done is set the next click can launch the installed executable and then closes. The busy flag
 * blocks closing and re-entry while the background run is in flight.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyVersion("0.5.0.0")]

internal sealed class SetupWizard : Form
{
    /// <summary>
    /// Ink is the default text colour, and Accent fills the main button and the step label.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(24, 33, 50);
    static readonly Color Muted = Color.FromArgb(83, 98, 119);
    static readonly Color Accent = Color.FromArgb(38, 89, 211);
    static readonly Color Wash = Color.FromArgb(242, 246, 253);

    readonly Registration app;
    /// <summary>
    /// The archive is passed to both Validate and Run, and its entry sizes feed the size label.
    /// </summary>
    readonly ZipArchive payload;
    readonly bool removing;
    readonly bool upgrading;
    readonly Label stage;
    readonly Label title;
    readonly Label caption;
    readonly Panel preferences = new Panel();
    readonly Panel status = new Panel();
    readonly TextBox path = new TextBox();
    readonly Label operation;
    readonly ProgressBar bar = new ProgressBar();
    readonly Button primary;
    readonly Button cancel;
    readonly CheckBox start;
    readonly CheckBox desktop;
    readonly CheckBox launch;
    /// <summary>
    /// Stays null until Validate succeeds in Proceed, and is then reused for the launch path and
    /// the finished summary.
    /// </summary>
    string destination;
    /// <summary>
    /// busy is true only from the start of a run until the finally block, and done is set only
    /// after a run succeeds.
    /// </summary>
    bool busy;
    bool done;

    public SetupWizard(Registration registration, ZipArchive zip, bool remove)
    {
        app = registration;
        payload = zip;
        removing = remove;
        // Updating needs both a non-remove run and a known previous install path.
        upgrading = !remove && app.Existing != null;
        var operationName = remove ? "卸载" : upgrading ? "更新" : "安装";

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        // Coordinates below are written for 96 DPI and are scaled by the form on higher-DPI
        // screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 9.5F);
        Text = "Lanravik " + operationName + "向导";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ForeColor = Ink;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 424);

        var header = Place(this, new Panel { BackColor = Wash }, 0, 0, 620, 76);
        Place(header, new PictureBox { Image = Icon?.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom }, 30, 18, 40, 40);
        LabelAt(header, "Lanravik", 80, 14, 126, 46, 18F, true);
        LabelAt(header, "Windows  x64     /     v" + Registration.Version, 200, 18, 240, 42, 9F, false, Muted);
        stage = LabelAt(header, "1 / 3    " + operationName + "设置", 420, 18, 168, 40, 9F, true, Accent);
        stage.TextAlign = ContentAlignment.MiddleRight;

        title = LabelAt(this, remove ? "卸载 Lanravik？" : upgrading ? "更新 Lanravik" : "安装 Lanravik", 30, 91, 560, 40, 16F, true);
        string explanation;
        if (removing)
            explanation = "只移除应用文件和相关快捷方式。聊天、资料与设置将保留在本机。";
        else if (upgrading)
            explanation = "检测到已安装的版本 " + app.PreviousVersion + "。可沿用原位置或更换目录，聊天、资料和设置将保留。";
        else
            explanation = "仅为当前 Windows 账户安装。请选择一个空文件夹或填写新目录。";
        caption = LabelAt(this, explanation, 31, 132, 558, 32, 9.5F, false, Muted);

        Place(this, preferences, 32, 176, 556, 166);
        LabelAt(preferences, "安装位置", 0, 0, 110, 24, 9F, true);
        // Uncompressed entry lengths are summed and rounded up to whole MiB, so 5,500,000 bytes
        // gives 5.25 and shows as 6, and an empty archive shows 0.
        var size = (long)Math.Ceiling(zip.Entries.Sum(item => item.Length) / 1048576.0);
        LabelAt(preferences, "应用大小约 " + size + " MB", 260, 0, 294, 24, 9F, false, Muted)
            .TextAlign = ContentAlignment.MiddleRight;
        path.Text = app.Existing ?? app.DefaultRoot;
        path.ReadOnly = remove;
        path.Name = "InstallationPath";
        path.AccessibleName = "安装位置";
        path.Font = new Font("Microsoft YaHei UI", 10.5F);
        // In removal mode the field is read-only and has no Browse button, so it takes the full
        // width.
        Place(preferences, path, 0, 32, path.ReadOnly ? 555 : 454, 31);
        if (!path.ReadOnly)
            ButtonAt(preferences, "浏览…", 466, 30, 89, 33, false).Click += Browse;

        // A fresh install offers the Start menu shortcut, while an update keeps each shortcut only
        // if its file already exists.
        start = CheckAt(preferences, "创建开始菜单快捷方式", 0, 78, !upgrading || File.Exists(app.Start));
        desktop = CheckAt(preferences, "创建桌面快捷方式", 270, 78, upgrading && File.Exists(app.Desktop));
        start.Visible = desktop.Visible = !remove;
        // In removal mode the checkboxes are hidden, so this note moves up into their place.
        LabelAt(preferences, remove || upgrading ? "请先退出 Lanravik，并暂停 Chrome 中的 Lanravik 扩展。" : "聊天与设置将单独保存在当前用户的本地应用数据目录。",
            0, remove ? 76 : 122, 556, 34, 9F, false, Muted);
        if (remove)
            LabelAt(preferences, "保留的数据目录  " + Path.Combine(app.Data, "Windows"), 0, 112, 555, 35, 9F, false, Muted);

        // The status panel sits over the preferences area, and the code shows only one of the two
        // at a time.
        Place(this, status, 32, 182, 556, 150);
        operation = LabelAt(status, "", 0, 0, 556, 46, 10F, true);
        Place(status, bar, 0, 54, 555, 12);
        launch = CheckAt(status, "立即启动 Lanravik", 0, 70, true);
        launch.Visible = status.Visible = false;

        Place(this, new Panel { BackColor = Color.FromArgb(228, 232, 241) }, 0, 350, 620, 1);
        primary = ButtonAt(this, remove ? "确认卸载" : upgrading ? "开始更新" : "开始安装", 464, 367, 124, 39, true);
        if (remove) primary.BackColor = Color.FromArgb(176, 52, 54);
        cancel = ButtonAt(this, "取消", 354, 367, 98, 39, false);
        primary.Click += Proceed;
        cancel.Click += (_, _) => Close();
        CancelButton = cancel;
        // In removal mode Enter triggers Cancel, so a stray keypress cannot confirm removal.
        AcceptButton = remove ? cancel : primary;
        // Cancelling the close while busy also blocks the title-bar close button during a run.
        FormClosing += (_, args) => { if (busy) args.Cancel = true; };
        ResumeLayout(true);
    }

    /// <summary>
    /// Bounds are set before the control is added, and the control is returned so callers can chain
    /// or keep it.
    /// </summary>
    static T Place<T>(Control parent, T control, int x, int y, int width, int height) where T : Control
    {
        control.SetBounds(x, y, width, height);
        parent.Controls.Add(control);
        return control;
    }

    static Label LabelAt(Control host, string text, int x, int y, int w, int h,
        float size, bool bold, Color? color = null)
    {
        var label = new Label
        {
            Text = text,
            UseMnemonic = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = color ?? Ink,
            Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        };
        return Place(host, label, x, y, w, h);
    }

    static CheckBox CheckAt(Control host, string text, int x, int y, bool check) =>
        Place(host, new CheckBox { Text = text, Checked = check }, x, y, 260, 32);

    static Button ButtonAt(Control host, string text, int x, int y, int w, int h, bool main = false)
    {
        var button = Place(host, new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            ForeColor = main ? Color.White : Ink,
            BackColor = main ? Accent : Color.White,
            UseVisualStyleBackColor = false,
        }, x, y, w, h);
        button.FlatAppearance.BorderSize = main ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(201, 210, 226);
        return button;
    }

    void Browse(object sender, EventArgs args)
    {
        using var dialog = new FolderBrowserDialog();
        dialog.Description = "选择空文件夹，或选择上级文件夹并在其中新建 Lanravik。";
        dialog.ShowNewFolderButton = true;
        // Environment variables are expanded so text like %LOCALAPPDATA% resolves to a real folder
        // before the existence check.
        var current = Environment.ExpandEnvironmentVariables(path.Text.Trim());
        if (Directory.Exists(current))
            dialog.SelectedPath = current;
        else if (InstallEngine.Same(current, app.DefaultRoot))
            dialog.SelectedPath = Path.GetDirectoryName(Path.GetDirectoryName(app.DefaultRoot));
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        var selected = dialog.SelectedPath;
        try
        {
            // A non-empty folder not already named Lanravik gets a Lanravik subfolder, so picking
            // a populated D:\Tools yields D:\Tools\Lanravik, while an empty folder is used as is.
            if (Directory.EnumerateFileSystemEntries(selected).Any() && !InstallEngine.Same(Path.GetFileName(selected), "Lanravik"))
                selected = Path.Combine(selected, "Lanravik");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Warn("无法访问所选位置，请选择其他文件夹。");
            return;
        }
        path.Text = selected;
        // Moving the caret to the end keeps the tail of a long path visible.
        path.SelectionStart = path.Text.Length;
        path.ScrollToCaret();
    }

    void Warn(string message) =>
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    async void Proceed(object sender, EventArgs args)
    {
        // Guards against a second click arriving while the awaited run is still going.
        if (busy) return;
        if (done)
        {
            if (!removing && launch.Checked)
            {
                try { Process.Start(new ProcessStartInfo(Path.Combine(destination, "Lanravik.exe")) { WorkingDirectory = destination }); }
                catch (Exception error) { Warn("无法启动 Lanravik，请稍后从安装目录打开。\n" + error.Message); }
            }
            Close();
            return;
        }

        // These texts are saved so the catch block can put the first step back if anything fails.
        var step = stage.Text;
        var heading = title.Text;
        var info = caption.Text;
        try
        {
            // Validate may throw, and its message then reaches the user through the catch block.
            destination = app.Validate(path.Text, payload);
            if (upgrading && !InstallEngine.Same(app.Existing, destination))
            {
                var move = MessageBox.Show(this,
                    "更新并迁移程序到新位置？\n\n" + destination + "\n\n成功后移除原位置的应用文件，保留用户资料。若使用 Chrome 扩展，请重新加载新目录里的 ChromeExtension。",
                    "更换安装位置", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                // Declining returns before busy is set, and the finally block still runs.
                if (move != DialogResult.OK) return;
            }
            // The checkbox values are read here on the UI thread, because the background task must
            // not touch controls.
            var menu = start.Checked;
            var shortcut = desktop.Checked;
            busy = true;
            preferences.Visible = cancel.Visible = primary.Enabled = false;
            status.Visible = true;
            stage.Text = "2 / 3    正在处理";
            title.Text = removing ? "正在卸载 Lanravik" : upgrading ? "正在更新 Lanravik" : "正在安装 Lanravik";
            caption.Text = "请稍候，完成前请勿关闭此窗口。";
            operation.Text = "正在准备文件";
            bar.Value = 0;
            // Progress is created on the UI thread, so each report is posted back to it. Reports
            // that arrive after the finally block clears busy are ignored. The bar keeps its
            // default 0 to 100 range, so the percentage must stay within it.
            IProgress<(int, string)> progress = new Progress<(int, string)>(change =>
            {
                if (!busy) return;
                operation.Text = change.Item2 + "     " + change.Item1 + "%";
                bar.Value = change.Item1;
            });
            // The await resumes on the UI thread, so the lines after it can update controls
            // directly.
            await Task.Run(() => app.Run(payload, destination, removing, menu, shortcut,
                (p, s) => progress.Report((p, s))));

            done = true;
            stage.Text = "3 / 3    已完成";
            title.Text = removing ? "Lanravik 已卸载" : upgrading ? "Lanravik 已更新" : "Lanravik 已安装";
            caption.Text = removing ? "聊天、资料与设置已保留，重新安装后可以继续使用。" : "一切就绪。现在可以开始使用 Lanravik。";
            operation.Text = removing ? Path.Combine(app.Data, "Windows") : destination;
            bar.Visible = false;
            launch.Visible = !removing;
            primary.Text = "完成";
            primary.BackColor = Accent;
            AcceptButton = primary;
            // The Cancel button is hidden by now, so Escape is unbound and the finished screen
            // closes only through the main button.
            CancelButton = null;
        }
        catch (Exception error)
        {
            // The main button is re-enabled in the finally block, not here.
            preferences.Visible = cancel.Visible = true;
            status.Visible = false;
            stage.Text = step;
            title.Text = heading;
            caption.Text = info;
            // Permission failures get an extra hint ahead of the system message, and all other
            // errors show their message alone.
            Warn(error is UnauthorizedAccessException
                ? "没有写入权限。请检查目录权限，或选择当前账户可写入的位置。\n" + error.Message
                : error.Message);
            if (!path.ReadOnly) path.Focus();
        }
        finally
        {
            // This runs on success, on failure and on the early return, so the main button is
            // always usable again.
            busy = false;
            primary.Enabled = true;
        }
    }
}
