/*
 * Runs the launcher's single window: a fixed-size lobby scaled to the screen's DPI, with a
 * pre-fitted background, an animated Ambience layer and a menu column on the right. The
 * constructor builds everything synchronously. OnShown then starts the frame timer and awaits
 * Installer.CheckAsync followed by Feed.LoadAsync on the UI thread, filling the labels as results
 * arrive. Play stays disabled until the check yields a manifest, and then hands the chosen
 * renderer to Game.Start. Closing cancels the shared token so a pending check or feed ends
 * quietly, and stops the timer before the form goes away.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace JalviRen
{
    /// <summary>
    /// The lobby: the living lobby picture with the start menu over it. On start it runs the install check, showing
    /// its progress, then reads the feed for the server state and the news.
    /// </summary>
    sealed class LobbyForm : Form
    {
        /// <summary>The canvas Ambience draws on, in units of 1/96 inch.</summary>
        static readonly SizeF Canvas = new SizeF(960f, 600f);

        readonly LauncherConfig _cfg;
        /// <summary>
        /// Device pixels per canvas unit, DpiX / 96: 1 at 96 dpi, 1.5 at 144 dpi. Every size on the
        /// form is multiplied by it.
        /// </summary>
        readonly float _pixel;
        readonly Bitmap _background;
        readonly Ambience _ambience;
        /// <summary>
        /// Measures the real time between frames. It is restarted on each tick and again when the
        /// form is shown.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// A Forms timer ticks on the UI thread, so Frame may touch the form directly. 33 ms gives
        /// about 30 frames a second.
        /// </summary>
        readonly System.Windows.Forms.Timer _frames = new System.Windows.Forms.Timer { Interval = 33 };
        /// <summary>
        /// Cancelled in OnFormClosing. OnShown passes its token to the install check and the feed,
        /// and its state tells a close apart from a real failure.
        /// </summary>
        readonly CancellationTokenSource _closing = new CancellationTokenSource();

        readonly FlowLayoutPanel _menu = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        readonly Button _play = new Button { Text = "Play", Enabled = false };
        readonly RadioButton _gl = new RadioButton { Text = "OpenGL", Checked = true, AutoSize = true };
        readonly RadioButton _dx = new RadioButton { Text = "DirectX", AutoSize = true };
        readonly FlowLayoutPanel _news = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        readonly ProgressBar _bar = new ProgressBar();
        readonly Label _server, _notice, _progress, _message;
        /// <summary>
        /// Null until the install check returns. Play reads it, and Play can only be clicked after
        /// _play is enabled from this result.
        /// </summary>
        InstallResult _installed;

        public LobbyForm(LauncherConfig cfg)
        {
            _cfg = cfg;
            Text = cfg.InstallName;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            // Painting is double-buffered and done only in OnPaint, so the background and Ambience
            // redraw without flicker on every tick.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            using (Graphics g = CreateGraphics())
                _pixel = g.DpiX / 96f;
            // At 144 dpi, _pixel is 1.5 and the client area is 1440 × 900.
            ClientSize = new Size((int)(Canvas.Width * _pixel), (int)(Canvas.Height * _pixel));

            string art = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "art");
            using (Image picture = Image.FromFile(Path.Combine(art, "lobby.png")))
            {
                // The picture is cover-fitted once, the way Ambience fits it: the larger scale fills the canvas and
                // the overflow is cropped evenly.
                _background = new Bitmap(ClientSize.Width, ClientSize.Height);
                // Example at _pixel 1 with a 1920 × 1080 picture: 960/1920 = 0.5 and 600/1080 ≈
                // 0.556, so s ≈ 0.556. The picture is drawn 1067 × 600 at x ≈ -53, cropping about
                // 53 px off each side.
                float s = Math.Max(Canvas.Width / picture.Width, Canvas.Height / picture.Height) * _pixel;
                using (Graphics g = Graphics.FromImage(_background))
                    g.DrawImage(picture, (ClientSize.Width - picture.Width * s) / 2f, (ClientSize.Height - picture.Height * s) / 2f, picture.Width * s, picture.Height * s);
                // Ambience gets the picture's own size and the canvas so its effects follow the
                // same cover crop. The bolt and smoke images are handed to it and are not disposed
                // here.
                _ambience = new Ambience(picture.Size, Canvas, _pixel,
                    new[] { Image.FromFile(Path.Combine(art, "bolt.png")) }, Image.FromFile(Path.Combine(art, "smoke.png")));
            }

            // inner is the menu width minus the 10-unit padding on both sides, so every control
            // fills the column exactly.
            int width = (int)(300 * _pixel), inner = width - (int)(20 * _pixel);
            _menu.Width = width;
            _menu.Padding = new Padding((int)(10 * _pixel));
            _menu.BackColor = Color.FromArgb(28, 24, 22);
            _menu.ForeColor = Color.Gainsboro;
            _play.Size = new Size(inner, (int)(44 * _pixel));
            _play.BackColor = Color.DarkGoldenrod;
            var renderer = new FlowLayoutPanel { AutoSize = true };
            renderer.Controls.AddRange(new Control[] { _gl, _dx });
            var links = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(inner, 0) };
            links.Controls.AddRange(new Control[] { Link("Website", cfg.WebsiteUrl), Link("Wiki", cfg.WikiUrl), Link("Register", cfg.RegisterUrl), Link("Discord", cfg.DiscordUrl) });
            _server = Line(inner, "Server: ...");
            _notice = Line(inner, "");
            _news.Size = new Size(inner, (int)(250 * _pixel));
            _progress = Line(inner, "");
            _bar.Size = new Size(inner, (int)(14 * _pixel));
            _message = Line(inner, "");
            _menu.Controls.AddRange(new Control[] { _play, renderer, links, _server, _notice, _news, _progress, _bar, _message });
            Controls.Add(_menu);

            _frames.Tick += (s, e) => Frame();
            _play.Click += (s, e) => Play();
        }

        /// <summary>
        /// A height of 0 in MaximumSize leaves the height unbounded, so an AutoSize label wraps at
        /// width and grows downward.
        /// </summary>
        static Label Line(int width, string text)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0) };
        }

        /// <summary>
        /// Each link captures its own url, and a click goes through Open, so a link that fails is
        /// only logged.
        /// </summary>
        LinkLabel Link(string text, string url)
        {
            var link = new LinkLabel { Text = text, AutoSize = true, LinkColor = Color.Goldenrod };
            link.LinkClicked += (s, e) => Open(url);
            return link;
        }

        /// <summary>Opens a link in the system's browser. A link that cannot be opened is logged; the lobby goes on.</summary>
        static void Open(string url)
        {
            try
            {
                Process.Start(url);
                Log.Write("opened " + url);
            }
            catch (Exception e)
            {
                Log.Write("could not open " + url + ": " + e.Message);
            }
        }

        void Frame()
        {
            // Ambience is stepped by the real time that passed, whatever the timer managed.
            float dt = (float)_clock.Elapsed.TotalSeconds;
            _clock.Restart();
            _ambience.Step(dt);
            // Invalidate(false) repaints only the form, not the menu controls on top of it.
            Invalidate(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _ambience.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is already at device size, so it is drawn before the transform.
            // Ambience then draws in canvas units scaled by _pixel.
            e.Graphics.DrawImageUnscaled(_background, 0, 0);
            e.Graphics.ScaleTransform(_pixel, _pixel);
            _ambience.Draw(e.Graphics);
        }

        /// <summary>
        /// This is async void, so awaits resume on the UI thread and labels are set directly. Only
        /// a cancellation during close is swallowed. Any other exception from the check leaves this
        /// method and is raised on the UI thread, where Program's ThreadException handler logs and
        /// reports it.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Restarted here so the first frame's dt does not include the time spent building the
            // form.
            _clock.Restart();
            _frames.Start();
            try
            {
                // A Progress created on the UI thread posts each report back to that thread, so
                // ShowProgress runs there.
                _installed = await Installer.CheckAsync(_cfg, new Progress<InstallProgress>(ShowProgress), _closing.Token);
                _message.Text = _installed.Message + (_installed.Note.Length > 0 ? " " + _installed.Note : "");
                // A result with no manifest leaves Play disabled. An offline result for an earlier
                // install still carries one.
                _play.Enabled = _installed.Manifest != null;
                FeedData feed;
                try
                {
                    // The installed release goes with the feed request; the feed test expects it
                    // as ?release=N.
                    feed = await Feed.LoadAsync(_cfg, _closing.Token, _installed.Release);
                }
                catch (Exception ex) when (!_closing.IsCancellationRequested)
                {
                    // Without the feed the rest of the lobby keeps working.
                    _server.Text = "No news: " + Network.Explain(ex);
                    Log.Write("feed not read: " + Network.Explain(ex));
                    // Returning here keeps ShowFeed from running without a feed. The filter above
                    // excludes a cancellation during close, which falls through to the outer catch
                    // instead.
                    return;
                }
                ShowFeed(feed);
            }
            catch (OperationCanceledException) when (_closing.IsCancellationRequested)
            {
                // The window was closed before the check or the feed was done.
            }
        }

        void Play()
        {
            string message;
            // Game.Start fills message either way. The strike effect plays only when a game was
            // started.
            if (Game.Start(_cfg, _installed, _dx.Checked, out message))
                _ambience.Strike();
            _message.Text = message;
        }

        void ShowProgress(InstallProgress p)
        {
            // Sizes are shown in whole KiB: Done 512000 of Total 1024000 reads "(500 of 1000 KiB)"
            // and sets the bar to 50. A Total of 0 shows no sizes and leaves the bar as it was.
            // Math.Min holds the bar at 100 if Done passes Total.
            _progress.Text = p.Stage + " " + p.Detail + (p.Total > 0 ? " (" + p.Done / 1024 + " of " + p.Total / 1024 + " KiB)" : "");
            if (p.Total > 0)
                _bar.Value = (int)Math.Min(100, 100 * p.Done / p.Total);
        }

        void ShowFeed(FeedData feed)
        {
            _server.Text = feed.ServerOnline ? "Server online with " + feed.Players + " players" : "Server offline";
            _notice.Text = feed.Notice;
            // News entries wrap 24 units (scaled) narrower than the news panel itself.
            int width = _news.Width - (int)(24 * _pixel);
            foreach (NewsPage page in feed.Pages)
            {
                var title = new LinkLabel { Text = page.Title + "  " + page.Date, AutoSize = true, MaximumSize = new Size(width, 0), LinkColor = Color.Goldenrod };
                // A page with no url gets an empty link area, so nothing on it is clickable. Each
                // handler captures its own page, because the foreach variable is fresh on every
                // pass.
                if (page.Url.Length > 0)
                    title.LinkClicked += (s, e) => Open(page.Url);
                else
                    title.LinkArea = new LinkArea(0, 0);
                // Each page adds two controls, a title and a wrapped body line, in feed order.
                _news.Controls.Add(title);
                _news.Controls.Add(Line(width, page.Text));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling first lets a pending check or feed end through the cancellation catch.
            // Stopping the timer keeps Frame from running while the form is torn down.
            _closing.Cancel();
            _frames.Stop();
            base.OnFormClosing(e);
        }
    }
}
