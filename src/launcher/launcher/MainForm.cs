/*
 * Entry point and main window of the launcher. Main loads the config, sets the shared language
 * flag and runs the window. The window places its controls at fixed positions. When it is shown,
 * it starts an update check, a 200 ms UI timer that copies Updater and ServerStatus state into the
 * controls, a one-minute status poll on a pool thread, and a background load of the news and then
 * their images. Setting changes are saved at once, and a language or folder change starts a new
 * check. Closing sets Updater.Cancel and stops both timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Jalrenex
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Config cfg = Config.Load();
            // Must be set before the window is built, because the constructor's ApplyTexts reads
            // it.
            Lang.Ru = cfg.Russian;
            Application.EnableVisualStyles();
            Application.Run(new MainForm(cfg));
        }
    }

    // the launcher window: news, server status, links, settings, progress and Play
    public class MainForm : Form
    {
        public readonly Config Cfg;
        public readonly Updater Updater;
        public readonly ServerStatus Status = new ServerStatus();
        /// <summary>
        /// Replaced only on the UI thread through ShowNotes; ShowNews rebuilds the panel from it.
        /// </summary>
        private List<Note> _notes = new List<Note>();
        public readonly FlowLayoutPanel News = new FlowLayoutPanel(), Links = new FlowLayoutPanel();
        public readonly Label LoginLabel = new Label(), GameLabel = new Label(), PlayersLabel = new Label(), DirLabel = new Label(), LeftLabel = new Label(), RightLabel = new Label();
        public readonly ProgressBar Bar = new ProgressBar();
        public readonly Button PlayButton = new Button(), CheckButton = new Button(), DirButton = new Button();
        public readonly CheckBox CloseBox = new CheckBox();
        public readonly ComboBox LangBox = new ComboBox();
        /// <summary>
        /// This WinForms timer raises Tick on the UI thread, so ShowState can set controls
        /// directly.
        /// </summary>
        private readonly Timer _timer = new Timer();
        /// <summary>
        /// Created only in Shown, so it stays null if the form closes before being shown;
        /// FormClosing checks for that.
        /// </summary>
        private System.Threading.Timer _statusTimer;

        public MainForm(Config cfg)
        {
            Cfg = cfg;
            Updater = new Updater(cfg, this);
            ClientSize = new Size(900, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            News.FlowDirection = FlowDirection.TopDown;
            News.WrapContents = false;
            News.AutoScroll = true;
            News.BorderStyle = BorderStyle.FixedSingle;
            Place(News, 10, 10, 560, 440);
            Place(LoginLabel, 590, 10, 300, 20);
            Place(GameLabel, 590, 32, 300, 20);
            Place(PlayersLabel, 590, 54, 300, 20);
            Place(Links, 590, 90, 300, 100);
            // This order must match the names in ApplyTexts, which sets the button texts by index.
            string[] urls = { cfg.DiscordUrl, cfg.WebsiteUrl, cfg.ShopUrl, cfg.SupportUrl, cfg.TelegramUrl };
            foreach (string u in urls)
            {
                // Each click handler captures its own copy of the URL.
                string url = u;
                Button b = new Button();
                b.Size = new Size(140, 28);
                b.Visible = url.Length > 0;
                b.Click += delegate { Open(url); };
                Links.Controls.Add(b);
            }
            Place(DirLabel, 590, 200, 300, 36);
            Place(DirButton, 590, 240, 140, 28);
            Place(CloseBox, 590, 280, 300, 24);
            Place(LangBox, 590, 315, 140, 24);
            Place(LeftLabel, 10, 460, 560, 20);
            Place(RightLabel, 10, 482, 560, 20);
            Place(Bar, 10, 510, 560, 24);
            Place(CheckButton, 590, 500, 140, 36);
            Place(PlayButton, 740, 500, 150, 36);
            // Progress is scaled to 0 to 1000, so a Progress of 0.25 shows as 250.
            Bar.Maximum = 1000;
            // Stays disabled until a ShowState tick reports CanPlay.
            PlayButton.Enabled = false;
            CloseBox.Checked = cfg.CloseOnPlay;
            LangBox.DropDownStyle = ComboBoxStyle.DropDownList;
            LangBox.Items.AddRange(new object[] { "English", "Русский" });
            // Set before the SelectedIndexChanged handler is attached below, so the initial value
            // saves nothing and starts no check. The same holds for CloseBox.Checked.
            LangBox.SelectedIndex = cfg.Russian ? 1 : 0;
            // Needs the five link buttons added above, because ApplyTexts indexes Links.Controls
            // from 0 to 4.
            ApplyTexts();

            PlayButton.Click += delegate { Play(); };
            CheckButton.Click += delegate { Updater.Start(true); };
            DirButton.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.SelectedPath = Cfg.GameRoot;
                    // A cancelled dialog leaves the folder and the saved settings unchanged.
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    Cfg.GameDir = d.SelectedPath;
                }
                Cfg.SavePlayerSettings();
                DirLabel.Text = Cfg.GameRoot;
                Updater.Start(false);
            };
            CloseBox.CheckedChanged += delegate
            {
                Cfg.CloseOnPlay = CloseBox.Checked;
                Cfg.SavePlayerSettings();
            };
            LangBox.SelectedIndexChanged += delegate
            {
                Cfg.Language = LangBox.SelectedIndex == 1 ? "ru" : "en";
                // Set before ApplyTexts so that the rebuilt texts use the new language.
                Lang.Ru = Cfg.Russian;
                Cfg.SavePlayerSettings();
                ApplyTexts();
                Updater.Start(false);   // SysFolder and WantFile follow the language
            };
            _timer.Interval = 200;
            _timer.Tick += delegate { ShowState(); };
            // Background work starts on Shown rather than in the constructor because ShowNotes
            // uses BeginInvoke, which needs the window handle to exist.
            Shown += delegate
            {
                Updater.Start(false);
                _timer.Start();
                // A due time of 0 runs the first status check at once, then every 60000 ms on a
                // pool thread.
                _statusTimer = new System.Threading.Timer(delegate { Status.Check(Cfg); }, null, 0, 60000);
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    List<Note> notes = Note.Load(Cfg);
                    // The news is shown first as text only, then again after every note's image
                    // has been loaded.
                    ShowNotes(notes);
                    foreach (Note n in notes) n.LoadImage();
                    ShowNotes(notes);
                });
            };
            FormClosing += delegate
            {
                Updater.Cancel = true;
                _timer.Stop();
                // The status timer is disposed only if Shown created it.
                if (_statusTimer != null) _statusTimer.Dispose();
            };
        }

        private void Place(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(x, y, w, h);
            Controls.Add(c);
        }

        private static void Open(string url)
        {
            // Any failure to open the link is ignored.
            try { Process.Start(url); }
            catch { }
        }

        // every text of the window in the current language
        private void ApplyTexts()
        {
            Text = "L2 Jalrenex Launcher v" + Config.LauncherVersion;
            string[] names = { "Discord", Lang.T("Website", "Сайт"), Lang.T("Shop", "Магазин"), Lang.T("Support", "Поддержка"), "Telegram" };
            for (int i = 0; i < names.Length; i++) Links.Controls[i].Text = names[i];
            DirLabel.Text = Cfg.GameRoot;
            DirButton.Text = Lang.T("Game folder…", "Папка игры…");
            CloseBox.Text = Lang.T("Close the launcher after Play", "Закрывать лаунчер после запуска игры");
            CheckButton.Text = Lang.T("Full Check", "Проверка");
            PlayButton.Text = Lang.T("Play", "Играть");
            // Rebuilds the news so that category names and dates use the new language.
            ShowNews();
            ShowState();
        }

        private void ShowState()
        {
            // Clamps Progress to 0 to 1 before scaling, because ProgressBar.Value throws outside
            // its range. For example, 1.2 becomes 1000 and -0.1 becomes 0.
            Bar.Value = (int)(Math.Max(0f, Math.Min(1f, Updater.Progress)) * Bar.Maximum);
            LeftLabel.Text = Updater.Left;
            RightLabel.Text = Updater.Right;
            PlayButton.Enabled = Updater.CanPlay;
            // The controls that start a check are disabled while an update runs.
            CheckButton.Enabled = DirButton.Enabled = LangBox.Enabled = !Updater.Busy;
            LoginLabel.Text = Lang.T("Login server: ", "Сервер авторизации: ") + Online(Status.Login);
            GameLabel.Text = Lang.T("Game server: ", "Игровой сервер: ") + Online(Status.Game);
            PlayersLabel.Text = Lang.T("Players online: ", "Игроков онлайн: ") + Status.Players;
        }

        private static string Online(bool? on)
        {
            // null means no status check has finished yet.
            if (on == null) return Lang.T("checking…", "проверка…");
            return on.Value ? Lang.T("online", "онлайн") : Lang.T("offline", "офлайн");
        }

        private void ShowNotes(List<Note> notes)
        {
            // BeginInvoke moves the update onto the UI thread, since this is called from a pool
            // thread.
            try { BeginInvoke(new Action(delegate { _notes = notes; ShowNews(); })); }
            catch (InvalidOperationException) { }   // the window is already closed
        }

        private void ShowNews()
        {
            News.SuspendLayout();
            // Clears the panel and rebuilds it from _notes on every call.
            News.Controls.Clear();
            foreach (Note n in _notes)
            {
                Note note = n;
                // Any category other than event or news is shown as Update.
                string cat = note.Cat == "event" ? Lang.T("Event", "Событие") : note.Cat == "news" ? Lang.T("News", "Новости") : Lang.T("Update", "Обновление");
                // The Russian title is used only when Russian is on and TitleRu is non-empty;
                // otherwise the English title is used. The body text below follows the same rule.
                Label head = NoteLabel(note, Lang.Date(note.Date) + " · " + cat + "\n" + (Lang.Ru && !string.IsNullOrEmpty(note.TitleRu) ? note.TitleRu : note.Title));
                head.Font = new Font(Font, FontStyle.Bold);
                head.Margin = new Padding(3, 10, 3, 0);
                NoteLabel(note, Lang.Ru && !string.IsNullOrEmpty(note.TextRu) ? note.TextRu : note.Text);
                Bitmap img = note.Img;
                if (img == null) continue;
                Panel pic = new Panel();   // Mono draws a panel's background image, not a PictureBox's image
                pic.Size = img.Size;
                pic.BackgroundImage = img;
                Clickable(pic, note);
            }
            News.ResumeLayout();
        }

        private Label NoteLabel(Note note, string text)
        {
            Label l = new Label();
            l.AutoSize = true;
            // Height 0 means no height limit, and the width keeps the wrapped text 30 px inside
            // the panel.
            l.MaximumSize = new Size(News.ClientSize.Width - 30, 0);
            l.Text = text;
            Clickable(l, note);
            return l;
        }

        private void Clickable(Control c, Note note)
        {
            // Only notes with a URL get the hand cursor and the click handler; the control is
            // added to the panel either way.
            if (!string.IsNullOrEmpty(note.Url))
            {
                c.Cursor = Cursors.Hand;
                c.Click += delegate { Open(note.Url); };
            }
            News.Controls.Add(c);
        }

        public void Play()
        {
            // If SysFolder is system_ru and GameRoot is C:\Game, this gives
            // C:\Game\system_ru\L2.exe.
            string exe = Path.Combine(Cfg.GameRoot, Cfg.SysFolder + Path.DirectorySeparatorChar + "L2.exe");
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                // The client starts in its own folder; the Play test checks that a file it writes
                // with a relative path appears there.
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.T("Could not start the game:\n", "Не удалось запустить игру:\n") + ex.Message,
                    "L2 Jalrenex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After a failed start the launcher stays open, even with CloseOnPlay set.
                return;
            }
            if (Cfg.CloseOnPlay) Close();
        }
    }
}
