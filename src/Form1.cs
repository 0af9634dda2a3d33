/*
 * Runs a borderless, rounded, draggable launcher window whose buttons each start a background
 * worker to download or prepare a tool and then launch its executable. While a worker runs, a
 * translucent overlay covers the form, the buttons are disabled, and a progress bar advances.
 * Workers report back through ReportFromWorker, which moves each event onto the UI thread. Two
 * more background threads run after startup: one compares the server's program version with a
 * fixed string and can lock the window, and one shows the public IP location in a label. The entry
 * point enables TLS 1.2 and DPI awareness, and relaunches elevated when not running as
 * administrator.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;          // для IP-запроса
using System.Text;
using System.IO;

namespace CalbeVio
{
    public class MainForm : Form
    {
        private const int WINDOW_WIDTH  = 484;
        private const int WINDOW_HEIGHT = 400;

        // Logo 和 右下角版本提示
        private PictureBox logoPicture;
        private Label textLabel;
        private Label versionLabel;

        private AnimatedButton btnShareTool;
        private AnimatedButton btn6154Update;
        private AnimatedButton btnPatch;
        private AnimatedButton btnErrorFix;
        private AnimatedButton btnClose;

        private Panel overlay;
        private Panel overlayBox;
        private Label overlayLabel;
        private Panel overlayProgressBack;
        private Panel overlayProgressBar;
        private AnimatedButton overlayOk;

        /// <summary>
        /// Closing is cancelled in OnFormClosing unless this is set first, so only the Exit button
        /// and the overlay OK button can close the window.
        /// </summary>
        private bool _allowClose = false;

        /// <summary>
        /// Set by each Start method and read by OnWorkerReady to choose which executable to launch;
        /// HideOverlayNow resets it to null.
        /// </summary>
        private string currentWorkerType = null; // "sharetool", "patch", "errorfix", "upd6154"
        /// <summary>
        /// Fallback total for Progress events that carry no total of their own; PrepareOverlay
        /// resets it to zero for each run.
        /// </summary>
        private long workerTotal = 0;

        // 定位标签
        private Label locationLabel;
        /// <summary>
        /// Non-null once started, so StartLocationWorker never creates a second lookup thread.
        /// </summary>
        private Thread locationThread;
        private bool locationInitialized = false;

        /// <summary>
        /// Grab point in form client coordinates, even when the press lands on the overlay.
        /// </summary>
        private Point mouseDownPos;

        public MainForm()
        {
            InitializeComponent();
            this.Shown += MainForm_Shown;

            this.ShowInTaskbar = true;
            this.Text = "DORNEZAStart(x86)";
            this.Icon = CyveVo.Properties.Resources.dorneza;
        }
        private void InitializeComponent()
{
    this.SuspendLayout();

    this.FormBorderStyle = FormBorderStyle.None;
    this.StartPosition   = FormStartPosition.CenterScreen;
    this.ClientSize      = new Size(WINDOW_WIDTH, WINDOW_HEIGHT);
    this.DoubleBuffered  = true;
    // 淡蓝色 #f3f7ff
    this.BackColor       = Color.FromArgb(243, 247, 255);

    // 让窗体自己绘制背景，而不是系统默认
    this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

    this.MouseDown += MainForm_MouseDown;

            // ========== Logo 图片 ==========
            logoPicture = new PictureBox();
            logoPicture.Location = new Point(160, 71);
            logoPicture.Size = new Size(151, 78);
            logoPicture.SizeMode = PictureBoxSizeMode.StretchImage;
            logoPicture.BackColor = Color.Transparent;

            // 直接使用项目里 CyveVo.Properties.Resources.logo 资源
            this.Controls.Add(logoPicture);
            logoPicture.Image = CyveVo.Properties.Resources.logo;

            // ========== 中央文本 ==========
            textLabel = new Label();
            textLabel.AutoSize = true;
            textLabel.Top = 156;
            this.Controls.Add(textLabel);

            // 当窗体尺寸变化时，居中文本
            this.Resize += delegate { CenterTextLabel(); };
            textLabel.Size = new Size(WINDOW_WIDTH, 55);
            textLabel.Text      = "DORNEZA Share Tools Win7 ©2023-2025";
            textLabel.ForeColor = Color.FromArgb(75, 85, 99);
            textLabel.BackColor = Color.Transparent;
            textLabel.TextAlign = ContentAlignment.MiddleLeft;
            textLabel.Font      = this.Font;
            this.Controls.Add(textLabel);

            // ========== 右下角 v3.0 ==========
            versionLabel = new Label();
            versionLabel.Location = new Point(310, 108);
            versionLabel.Size = new Size(WINDOW_WIDTH, 55);
            versionLabel.Text = "v3.0";
            versionLabel.ForeColor = Color.FromArgb(75, 85, 99);
            versionLabel.BackColor = Color.Transparent;
            versionLabel.TextAlign = ContentAlignment.MiddleLeft;
            versionLabel.Font = new Font("Microsoft YaHei", 10f, FontStyle.Regular);
            this.Controls.Add(versionLabel);

            // ===== 按钮区域 =====
            btnShareTool = new AnimatedButton();
    btnShareTool.Text     = "ShareTool";
    btnShareTool.Location = new Point(37, 216);
    btnShareTool.Size     = new Size(190, 55);
    btnShareTool.Click   += BtnShareTool_Click;
    
    // 修改字体大小
    btnShareTool.Font = new Font("Microsoft YaHei", 10f, FontStyle.Regular);
            this.Controls.Add(btnShareTool);

            btn6154Update = new AnimatedButton();
            btn6154Update.Text     = "6154Update";
            btn6154Update.Location = new Point(257, 216);
            btn6154Update.Size     = new Size(190, 55);
            btn6154Update.Click   += Btn6154Update_Click;
            btn6154Update.Font     = new Font("Microsoft YaHei", 10f, FontStyle.Regular);
            this.Controls.Add(btn6154Update);

            btnPatch = new AnimatedButton();
            btnPatch.Text     = "Win Patch";
            btnPatch.Location = new Point(37, 301);
            btnPatch.Size     = new Size(190, 55);
            btnPatch.Click   += BtnPatch_Click;
            btnPatch.Font     = new Font("Microsoft YaHei", 10f, FontStyle.Regular);
            this.Controls.Add(btnPatch);

            btnErrorFix = new AnimatedButton();
            btnErrorFix.Text     = "Error Fixes";
            btnErrorFix.Location = new Point(257, 304);
            btnErrorFix.Size     = new Size(190, 55);
            btnErrorFix.Click   += BtnErrorFix_Click;
            btnErrorFix.Font     = new Font("Microsoft YaHei", 10f, FontStyle.Regular);
            this.Controls.Add(btnErrorFix);

            btnClose = new AnimatedButton();
            btnClose.Text     = "Exit";
            btnClose.Location = new Point(344, 23);
            btnClose.Size     = new Size(102, 37);
            btnClose.Click   += BtnClose_Click;
            btnClose.Font     = new Font("Microsoft YaHei", 10f, FontStyle.Regular);
            this.Controls.Add(btnClose);

            // Overlay
            BuildOverlay();

            this.ResumeLayout(false);
        }
        // 始终让文本直接放在 PictureBox 底部下方（像封面一样）
        private void CenterTextLabel()
{
    // Resize can fire while InitializeComponent is still creating controls, before these fields
    // are assigned.
    if (textLabel == null || logoPicture == null || btnShareTool == null)
        return;

    // 水平居中
    textLabel.Left = (this.ClientSize.Width - textLabel.Width) / 2;

    int logoBottom = logoPicture.Bottom;       // 图片底部
    int free       = btnShareTool.Top - logoBottom; // 到按钮顶部还剩多少

    // Centres the label vertically in the gap between logo and buttons: logo bottom 71+78=149, gap
    // 216-149=67, so a 15-pixel label gets Top 149+26=175.
    textLabel.Top = logoBottom + (free - textLabel.Height) / 2;
}

        /// <summary>
        /// Builds the hidden progress overlay once; PrepareOverlay and ShowVersionMismatch later
        /// reuse the same controls.
        /// </summary>
        private void BuildOverlay()
{
    overlay = new Panel();
    overlay.Location = new Point(4, 4);
            // Inset from the form edges so the painted blue border stays visible around the
            // overlay.
            overlay.Size = new Size(WINDOW_WIDTH - 6, WINDOW_HEIGHT - 6);
            overlay.BackColor = Color.FromArgb(220, 243, 247, 255);
    overlay.Visible = false;
            overlay.MouseDown += MainForm_MouseDown; // 允许在 overlay 上拖动窗口
            this.Controls.Add(overlay);
            // Keeps the overlay above the buttons that were added earlier, so it blocks clicks on
            // them while shown.
            overlay.BringToFront();

            overlayBox = new Panel();
    int boxW = 427;
    int boxH = 168;
    // With the 478x394 overlay this gives a box origin of (25, 113).
    int boxX = (overlay.Width  - boxW) / 2;
    int boxY = (overlay.Height - boxH) / 2;
    overlayBox.Location = new Point(boxX, boxY);
    overlayBox.Size = new Size(boxW, boxH);
    overlayBox.BackColor = Color.Transparent;
    overlay.Controls.Add(overlayBox);

            overlayLabel = new Label();

            overlayLabel.Location   = new Point(19, 14);
    overlayLabel.Size       = new Size(boxW - 38, 74);
    overlayLabel.ForeColor  = Color.FromArgb(75, 85, 99);
    overlayLabel.BackColor  = Color.Transparent;
    overlayLabel.TextAlign  = ContentAlignment.MiddleCenter;
    overlayLabel.Font       = new Font("Microsoft YaHei", 8f, FontStyle.Regular);
    overlayLabel.AutoSize   = false;
    // Fixing MaximumSize stops long worker messages from growing the label past the box.
    overlayLabel.MaximumSize= overlayLabel.Size;
    overlayBox.Controls.Add(overlayLabel);

    overlayProgressBack = new Panel();
            overlayProgressBack.Location = new Point(19, 97);
            overlayProgressBack.Size     = new Size(boxW - 38, 30);
            overlayProgressBack.BackColor = Color.FromArgb(229, 231, 235);
    overlayBox.Controls.Add(overlayProgressBack);

    // The bar is a child panel whose Width is the progress; zero width means empty and the
    // parent's width means full.
    overlayProgressBar = new Panel();
            overlayProgressBar.Location = new Point(0, 0);
            overlayProgressBar.Size     = new Size(0, 30);
            overlayProgressBar.BackColor = Color.FromArgb(96, 165, 250);
    overlayProgressBack.Controls.Add(overlayProgressBar);

            overlayOk = new AnimatedButton();
    overlayOk.Text = "OK";
            overlayOk.Size = new Size(112, 44);
    // Centred at x=157 and placed at the same top as the progress track, so the two share one
    // slot; callers show one and hide the other.
    overlayOk.Location = new Point((boxW - overlayOk.Width) / 2, 97);
    overlayOk.Visible = false;
    overlayOk.Click += OverlayOk_Click;
    overlayBox.Controls.Add(overlayOk);
        }

        private void MainForm_MouseDown(object sender, MouseEventArgs e)
{
    if (e.Button == MouseButtons.Left)
    {
        // The press may come from the overlay, which then holds the mouse capture: the grab point
        // is kept in form coordinates, and the pressed control gets the move and up events.
        Control pressed = (Control)sender;
        mouseDownPos = this.PointToClient(pressed.PointToScreen(e.Location));
        // Handlers are attached on every press and removed in MainForm_MouseUp, so move events
        // only drag the form while the button is held.
        pressed.MouseMove += MainForm_MouseMove;
        pressed.MouseUp   += MainForm_MouseUp;
    }
}
private void MainForm_MouseMove(object sender, MouseEventArgs e)
{
    if (e.Button == MouseButtons.Left)
    {
        Point p = ((Control)sender).PointToScreen(e.Location);
        // Subtracting the grab offset keeps the point that was pressed under the cursor as the
        // form moves.
        this.Location = new Point(p.X - mouseDownPos.X, p.Y - mouseDownPos.Y);
    }
}

private void MainForm_MouseUp(object sender, MouseEventArgs e)
{
    ((Control)sender).MouseMove -= MainForm_MouseMove;
    ((Control)sender).MouseUp   -= MainForm_MouseUp;
}

protected override void OnPaint(PaintEventArgs e)
{
    base.OnPaint(e);

    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

    Rectangle r  = new Rectangle(0, 0, this.ClientSize.Width, this.ClientSize.Height);
    // A diameter of 52 pixels is used for each corner arc in GetRoundedRectPath.
    int radius   = 26;

    using (GraphicsPath path = GetRoundedRectPath(r, radius))
    {
        // 裁剪成圆角
        this.Region = new Region(path);

        using (SolidBrush brush = new SolidBrush(Color.FromArgb(243, 247, 255)))
        {
            e.Graphics.FillPath(brush, path);
        }
                // The 4-pixel pen is centred on the path, so about half of the border falls inside
                // the clipped region.
                using (Pen pen = new Pen(Color.FromArgb(96, 165, 250), 4))
        {
            e.Graphics.DrawPath(pen, path);
        }
    }
}

/// <summary>
/// Builds a rounded rectangle by tracing four quarter arcs clockwise from the top-left corner,
/// moving one square arc box to each corner in turn. CloseFigure joins the arcs with straight
/// edges.
/// </summary>
private GraphicsPath GetRoundedRectPath(Rectangle rect, int radius)
{
    GraphicsPath path = new GraphicsPath();
    int diameter      = radius * 2;
    Rectangle arc     = new Rectangle(rect.X, rect.Y, diameter, diameter);

    // 左上
    path.AddArc(arc, 180, 90);

    // 右上
    arc.X = rect.Right - diameter;
    path.AddArc(arc, 270, 90);

    // 右下
    arc.Y = rect.Bottom - diameter;
    path.AddArc(arc, 0, 90);

    // 左下
    arc.X = rect.X;
    path.AddArc(arc, 90, 90);

    path.CloseFigure();
    return path;
}

private void MainForm_Shown(object sender, EventArgs e)
{
    // The version check runs off the UI thread so that the 5-second HTTP timeout cannot freeze the
    // window.
    Thread t = new Thread(CheckLauncherVersion);
    t.IsBackground = true;
    t.Start();
}

private void CheckLauncherVersion()
{
    string remoteVer = null;

    try
    {
        string json = Util.HttpGetString(Globals.API_BASE + "/api/anonymous/program/SHARETOOL_PROGRAM_ID", 5);
                // 服务器返回形如：{"idProgram":"...","programVersion":"version305",...}
                remoteVer = SimpleJson.GetString(json, "programVersion");
        remoteVer = remoteVer != null ? remoteVer.Trim() : "";

        // An empty or missing version is treated as no answer, and the window stays usable.
        if (string.IsNullOrEmpty(remoteVer))
            return;

        // 如果当前启动器版本不是 version305，则视为版本过低
        if (!string.Equals(remoteVer, "version305", StringComparison.Ordinal))
        {
            // Called from the background thread, so the UI change is marshalled to the UI thread.
            this.BeginInvoke(new Action(delegate
            {
                ShowVersionMismatch(remoteVer);
            }));
        }
    }
    catch
    {
        // 忽略所有异常，避免影响启动
    }
}
/// <summary>
/// Locks the launcher: all buttons, including Exit, are disabled, and the only way out is the OK
/// button, which closes the form.
/// </summary>
private void ShowVersionMismatch(string remoteVer)
{
    SetButtonsEnabled(false);

    overlayLabel.Text = "version low,Update."; 

    overlayProgressBack.Visible = false;
    overlayProgressBar.Width    = 0;
    overlayOk.Visible           = true;
    overlay.Visible             = true;
    overlay.BringToFront();
}

private void OverlayOk_Click(object sender, EventArgs e)
{
    // 打开官方发布页
    try
    {
        System.Diagnostics.Process.Start("https://www.launcher.example");
    }
    catch { }

    // Must be set before Close, or OnFormClosing cancels it.
    _allowClose = true;
    this.Close();
}

        private void SetButtonsEnabled(bool enabled)
{
    btnShareTool.Enabled = enabled;
    btn6154Update.Enabled = enabled;
    btnPatch.Enabled = enabled;
    btnErrorFix.Enabled = enabled;
    btnClose.Enabled = enabled;
}

private void BtnShareTool_Click(object sender, EventArgs e)
{
    StartShareTool();
}

private void Btn6154Update_Click(object sender, EventArgs e)
{
    Start6154Update();
}

private void BtnPatch_Click(object sender, EventArgs e)
{
    StartPatch();
}

private void BtnErrorFix_Click(object sender, EventArgs e)
{
    StartErrorFix();
}

private void BtnClose_Click(object sender, EventArgs e)
{
    _allowClose = true;
    Close();
}

        /// <summary>
        /// Puts the shared overlay into its running state before a worker thread starts; worker
        /// events then update the same label and bar.
        /// </summary>
        private void PrepareOverlay(string text)
{
    SetButtonsEnabled(false);
    overlayOk.Visible            = false;
    overlayProgressBack.Visible  = true;
    overlayProgressBar.Width     = 0;
    overlayLabel.Text            = text;
    overlay.Visible              = true;
    overlay.BringToFront();
    workerTotal                  = 0;
}

private void StartShareTool()
{
    currentWorkerType = "sharetool";
    PrepareOverlay("Checking and preparing…");

    string apiUrl = Globals.API_BASE + "/api/anonymous/program/SHARETOOL_PROGRAM_ID";

    // The worker gets a callback instead of the form, and every event it raises goes through
    // ReportFromWorker.
    WorkerShareTool worker = new WorkerShareTool(
        apiUrl,
        "SHARETOOL_KEY",
        delegate(WorkerEventKind kind, WorkerEvent e) { this.ReportFromWorker(kind, e); });
    // Background threads do not keep the process alive once the form closes.
    Thread t = new Thread(worker.Run);
    t.IsBackground = true;
    t.Start();
}
private void Start6154Update()
{
    currentWorkerType = "upd6154";
    PrepareOverlay("Checking updater…");

    string apiUrl = Globals.API_BASE + "/api/anonymous/program/UPDATER_PROGRAM_ID";

    Worker6154 worker = new Worker6154(apiUrl, delegate(WorkerEventKind kind, WorkerEvent e) { this.ReportFromWorker(kind, e); });
    Thread t = new Thread(worker.Run);
    t.IsBackground = true;
    t.Start();
}

private void StartPatch()
{
    currentWorkerType = "patch";
    PrepareOverlay("Preparing patch…");

    WorkerPatch worker = new WorkerPatch(delegate(WorkerEventKind kind, WorkerEvent e) { this.ReportFromWorker(kind, e); });
    Thread t = new Thread(worker.Run);
    t.IsBackground = true;
    t.Start();
}

private void StartErrorFix()
{
    currentWorkerType = "errorfix";
    PrepareOverlay("Fixing errors…");

    WorkerErrorFix worker = new WorkerErrorFix(delegate(WorkerEventKind kind, WorkerEvent e) { this.ReportFromWorker(kind, e); });
    Thread t = new Thread(worker.Run);
    t.IsBackground = true;
    t.Start();
}

        /// <summary>
        /// Any worker thread can call this; if it is off the UI thread, it queues itself again
        /// through BeginInvoke with the same arguments. BeginInvoke errors, such as a handle that
        /// is already gone, are swallowed.
        /// </summary>
        private void ReportFromWorker(WorkerEventKind kind, WorkerEvent e)
{
    if (this.IsDisposed)
        return;

    if (this.InvokeRequired)
    {
        try
        {
            this.BeginInvoke(new WorkerReport(ReportFromWorker), kind, e);
        }
        catch
        {
            // 忽略
        }
    }
    else
    {
        switch (kind)
        {
            case WorkerEventKind.Phase:
                overlayLabel.Text = (e.Text != null) ? e.Text : "";
                // Indeterminate phases show a full bar, because there is no ratio to show.
                if (e.Indeterminate)
                {
                    overlayProgressBack.Visible = true;
                    overlayProgressBar.Width    = overlayProgressBack.Width;
                }
                break;

            case WorkerEventKind.Total:
                workerTotal = e.Total;
                // An unknown or zero size fills the bar; a known size resets it to empty to await
                // Progress events.
                if (workerTotal <= 0)
                {
                    overlayProgressBack.Visible = true;
                    overlayProgressBar.Width    = overlayProgressBack.Width;
                }
                else
                {
                    overlayProgressBack.Visible = true;
                    overlayProgressBar.Width    = 0;
                }
                break;

            case WorkerEventKind.Progress:
                {
                    // A total carried by the event takes precedence over the one stored from the
                    // last Total event.
                    long total = e.Total > 0 ? e.Total : workerTotal;
                    if (total > 0)
                    {
                        // Example: a 389-pixel track, 50 of 200 bytes done, gives 0.25 and a
                        // 97-pixel bar; the ratio is clamped to the range 0 to 1.
                        double ratio = (double)e.Downloaded / total;
                        if (ratio < 0) ratio = 0;
                        if (ratio > 1.0) ratio = 1.0;
                        int w = (int)(overlayProgressBack.Width * ratio);
                        if (w < 0) w = 0;
                        if (w > overlayProgressBack.Width) w = overlayProgressBack.Width;
                        overlayProgressBar.Width = w;
                    }
                    else
                    {
                        overlayProgressBar.Width = overlayProgressBack.Width;
                    }
                }
                break;

            case WorkerEventKind.Ready:
                OnWorkerReady();
                break;

            case WorkerEventKind.Fatal:
                OnWorkerFatal(e.Message ?? "Unknown error.");
                break;
        }
    }
}
/// <summary>
/// Chooses the executable and working directory from currentWorkerType, then launches it after a
/// short delay so that the full bar and launch message stay visible.
/// </summary>
private void OnWorkerReady()
{
    overlayProgressBack.Visible = true;
    overlayProgressBar.Width    = overlayProgressBack.Width;

    string target   = null;
    string cwd      = null;
    bool closeLauncher = false;

    if (currentWorkerType == "sharetool")
    {
        overlayLabel.Text = "Launching ShareTool...";
        target     = Globals.TARGET_EXE;
        cwd        = Globals.TARGET_DIR;
        closeLauncher = false;
    }
    else if (currentWorkerType == "upd6154")
    {
        overlayLabel.Text = "Launching 6154AUpd...";
        target     = Globals.UPD6154_EXE;
        cwd        = Globals.BASE_DIR;
        closeLauncher = false;
    }
    else if (currentWorkerType == "patch")
    {
        overlayLabel.Text = "Launching DORNEZA_Patch...";
        target     = Globals.PATCH_EXE;
        cwd        = Globals.BASE_DIR;
        closeLauncher = false;
    }
    else if (currentWorkerType == "errorfix")
    {
        overlayLabel.Text = "Launching ShareTool...";
        target     = Globals.TARGET_EXE;
        cwd        = Globals.TARGET_DIR;
        closeLauncher = false;
    }
    else
    {
        overlayLabel.Text = "Done";
    }

    // A WinForms timer ticks on the UI thread, so the tick handler can touch controls directly; it
    // stops and disposes itself on the first tick.
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    timer.Interval = 500;
    timer.Tick += delegate(object s, EventArgs ev)
    {
        timer.Stop();
        timer.Dispose();

        if (!string.IsNullOrEmpty(target))
        {
            try
            {
                if (!System.IO.File.Exists(target))
                {
                    MessageBox.Show("Target executable not found:\r\n" + target,
                                    "DORNEZA Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    HideOverlayNow();
                    currentWorkerType = null;
                    return;
                }

                System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo();
                si.FileName = target;
                // An empty working directory falls back to the executable's own folder.
                si.WorkingDirectory = string.IsNullOrEmpty(cwd)
                    ? System.IO.Path.GetDirectoryName(target)
                    : cwd;
                // Starts the process through the shell, as a separate process that does not wait
                // for it.
                si.UseShellExecute = true;
                si.CreateNoWindow = false;

                System.Diagnostics.Process.Start(si);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to launch:\r\n" + ex.Message,
                                "DORNEZA Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                HideOverlayNow();
                currentWorkerType = null;
                return;
            }
        }

        if (closeLauncher)
        {
            _allowClose = true;
            this.Close();
        }
        else
        {
            HideOverlayNow();
        }

        currentWorkerType = null;
    };

    timer.Start();
}
private void OnWorkerFatal(string msg)
{
    overlayProgressBack.Visible = false;
    overlayProgressBar.Width    = 0;
    overlayLabel.Text           = "Error: " + msg;
    // The error text stays on screen for two seconds before the buttons are enabled again.
    HideOverlayDelayed();
}

private void HideOverlayDelayed()
{
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    timer.Interval = 2000;
    timer.Tick += delegate(object s, EventArgs ev)
    {
        timer.Stop();
        timer.Dispose();
        HideOverlayNow();
    };
    timer.Start();
}

        /// <summary>
        /// Ends any run: it hides the overlay, re-enables every button and clears the worker type.
        /// </summary>
        private void HideOverlayNow()
{
    overlay.Visible = false;
    SetButtonsEnabled(true);
    currentWorkerType = null;
}
protected override void OnFormClosing(FormClosingEventArgs e)
{
    // Blocks every close, including Alt+F4 and system shutdown requests to the window, unless a
    // code path has set _allowClose.
    if (!_allowClose)
    {
        e.Cancel = true;
        return;
    }

    base.OnFormClosing(e);
}
protected override void OnLoad(EventArgs e)
{
    base.OnLoad(e);
    // Runs once the handle exists, so the label can be measured and the worker can BeginInvoke
    // results back.
    InitLocationLabel();
    StartLocationWorker();
}
private void LocationLabel_Click(object sender, EventArgs e)
{
    System.Diagnostics.Process.Start("https://browserleaks.com/ip");
}

/// <summary>
/// 在窗口里创建 / 初始化定位标签
/// </summary>
private void InitLocationLabel()
{
    // Guards against adding a second label and a second Resize handler.
    if (locationInitialized)
        return;

    locationInitialized = true;

    locationLabel = new Label();
    locationLabel.AutoSize = true;
    locationLabel.Text = "Locating…";
    locationLabel.ForeColor = Color.FromArgb(30, 43, 104);
    locationLabel.BackColor = Color.Transparent;
    locationLabel.Font = new System.Drawing.Font("Microsoft YaHei", 9f, FontStyle.Regular);
    locationLabel.Cursor = Cursors.Hand;
    // 初始位置
    locationLabel.Left = 16;
    locationLabel.Top  = 28;

    // 点击打开 https://browserleaks.com/ip
    locationLabel.Click += new EventHandler(LocationLabel_Click);
    this.Controls.Add(locationLabel);

    // 窗口大小变化时自动调整字体 + 位置
    this.Resize += new EventHandler(MainForm_LocationResize);

    AdjustLocationLabelFontAndPosition();
}

private void MainForm_LocationResize(object sender, EventArgs e)
{
    AdjustLocationLabelFontAndPosition();
}

/// <summary>
/// Tries sizes from 8 down to 6 points in half-point steps, and keeps the first size whose measured
/// text fits between the left limit and the Exit button. If none fits, the 8-point font remains.
/// </summary>
private void AdjustLocationLabelFontAndPosition()
{
    if (locationLabel == null || btnClose == null)
        return;

    int leftLimit = 30;
    int gapRight  = 8;

    // At the form's layout this is 344 - 8 - 30 = 306 pixels.
    int maxWidth = btnClose.Left - gapRight - leftLimit;
    if (maxWidth <= 0)
        return;

    string text = locationLabel.Text;
    if (string.IsNullOrEmpty(text))
        text = " ";

    float startSize = 8f;
    float minSize   = 6f;

    Font bestFont = new Font("Microsoft YaHei", startSize, FontStyle.Regular);
    Font currentFont = bestFont;

    try
    {
        using (Graphics g = this.CreateGraphics())
        {
            for (float size = startSize; size >= minSize; size -= 0.5f)
            {
                using (Font font = new Font(bestFont.FontFamily, size, bestFont.Style))
                {
                    SizeF stringSize = g.MeasureString(text, font);
                    if (stringSize.Width <= maxWidth)
                    {
                        if (currentFont != null && currentFont != bestFont)
                            currentFont.Dispose();

                        // A clone is kept because the loop's font is disposed when the using block
                        // ends.
                        currentFont = (Font)font.Clone();
                        break;
                    }
                }
            }
        }
    }
    catch
    {
    }

    locationLabel.Font = currentFont;

    locationLabel.Left = leftLimit;

    // Centres the label on the Exit button's row; a 17-pixel label gives Top 23 + 10 = 33.
    int top = btnClose.Top + (btnClose.Height - locationLabel.Height) / 2;
    if (top < 0) top = 0;

    locationLabel.Top = top;
}

/// <summary>
/// 启动后台线程获取 IP 和位置
/// </summary>
private void StartLocationWorker()
{
    if (locationThread != null)
        return;

    locationThread = new Thread(LocationWorkerProc);
    locationThread.IsBackground = true;
    locationThread.Start();
}

/// <summary>
/// 后台线程：先拿公网 IP，再调用 ip-api.com 拿位置
/// </summary>
private void LocationWorkerProc()
{
    try
    {
        // 1. 先获取公网 IP（轮询多个服务）
        string ip = IpLocationHelper.GetPublicIpAddress();

        string display;

        if (!string.IsNullOrEmpty(ip))
        {
            // 2. 再根据 IP 查地理位置（ip-api.com）
            string desc = IpLocationHelper.GetLocationDescription(ip);
            if (!string.IsNullOrEmpty(desc))
            {
                display = desc;
            }
            else
            {
                display = "IP: " + ip;
            }
        }
        else
        {
            // The same text is used when the lookup throws, so a failure never leaves "Locating…"
            // showing.
            display = "Unknown location";
        }

        // BeginInvoke on a disposed form throws, so the result is dropped once the window is gone.
        if (this.IsDisposed)
            return;

        // 切回主线程更新 UI
        this.BeginInvoke(new Action(delegate
        {
            if (locationLabel != null)
            {
                locationLabel.Text = display;
                AdjustLocationLabelFontAndPosition();
            }
        }));
    }
    catch
    {
        if (this.IsDisposed)
            return;

        try
        {
            this.BeginInvoke(new Action(delegate
            {
                if (locationLabel != null)
                {
                    locationLabel.Text = "Unknown location";
                    AdjustLocationLabelFontAndPosition();
                }
            }));
        }
        catch { }
    }
}
    }

        /// <summary>
        /// Ready and Fatal end a run in ReportFromWorker; Phase, Total and Progress only update the
        /// overlay.
        /// </summary>
        public enum WorkerEventKind
{
    Phase,      // 文本提示
    Total,      // 进度条总大小
    Progress,   // 进度
    Ready,      // 完成、准备启动
    Fatal       // 致命错误
}

/// <summary>
/// Signature of the worker callbacks, which ReportFromWorker also uses as the delegate type for
/// BeginInvoke.
/// </summary>
public delegate void WorkerReport(WorkerEventKind kind, WorkerEvent e);

static class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main()
    {
        try
        {
            // Adds TLS 1.2 to the protocols that are already enabled rather than replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        catch
        {
            // 某些 .NET 版本可能没有该枚举，忽略错误
        }

        // This handler is process-wide for ServicePointManager requests and accepts a server
        // certificate only when there are no policy errors.
        ServicePointManager.ServerCertificateValidationCallback +=
            delegate(object sender,
                     System.Security.Cryptography.X509Certificates.X509Certificate cert,
                     System.Security.Cryptography.X509Certificates.X509Chain chain,
                     System.Net.Security.SslPolicyErrors errors)
            {
                return errors == System.Net.Security.SslPolicyErrors.None;
            };
        // 启用 DPI 感知（防 125% 缩放变大）
        try
        {
            // Must run before any window is created for the DPI awareness to apply to this form.
            SetProcessDPIAware();
        }
        catch {}
        if (!AdminHelper.IsRunAsAdmin())
{
    AdminHelper.RelaunchAsAdmin();
    // This process exits without showing the form; the elevated copy that RelaunchAsAdmin starts
    // shows it.
    return;
}

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
}
