/*
 * A borderless launcher window that checks for updates, shows the version and changelog, and then
 * starts the game. When the form is first shown, Check asks the Updater for a manifest and has it
 * sync files against that manifest, while status text and progress flow back through the OnStatus
 * and OnProgress callbacks. The play button is disabled during each check. Afterwards it either
 * launches the manifest's executable or, if the check failed and _manifest is null, starts the
 * check again. _manifest is the state shared between Check and OnPlay.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace CyreTra
{
    class MainForm : Form
    {
        public static readonly Color Green = Color.FromArgb(31, 158, 78);
        public static readonly Color GreenDark = Color.FromArgb(25, 107, 56);
        public static readonly Color GreenBright = Color.FromArgb(60, 220, 110);
        static readonly Color Bg = Color.FromArgb(16, 20, 18);
        static readonly Color Panel = Color.FromArgb(24, 31, 27);

        readonly Label _status = new Label();
        readonly Label _version = new Label();
        readonly TextBox _news = new TextBox();
        readonly Bar _bar = new Bar();
        readonly GreenButton _play = new GreenButton();
        readonly Updater _up = new Updater();
        Manifest _manifest;
        Point _drag;
        bool _dragging;

        public MainForm()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Both the update URL and the game folder are resolved from the launcher's own
            // directory before any request is made.
            _up.BaseUrl = Updater.ReadBaseUrl(dir);
            _up.GameDir = Updater.ResolveGameDir(dir);
            // Both callbacks go through Ui, so they can be raised from a worker thread and still
            // update controls on the UI thread.
            _up.OnStatus = s => Ui(() => _status.Text = s);
            _up.OnProgress = p => Ui(() => _bar.Value = p);

            Text = "CyreTra";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 520);
            BackColor = Bg;
            ForeColor = Color.White;
            DoubleBuffered = true;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // Logo
            var logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.SetBounds(40, 70, 220, 220);
            logo.BackColor = Color.Transparent;
            var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
            // If the embedded resource is not found, the stream is null and the logo stays blank
            // instead of throwing.
            if (logoStream != null) logo.Image = Image.FromStream(logoStream);
            Controls.Add(logo);

            // Titel
            var title = new Label();
            title.Text = "CYRETRA";
            title.Font = new Font("Segoe UI", 30, FontStyle.Bold | FontStyle.Italic);
            title.ForeColor = Color.White;
            title.AutoSize = true;
            title.BackColor = Color.Transparent;
            title.Location = new Point(290, 56);
            Controls.Add(title);

            _version.Font = new Font("Segoe UI", 10);
            _version.ForeColor = GreenBright;
            _version.AutoSize = true;
            _version.BackColor = Color.Transparent;
            _version.Location = new Point(296, 116);
            _version.Text = "Version: -";
            Controls.Add(_version);

            // Changelog
            _news.Multiline = true;
            _news.ReadOnly = true;
            _news.BorderStyle = BorderStyle.None;
            _news.BackColor = Panel;
            _news.ForeColor = Color.FromArgb(220, 230, 224);
            _news.Font = new Font("Segoe UI", 10.5f);
            _news.ScrollBars = ScrollBars.Vertical;
            _news.TabStop = false;
            _news.SetBounds(296, 150, 564, 210);
            Controls.Add(_news);

            _status.Font = new Font("Segoe UI", 10);
            _status.ForeColor = Color.FromArgb(190, 205, 196);
            _status.BackColor = Color.Transparent;
            _status.SetBounds(40, 408, 600, 22);
            _status.Text = "Verbinde ...";
            Controls.Add(_status);

            _bar.SetBounds(40, 436, 600, 8);
            Controls.Add(_bar);

            _play.Text = "SPIELEN";
            _play.SetBounds(670, 396, 190, 60);
            // The button stays disabled until Check finishes, either successfully or with an
            // error.
            _play.Enabled = false;
            _play.Click += delegate { OnPlay(); };
            Controls.Add(_play);

            // With a client width of 900, the 36-wide close button at x 856 ends at 892, and the
            // minimize button sits 40 pixels to its left.
            var close = MakeTopButton("X", 856);
            close.Click += delegate { Close(); };
            var min = MakeTopButton("_", 816);
            min.Click += delegate { WindowState = FormWindowState.Minimized; };

            // Fenster ziehbar machen
            MouseDown += delegate(object sender, MouseEventArgs e) { _dragging = true; _drag = e.Location; };
            MouseUp += delegate { _dragging = false; };
            MouseMove += delegate(object sender, MouseEventArgs e)
            {
                // e is in client coordinates, so the form shifts by the cursor's offset from the
                // grab point. For example, grabbing at (100,50) and moving to (110,55) moves the
                // form by (10,5), which puts the cursor back at (100,50) relative to the form.
                if (_dragging) Location = new Point(Location.X + e.X - _drag.X, Location.Y + e.Y - _drag.Y);
            };

            // The check starts only once the window is visible, so its status messages can be
            // seen.
            Shown += delegate { Check(); };
        }

        Button MakeTopButton(string text, int x)
        {
            var b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Bg;
            b.ForeColor = Color.FromArgb(190, 205, 196);
            b.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            b.SetBounds(x, 8, 36, 28);
            b.TabStop = false;
            Controls.Add(b);
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var br = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(20, 60, 36), Bg, 35f))
                e.Graphics.FillRectangle(br, ClientRectangle);
            // gruener Akzentstreifen am linken Rand
            using (var br = new SolidBrush(GreenBright))
                e.Graphics.FillRectangle(br, 0, 0, 4, Height);
        }

        /// <summary>
        /// Skips the action once the form is disposed. Off the UI thread it is queued with
        /// BeginInvoke and does not wait. On the UI thread it runs immediately.
        /// </summary>
        void Ui(Action a)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        /// <summary>
        /// This is async void, so any exception must be caught here. The catch block turns it into
        /// a status message and a retry button.
        /// </summary>
        async void Check()
        {
            _play.Enabled = false;
            try
            {
                _status.Text = "Suche nach Updates ...";
                _manifest = await _up.FetchManifest();
                _version.Text = "Version: " + _manifest.Version;
                // CRLF is first reduced to LF so the second replace does not produce CR CR LF. For
                // example, "a\r\nb\nc" becomes "a\r\nb\r\nc", which the multiline TextBox shows as
                // three lines.
                _news.Text = _manifest.News.Replace("\r\n", "\n").Replace("\n", "\r\n");
                var changed = await _up.Sync(_manifest);
                // changed is the value returned by Sync. Zero means nothing was updated.
                _status.Text = changed == 0 ? "Spiel ist aktuell."
                                            : "Update installiert (" + changed + " Dateien).";
                _play.Text = "SPIELEN";
                _play.Enabled = true;
            }
            catch (Exception ex)
            {
                // A wrapped error shows its inner message, which is often the more specific one.
                var inner = ex.InnerException ?? ex;
                _status.Text = "Fehler: " + inner.Message;
                _bar.Value = 0;
                _play.Text = "NOCHMAL";
                _play.Enabled = true;
                _manifest = null; // dann startet der Button wieder die Pruefung
            }
        }

        void OnPlay()
        {
            // With no manifest, the button acts as the retry for a failed check.
            if (_manifest == null) { Check(); return; }
            try
            {
                string exe = _up.SafePath(_manifest.Exe);
                // The process runs directly rather than through the shell, with the executable's
                // own folder as its working directory.
                Process.Start(new ProcessStartInfo(exe, _manifest.Args)
                {
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
                    UseShellExecute = false
                });
                // The launcher closes only after Process.Start has returned without throwing. A
                // failure keeps it open and shows the error.
                Close();
            }
            catch (Exception ex)
            {
                _status.Text = "Start fehlgeschlagen: " + ex.Message;
            }
        }
    }
}
