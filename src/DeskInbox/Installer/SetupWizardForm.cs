/*
 * Shows a single-page setup window where the user picks an install folder, chooses which shortcuts
 * to create and decides whether to launch the app, then hands those choices to
 * Program.PerformInstallation. The constructor builds every control in code, loading the window
 * icon and two bitmaps from embedded resources and leaving each out when its resource is absent.
 * The click handler runs the installation on a thread-pool task while the window stays responsive.
 * It closes the window on success and, on failure, reports the error and allows another try.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DeskInbox.Installer;

internal sealed class SetupWizardForm : Form
{
    /// <summary>
    /// Only these controls are read or changed after construction, by the click handler; the labels
    /// and pictures stay fixed once added.
    /// </summary>
    private readonly TextBox _pathBox;
    private readonly CheckBox _startMenuChk;
    private readonly CheckBox _desktopChk;
    private readonly CheckBox _launchChk;
    private readonly Button _installBtn;
    private readonly ProgressBar _progressBar;

    public SetupWizardForm()
    {
        // The fixed dialog border and missing maximize box keep the absolute pixel layout below
        // from being resized.
        Text = "DeskInbox Setup (Per-User Installer)";
        Size = new Size(620, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(244, 243, 251);

        Assembly assembly = Assembly.GetExecutingAssembly();

        using (Stream? iconStream = assembly.GetManifestResourceStream("icon.ico"))
        {
            if (iconStream != null) Icon = new Icon(iconStream);
        }

        // Docked left at 164 pixels wide; the main panel starts at x 180, so it clears the sidebar
        // with a 16-pixel gap.
        var sidebar = new PictureBox
        {
            Dock = DockStyle.Left,
            Width = 164,
            SizeMode = PictureBoxSizeMode.StretchImage
        };
        using (Stream? sidebarStream = assembly.GetManifestResourceStream("nsis-sidebar.bmp"))
        {
            // Image.FromStream needs its stream for the image's whole lifetime, and this one is
            // disposed once the using block ends, so a copy that doesn't need it is shown.
            if (sidebarStream != null) using (var image = Image.FromStream(sidebarStream)) sidebar.Image = new Bitmap(image);
        }
        Controls.Add(sidebar);

        var mainPanel = new Panel
        {
            Location = new Point(180, 16),
            Size = new Size(410, 350)
        };
        Controls.Add(mainPanel);

        var headerPic = new PictureBox
        {
            Location = new Point(0, 0),
            Size = new Size(150, 57),
            SizeMode = PictureBoxSizeMode.Zoom
        };
        using (Stream? headerStream = assembly.GetManifestResourceStream("nsis-header.bmp"))
        {
            // Copied in the same way as the sidebar image, so this resource stream can also be
            // disposed at the end of the block.
            if (headerStream != null) using (var image = Image.FromStream(headerStream)) headerPic.Image = new Bitmap(image);
        }
        mainPanel.Controls.Add(headerPic);

        var lblTitle = new Label
        {
            Text = "Install DeskInbox for Windows",
            Font = new Font("Segoe UI Semibold", 14, FontStyle.Bold),
            ForeColor = Color.FromArgb(11, 20, 64),
            Location = new Point(0, 66),
            AutoSize = true
        };
        mainPanel.Controls.Add(lblTitle);

        var lblDesc = new Label
        {
            Text = "Per-user installation (no administrator privileges required).\nInstalls DeskInbox, Start Menu shortcut, and system tray integration.",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(86, 90, 115),
            Location = new Point(0, 96),
            Size = new Size(400, 42)
        };
        mainPanel.Controls.Add(lblDesc);

        var lblPath = new Label
        {
            Text = "Install location:",
            Font = new Font("Segoe UI Semibold", 9, FontStyle.Bold),
            Location = new Point(0, 146),
            AutoSize = true
        };
        mainPanel.Controls.Add(lblPath);

        // Starts at the default per-user folder. Whatever the user types is trimmed and passed on
        // unchecked, so an invalid path surfaces as an error from the installation.
        _pathBox = new TextBox
        {
            Text = Program.DefaultInstallDir,
            Location = new Point(0, 168),
            Width = 396,
            Font = new Font("Consolas", 9)
        };
        mainPanel.Controls.Add(_pathBox);

        // All three options default to on, unlike the silent install, which creates only the Start
        // Menu shortcut and does not launch the app.
        _startMenuChk = new CheckBox
        {
            Text = "Create Start Menu shortcut",
            Checked = true,
            Location = new Point(0, 204),
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f)
        };
        mainPanel.Controls.Add(_startMenuChk);

        _desktopChk = new CheckBox
        {
            Text = "Create Desktop shortcut",
            Checked = true,
            Location = new Point(0, 230),
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f)
        };
        mainPanel.Controls.Add(_desktopChk);

        _launchChk = new CheckBox
        {
            Text = "Launch DeskInbox when installation finishes",
            Checked = true,
            Location = new Point(0, 256),
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f)
        };
        mainPanel.Controls.Add(_launchChk);

        // Uses the marquee style because PerformInstallation reports no progress; the bar only
        // signals that work is under way and stays hidden until Install is clicked.
        _progressBar = new ProgressBar
        {
            Location = new Point(0, 290),
            Size = new Size(396, 18),
            Style = ProgressBarStyle.Marquee,
            Visible = false
        };
        mainPanel.Controls.Add(_progressBar);

        _installBtn = new Button
        {
            Text = "Install DeskInbox",
            Location = new Point(266, 314),
            Size = new Size(130, 34),
            BackColor = Color.FromArgb(79, 63, 224),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
        };
        _installBtn.Click += OnInstallClick;
        mainPanel.Controls.Add(_installBtn);
    }

    /// <summary>
    /// async void fits an event handler here; an exception from the installation is caught and shown,
    /// so it does not surface on the UI thread as unhandled.
    /// </summary>
    private async void OnInstallClick(object? sender, EventArgs e)
    {
        // Disabling the button first stops a second click from starting a concurrent installation
        // into the same folder.
        _installBtn.Enabled = false;
        _progressBar.Visible = true;

        // Control values are read here on the UI thread and captured as locals, since the task
        // below runs on a pool thread where WinForms controls must not be touched. For example, "
        // C:\Apps\DeskInbox " becomes "C:\Apps\DeskInbox", and an empty box becomes an empty
        // string, which Directory.CreateDirectory rejects with an exception shown below.
        string dir = _pathBox.Text.Trim();
        bool createStartMenu = _startMenuChk.Checked;
        bool createDesktop = _desktopChk.Checked;
        bool launch = _launchChk.Checked;

        try
        {
            // The await resumes on the UI thread through the WinForms synchronization context, so
            // the catch block and Close may use controls directly.
            await System.Threading.Tasks.Task.Run(() =>
            {
                Program.PerformInstallation(dir, createStartMenu, createDesktop, launch);
            });
        }
        catch (Exception ex)
        {
            // The wizard stays open with Install enabled again, so the user can correct the folder.
            _progressBar.Visible = false;
            _installBtn.Enabled = true;
            MessageBox.Show(this, $"DeskInbox could not be installed:\n{ex.Message}", "Install DeskInbox — Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Closing the form ends Application.Run in Main, which then exits with 0.
        Close();
    }
}
