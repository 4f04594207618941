/*
 * Reads launcher settings from an ini file beside the executable, fetches a JSON manifest from the
 * update server and brings the local game folder into line with it. Updater.Run does the main work
 * in order: it may replace the launcher itself, then checks each wanted manifest file by
 * existence, size and MD5, reusing hashes from HashCache while size and write time are unchanged.
 * It then downloads the rest on several worker threads into ".part" files, which are resumed,
 * verified and moved into place. The updater runs on its own thread and reports progress only
 * through volatile fields that the UI reads. Lang, Net, Note and ServerStatus supply localized
 * strings, HTTP or local-file fetches, news items and TCP reachability for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Jalrenex
{
    // launcher config (launcher.ini next to the launcher)
    public class Config
    {
        /// <summary>
        /// Compared with the manifest's launcher version in SelfUpdate and sent in every User-Agent
        /// header; a value that Version cannot parse makes SelfUpdate fall back to returning false.
        /// </summary>
        public const string LauncherVersion = "1.0.12";

        /// <summary>
        /// Load accepts "1" or "true" (any case); SavePlayerSettings writes it back as "1" or "0".
        /// </summary>
        public bool CloseOnPlay;        // close the launcher after Play

        public string BaseUrl = "https://update.game-server.example";
        /// <summary>
        /// When non-empty, FilesUrl returns this as it stands instead of BaseUrl plus "/client".
        /// </summary>
        public string ClientUrl = string.Empty;      // manual override for client files location
        public string GameDir = string.Empty;        // folder with the client; empty = this folder
        public string LoginHost = "login.game-server.example";
        public int LoginPort = 2106;
        public string GameHost = "login.game-server.example";
        public int GamePort = 7777;
        public string DiscordUrl = "https://discord.gg/example-invite";
        public string WebsiteUrl = "https://game-server.example";
        public string ShopUrl = string.Empty;
        public string SupportUrl = string.Empty;
        public string TelegramUrl = string.Empty;
        /// <summary>
        /// Load resets any value outside 1..8 to 4, so this is the number of parallel download
        /// workers.
        /// </summary>
        public int Threads = 4;
        /// <summary>
        /// Semicolon-separated; Run trims each entry, turns backslashes into forward slashes and
        /// merges them with the manifest's keep list.
        /// </summary>
        public string Keep = string.Empty;           // extra paths never overwritten
        /// <summary>
        /// After Load this is always "en" or "ru"; any other value is replaced by DefaultLanguage.
        /// </summary>
        public string Language = string.Empty;       // "en" / "ru" / empty = auto from system

        public static string AppDir
        {
            // Absolute folder of the running executable; holds launcher.ini and is the game root
            // when GameDir is empty.
            get { return Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath)); }
        }

        public string GameRoot
        {
            get { return string.IsNullOrEmpty(GameDir) ? AppDir : GameDir; }
        }

        /// <summary>
        /// Parses key=value lines with case-insensitive keys. Blank lines, lines starting with ';',
        /// '#' or '[', lines without '=' and unknown keys are skipped. A repeated key keeps its
        /// last value. Any read error leaves the defaults set so far, and the range and language
        /// fixes below still run.
        /// </summary>
        public static Config Load()
        {
            Config c = new Config();
            c.IniPath = Path.Combine(AppDir, "launcher.ini");
            try
            {
                if (File.Exists(c.IniPath))
                {
                    foreach (string raw in File.ReadAllLines(c.IniPath))
                    {
                        string line = raw.Trim();
                        // Section headers are skipped but not tracked, so a key counts the same in
                        // any section.
                        if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                        int eq = line.IndexOf('=');
                        // -1 means no '=' and 0 means an empty key; both lines are ignored.
                        if (eq <= 0) continue;
                        string k = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string v = line.Substring(eq + 1).Trim();
                        switch (k)
                        {
                            case "baseurl": c.BaseUrl = v; break;
                            case "clienturl": c.ClientUrl = v; break;
                            case "gamedir": c.GameDir = v; break;
                            case "loginhost": c.LoginHost = v; break;
                            // TryParse writes 0 on failure, so "LoginPort=abc" gives port 0 rather
                            // than keeping the default 2106; the same holds for GamePort and
                            // Threads.
                            case "loginport": int.TryParse(v, out c.LoginPort); break;
                            case "gamehost": c.GameHost = v; break;
                            case "gameport": int.TryParse(v, out c.GamePort); break;
                            case "discordurl": c.DiscordUrl = v; break;
                            case "websiteurl": c.WebsiteUrl = v; break;
                            case "shopurl": c.ShopUrl = v; break;
                            case "supporturl": c.SupportUrl = v; break;
                            case "telegramurl": c.TelegramUrl = v; break;
                            case "closeonplay": c.CloseOnPlay = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)); break;
                            case "threads": int.TryParse(v, out c.Threads); break;
                            case "keep": c.Keep = v; break;
                            case "language": c.Language = v.Trim().ToLowerInvariant(); break;
                        }
                    }
                }
            }
            catch { }
            // Example: "Threads=16", or an unparsable value that became 0, ends up as 4.
            if (c.Threads < 1 || c.Threads > 8) c.Threads = 4;
            if (c.Language != "en" && c.Language != "ru") c.Language = DefaultLanguage();
            return c;
        }

        /// <summary>
        /// Russian is chosen for a ru, uk, be or kk UI culture; every other culture, or an
        /// exception while reading it, gives "en".
        /// </summary>
        public static string DefaultLanguage()
        {
            try
            {
                string code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                return code == "ru" || code == "uk" || code == "be" || code == "kk" ? "ru" : "en";
            }
            catch { return "en"; }
        }

        public bool Russian { get { return Language == "ru"; } }

        // system folder that matches the chosen UI language
        public string SysFolder { get { return Russian ? "system_ru" : "system"; } }

        // language switching: download only the files that belong to the remaining folders
        public bool WantFile(string rel)
        {
            // Paths use the manifest's forward slashes and are compared case-insensitively.
            // Russian mode drops everything under "system/" but keeps "system_ru/", because the
            // slash stops the prefix match. English mode drops "system_ru/" and the single Russian
            // font file. Example: "system_ru/L2.exe" is wanted only when Russian.
            if (Russian)
                return !rel.StartsWith("system/", StringComparison.OrdinalIgnoreCase);
            return !rel.StartsWith("system_ru/", StringComparison.OrdinalIgnoreCase)
                && !rel.Equals("SysTextures/L2Font-ru.utx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Set only by Load; SavePlayerSettings writes to this path.
        /// </summary>
        public string IniPath;

        // persist the player's current settings
        public void SavePlayerSettings()
        {
            // Rewrites every GameDir, CloseOnPlay and Language line in place with the current
            // values and keeps all other lines verbatim, comments and sections included. Keys not
            // found in the file are appended at the end. Any failure is shown as a warning box
            // instead of being thrown.
            List<string> lines = new List<string>();
            bool hasDir = false, hasClose = false, hasLang = false;
            try
            {
                if (File.Exists(IniPath))
                {
                    foreach (string raw in File.ReadAllLines(IniPath))
                    {
                        // The key is the text before the first '=', so a commented-out line such
                        // as "; GameDir=x" has key "; gamedir" and is kept unchanged.
                        string key = raw.Split('=')[0].Trim().ToLowerInvariant();
                        if (key == "gamedir") { lines.Add("GameDir=" + GameDir); hasDir = true; }
                        else if (key == "closeonplay") { lines.Add("CloseOnPlay=" + (CloseOnPlay ? "1" : "0")); hasClose = true; }
                        else if (key == "language") { lines.Add("Language=" + Language); hasLang = true; }
                        else lines.Add(raw);
                    }
                }
                if (!hasDir) lines.Add("GameDir=" + GameDir);
                if (!hasClose) lines.Add("CloseOnPlay=" + (CloseOnPlay ? "1" : "0"));
                if (!hasLang) lines.Add("Language=" + Language);
                File.WriteAllLines(IniPath, lines.ToArray());
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lang.T("Could not save launcher.ini:\n", "Не удалось сохранить launcher.ini:\n") + ex.Message,
                    "L2 Jalrenex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Example: with ClientUrl empty, files are fetched from BaseUrl with "/client" appended,
        /// through Combine.
        /// </summary>
        public string FilesUrl
        {
            get { return string.IsNullOrEmpty(ClientUrl) ? Combine(BaseUrl, "client") : ClientUrl; }
        }

        public static bool IsHttp(string u)
        {
            return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   u.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        // joins http urls with '/', folders with '\'
        public static string Combine(string root, string rel)
        {
            if (IsHttp(root))
            {
                string[] parts = rel.Replace('\\', '/').Split('/');
                for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
                return root.TrimEnd('/') + "/" + string.Join("/", parts);
            }
            if (root.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                root = new Uri(root).LocalPath;
            return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }
    }

    // launcher UI language
    public static class Lang
    {
        /// <summary>
        /// Volatile because the updater thread reads it through T; T decides at call time, so text
        /// built before a language switch stays in the old language.
        /// </summary>
        public static volatile bool Ru;
        public static string T(string en, string ru) { return Ru ? ru : en; }

        // server dates are English ("Jun 04 20:47") - render month abbreviations per language
        private static readonly string[] MonEn = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        private static readonly string[] MonRu = { "янв", "фев", "мар", "апр", "мая", "июн", "июл", "авг", "сен", "окт", "ноя", "дек" };

        /// <summary>
        /// Only in Russian mode, the first English month abbreviation found (checked Jan to Dec,
        /// any case) is replaced together with any letters that follow it. Example: "Jun 04 20:47"
        /// becomes "июн 04 20:47", and "June 4" becomes "июн 4". Text with no month is returned
        /// unchanged.
        /// </summary>
        public static string Date(string d)
        {
            if (!Ru || string.IsNullOrEmpty(d)) return d;
            for (int i = 0; i < 12; i++)
            {
                int p = d.IndexOf(MonEn[i], StringComparison.OrdinalIgnoreCase);
                if (p >= 0)
                {
                    // Skipping the following letters lets a full month name be replaced as a
                    // whole.
                    int e = p + 3;
                    while (e < d.Length && char.IsLetter(d[e])) e++;
                    return d.Substring(0, p) + MonRu[i] + d.Substring(e);
                }
            }
            return d;
        }
    }

    // synchronous-friendly http helpers
    public static class Net
    {
        public static string GetText(string url)
        {
            if (Config.IsHttp(url))
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
                r.UserAgent = "JalrenexLauncher/" + Config.LauncherVersion;
                r.Timeout = 15000;
                r.ReadWriteTimeout = 15000;
                r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (WebResponse resp = r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            return File.ReadAllText(Config.Combine(url, ""), Encoding.UTF8);
        }

        /// <summary>
        /// Unlike GetText it adds no cache-busting query and no decompression; the whole body is
        /// buffered in memory.
        /// </summary>
        public static byte[] GetBytes(string url)
        {
            if (Config.IsHttp(url))
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.UserAgent = "JalrenexLauncher/" + Config.LauncherVersion;
                r.Timeout = 15000;
                r.ReadWriteTimeout = 15000;
                using (WebResponse resp = r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            return File.ReadAllBytes(Config.Combine(url, ""));
        }

        /// <summary>
        /// Waits up to 3 s for the connection and returns true only if it connected in time,
        /// closing it at once. On timeout it returns false and a continuation closes the client
        /// whenever the connect finally ends. Errors such as a refused connection or an unknown
        /// host make Wait throw, which returns false.
        /// </summary>
        public static bool TcpOnline(string host, int port)
        {
            TcpClient c = new TcpClient();
            try
            {
                Task t = c.ConnectAsync(host, port);
                if (t.Wait(3000))
                {
                    bool ok = c.Connected;
                    c.Close();
                    return ok;
                }
                // Reading x.Exception marks a faulted connect as observed, so it is not reported
                // later as an unobserved task exception.
                t.ContinueWith(delegate(Task x) { var ignore = x.Exception; try { c.Close(); } catch { } });
                return false;
            }
            catch { try { c.Close(); } catch { } return false; }
        }
    }

    // The actual updater (download / resume / verify / repair)
    public class Updater
    {
        /// <summary>
        /// Progress runs from 0 to 1, and Left and Right are the two status texts. All of them are
        /// written by the updater thread and polled by the UI, hence volatile.
        /// </summary>
        public volatile float Progress;
        public volatile string Left = string.Empty, Right = string.Empty;
        public volatile bool Busy;
        public volatile bool CanPlay;
        public volatile bool Failed;
        /// <summary>
        /// Polled by the check loop, the workers and Download's read loop. When set, Run returns
        /// without Done or Fail, so CanPlay and Failed stay as Start left them.
        /// </summary>
        public volatile bool Cancel;

        private readonly Config _cfg;
        private readonly Control _ui;
        /// <summary>
        /// Byte and file counters shared with the worker threads; _bytesDone is only changed
        /// through Interlocked, including the negative rollbacks in Download.
        /// </summary>
        private long _bytesDone, _bytesTotal;
        private int _filesDone, _filesTotal;
        public volatile bool Downloading;   // true only while download phase is running

        /// <summary>
        /// _ui is used only to marshal Application.Exit onto the UI thread after a self-update.
        /// </summary>
        public Updater(Config cfg, Control ui) { _cfg = cfg; _ui = ui; }

        /// <summary>
        /// Clears the result flags before starting a background thread, so an open updater does not
        /// keep the process alive on exit.
        /// </summary>
        public void Start(bool repair)
        {
            if (Busy) return;   // previous background check must finish first (avoids two writers on one cache)
            Busy = true;
            CanPlay = false;
            Failed = false;
            Cancel = false;
            Thread t = new Thread(delegate() { Run(repair); });
            t.IsBackground = true;
            t.Name = "Updater";
            t.Start();
        }

        private string Local(string rel)
        {
            return Path.Combine(_cfg.GameRoot, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Decides CanPlay: the client executable must sit in the system folder of the chosen
        /// language.
        /// </summary>
        private bool GameExeExists()
        {
            return File.Exists(Path.Combine(_cfg.GameRoot, _cfg.SysFolder + Path.DirectorySeparatorChar + "L2.exe"));
        }

        /// <summary>
        /// Steps run in a fixed order: fetch the manifest, self-update, check files, check disk
        /// space and a running game, download in parallel, then Done. Each path ends in Done or
        /// Fail, or returns early on Cancel or a self-update. The finally block always clears Busy
        /// and Downloading.
        /// </summary>
        private void Run(bool repair)
        {
            try
            {
                Progress = 0;
                Left = Lang.T("Connecting to update server", "Подключение к серверу обновлений");
                Right = string.Empty;

                if (string.IsNullOrEmpty(_cfg.BaseUrl))
                {
                    Fail(Lang.T("Update server not configured", "Сервер обновлений не настроен"), string.Empty);
                    return;
                }

                Manifest man;
                // The manifest always comes from BaseUrl, even when ClientUrl points file
                // downloads elsewhere; a fetch or parse error becomes a Fail with a shortened
                // message.
                try { man = Manifest.Parse(Net.GetText(Config.Combine(_cfg.BaseUrl, "manifest.json"))); }
                catch (Exception ex) { Fail(Lang.T("Update server not reachable", "Сервер обновлений недоступен"), Short(ex.Message)); return; }

                // After a successful self-update a new launcher has been started and this one is
                // exiting, so no file work follows.
                if (SelfUpdate(man)) return;

                Directory.CreateDirectory(_cfg.GameRoot);
                string cachePath = Path.Combine(_cfg.GameRoot, "L2Jalrenex.cache");
                // The cache lives inside the game root, so a different GameDir starts with its own
                // cache.
                HashCache cache = new HashCache(cachePath);

                HashSet<string> keep = new HashSet<string>(man.Keep, StringComparer.OrdinalIgnoreCase);
                foreach (string k in _cfg.Keep.Split(';')) if (k.Trim().Length > 0) keep.Add(k.Trim().Replace('\\', '/'));

                // decide what needs work: missing files and ones whose cached hash differs from the server
                List<ManifestFile> need = new List<ManifestFile>();
                List<ManifestFile> wanted = new List<ManifestFile>();
                foreach (ManifestFile f in man.Files)
                    if (_cfg.WantFile(f.Path)) wanted.Add(f);   // skip folders that do not match the chosen language
                int n = 0;
                long lastSave = Environment.TickCount;
                // Per file: missing means download, even if it is on the keep list. Present and
                // kept means skip. A size mismatch means download without hashing. Otherwise the
                // MD5 comes from the cache or is computed, and a mismatch means download. Progress
                // here counts files, not bytes.
                foreach (ManifestFile f in wanted)
                {
                    if (Cancel) return;
                    n++;
                    Left = (repair ? Lang.T("Repairing – checking files ", "Восстановление – проверка файлов ") : Lang.T("Checking files ", "Проверка файлов ")) + n + " / " + wanted.Count;
                    Progress = (float)n / Math.Max(1, wanted.Count);
                    string path = Local(f.Path);
                    FileInfo fi = new FileInfo(path);
                    if (!fi.Exists) { need.Add(f); continue; }
                    // Placed after the existence test, so a kept file is only ever created when
                    // absent, never replaced.
                    if (keep.Contains(f.Path)) continue;          // never touch user data
                    if (fi.Length != f.Size) { need.Add(f); continue; }
                    // Repair ignores cached hashes and rehashes every present, non-kept file of
                    // the right size; the fresh hashes are still stored.
                    string h = repair ? null : cache.Get(f.Path, fi);
                    if (h == null)
                    {
                        Right = f.Path;
                        h = Hash.Md5File(path, null);
                        cache.Put(f.Path, fi, h);
                        // Saves at most about every 10 s during a long hashing pass, so hashes
                        // already computed survive if the launcher is closed midway.
                        if (Environment.TickCount - lastSave > 10000) { cache.Save(); lastSave = Environment.TickCount; }
                    }
                    if (!h.Equals(f.Md5, StringComparison.OrdinalIgnoreCase)) need.Add(f);
                }
                cache.Save();
                Right = string.Empty;

                // When nothing needs work, the disk-space and running-game checks are skipped.
                if (need.Count == 0) { Done(); return; }

                _bytesTotal = 0;
                // The total is the full size of every needed file; bytes already in .part files
                // are credited to _bytesDone when each download starts.
                foreach (ManifestFile f in need) _bytesTotal += f.Size;

                // disk space sanity check
                try
                {
                    DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_cfg.GameRoot)));
                    // Needs the download size plus 512 MiB of headroom; for example, 2 GiB to
                    // fetch requires 2.5 GiB free. If the drive cannot be queried, the check is
                    // skipped.
                    if (di.AvailableFreeSpace < _bytesTotal + 512L * 1024 * 1024)
                    {
                        Fail(Lang.T("Not enough disk space", "Недостаточно места на диске"), Lang.T("need ", "нужно ") + Size(_bytesTotal) + Lang.T(", free ", ", свободно ") + Size(di.AvailableFreeSpace));
                        return;
                    }
                }
                catch { }

                // Only checked once files actually need replacing.
                if (IsGameRunning())
                {
                    Fail(Lang.T("Please close the game first", "Сначала закройте игру"), string.Empty);
                    return;
                }

                // parallel download
                _bytesDone = 0; _filesDone = 0; _filesTotal = need.Count;
                Downloading = true;
                Queue<ManifestFile> queue = new Queue<ManifestFile>(need);
                List<string> errors = new List<string>();
                SpeedMeter meter = new SpeedMeter();
                List<Thread> threads = new List<Thread>();
                // Each worker takes files from the shared queue under its lock and stops when the
                // queue is empty, Cancel is set or any error has been recorded. So the first
                // failure stops new files from starting while files in flight finish. The errors
                // list shares the queue's lock.
                for (int i = 0; i < _cfg.Threads; i++)
                {
                    Thread th = new Thread(delegate()
                    {
                        while (!Cancel)
                        {
                            ManifestFile f;
                            lock (queue)
                            {
                                if (queue.Count == 0 || errors.Count > 0) break;
                                f = queue.Dequeue();
                            }
                            try
                            {
                                Download(f, cache);
                                Interlocked.Increment(ref _filesDone);
                            }
                            catch (Exception ex)
                            {
                                lock (queue) errors.Add(f.Path + ": " + ex.Message);
                            }
                        }
                    });
                    th.IsBackground = true;
                    threads.Add(th);
                    th.Start();
                }

                // Polls every 250 ms and refreshes Progress, Left and Right from _bytesDone. It
                // breaks only after a pass in which no worker was alive, so the final counts are
                // shown. Speed and ETA appear once the meter reports more than 1 B/s; for example,
                // 300 MB left at 2 MB/s gives 150 s, shown as "3 min left".
                while (true)
                {
                    bool busy = false;
                    foreach (Thread th in threads) busy |= th.IsAlive;
                    long done = Interlocked.Read(ref _bytesDone);
                    meter.Add(done);
                    Progress = _bytesTotal > 0 ? (float)((double)done / _bytesTotal) : 1f;
                    Left = (Lang.Ru ? "Обновление файлов: " : "Updating ") + _filesDone + " / " + _filesTotal + (Lang.Ru ? "" : " files");
                    double bps = meter.BytesPerSecond;
                    Right = Size(done) + " / " + Size(_bytesTotal) + (bps > 1 ? " · " + (bps / 1048576.0).ToString("0.0") + Lang.T(" MB/s · ", " МБ/с · ") + Eta((_bytesTotal - done) / bps) : string.Empty);
                    if (!busy) break;
                    Thread.Sleep(250);
                }
                Downloading = false;
                // Stores the hashes that Download put into the cache for the new files.
                cache.Save();

                if (Cancel) return;
                // Only the first recorded error is shown, shortened to fit the status line.
                if (errors.Count > 0) { Fail(Lang.T("Update failed – press Full Check to try again", "Ошибка обновления – нажмите «Проверка», чтобы повторить"), Short(errors[0])); return; }
                Done();
            }
            catch (Exception ex)
            {
                Fail(Lang.T("Update failed", "Ошибка обновления"), Short(ex.Message));
            }
            finally
            {
                Downloading = false;
                Busy = false;
            }
        }

        /// <summary>
        /// If the client executable is missing after an otherwise complete update, Left is replaced
        /// by a not-found message and CanPlay stays false.
        /// </summary>
        private void Done()
        {
            Progress = 1f;
            Left = Lang.T("Up to date – ready to play", "Всё обновлено – можно играть");
            Right = string.Empty;
            CanPlay = GameExeExists();
            if (!CanPlay) Left = _cfg.SysFolder + Lang.T("\\L2.exe not found", "\\L2.exe не найден");
            Busy = false;
        }

        /// <summary>
        /// CanPlay still follows whether the executable exists, so an older client can be launched
        /// after a failed update.
        /// </summary>
        private void Fail(string left, string right)
        {
            Failed = true;
            Left = left;
            Right = right;
            CanPlay = GameExeExists();
            Busy = false;
        }

        /// <summary>
        /// Lists processes named L2 and compares each main module path with this game folder's
        /// executable. A process whose module cannot be read counts as running. If the process list
        /// itself cannot be read, the result is false.
        /// </summary>
        private bool IsGameRunning()
        {
            try
            {
                string exe = Path.GetFullPath(Path.Combine(_cfg.GameRoot, _cfg.SysFolder + Path.DirectorySeparatorChar + "L2.exe"));
                foreach (Process p in Process.GetProcessesByName("L2"))
                {
                    try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Makes up to 4 attempts. Each attempt resumes an existing .part no longer than the
        /// expected size, credits its bytes to _bytesDone, appends the rest, checks the MD5 of the
        /// whole .part, replaces the destination and records the new hash. A failed attempt rolls
        /// back its byte credit and waits 1.5, 3, 4.5 or 6 s. A write-permission error is rethrown
        /// at once with a hint, without retrying.
        /// </summary>
        private void Download(ManifestFile f, HashCache cache)
        {
            string dest = Local(f.Path);
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string src = Config.Combine(_cfg.FilesUrl, f.Path);
            // Adding the expected MD5 makes each file version a distinct URL, so caches cannot
            // serve an older copy.
            if (Config.IsHttp(src)) src = src + "?v=" + f.Md5;   // cache-busting
            Exception last = null;
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                if (Cancel) return;
                long tried = 0;
                try
                {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    // A .part longer than the file cannot be a prefix of it, so it is discarded.
                    if (have > f.Size) { File.Delete(part); have = 0; }
                    Interlocked.Add(ref _bytesDone, have);
                    // tried records how much this attempt added to _bytesDone, so the catch can
                    // subtract exactly that.
                    tried = have;
                    // A .part already at full size skips the network and goes straight to the hash
                    // check; if that fails it is deleted and the next attempt starts from zero.
                    if (have < f.Size)
                    {
                        using (Stream input = Open(src, ref have))
                        using (FileStream output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            // Open runs before the FileStream is built and sets have to 0 when the
                            // server ignores the range. Then the file is created empty and the
                            // earlier credit is withdrawn. Example: a 40 MB .part and a 200 reply
                            // give a fresh file, and _bytesDone drops by 40 MB.
                            if (have == 0) { output.SetLength(0); Interlocked.Add(ref _bytesDone, -tried); tried = 0; }
                            byte[] buf = new byte[65536];
                            int r;
                            while ((r = input.Read(buf, 0, buf.Length)) > 0)
                            {
                                // Returning here leaves the .part in place, so a later run resumes
                                // from it.
                                if (Cancel) return;
                                output.Write(buf, 0, r);
                                Interlocked.Add(ref _bytesDone, r);
                                tried += r;
                            }
                        }
                    }
                    string h = Hash.Md5File(part, null);
                    if (!h.Equals(f.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(part);
                        throw new IOException(Lang.T("checksum mismatch", "контрольная сумма не совпадает"));
                    }
                    if (File.Exists(dest))
                    {
                        // Clearing the attributes first lets a read-only file be deleted.
                        File.SetAttributes(dest, FileAttributes.Normal);
                        File.Delete(dest);
                    }
                    File.Move(part, dest);
                    // Stamped with the new file's size and write time, so the next check finds the
                    // hash without reading the file.
                    cache.Put(f.Path, new FileInfo(dest), h);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Interlocked.Add(ref _bytesDone, -tried);
                    if (ex is UnauthorizedAccessException)
                        throw new IOException(Lang.T("no write access – is the game folder inside Program Files? (", "нет прав на запись – папка игры в Program Files? (") + ex.Message + ")");
                    Thread.Sleep(1500 * attempt);
                }
            }
            throw last ?? new IOException(Lang.T("download failed", "ошибка загрузки"));
        }

        /// <summary>
        /// For HTTP it asks for bytes from offset have onward, with 30 s to respond and 60 s per
        /// read or write. Any answer other than 206 to a range request sets have to 0 so the caller
        /// restarts the file. Local sources are opened and positioned at have. The caller owns the
        /// returned stream.
        /// </summary>
        private static Stream Open(string src, ref long have)
        {
            if (Config.IsHttp(src))
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(src);
                r.UserAgent = "JalrenexLauncher/" + Config.LauncherVersion;
                r.Timeout = 30000;
                r.ReadWriteTimeout = 60000;
                if (have > 0) r.AddRange(have);
                HttpWebResponse resp = (HttpWebResponse)r.GetResponse();
                if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                return resp.GetResponseStream();
            }
            FileStream fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            fs.Seek(have, SeekOrigin.Begin);
            return fs;
        }

        // Replaces the launcher exe itself when a newer one is published.
        private bool SelfUpdate(Manifest m)
        {
            // Runs only when the manifest gives both a URL and a version strictly higher than
            // LauncherVersion. It downloads to exe.new, moves the running exe to exe.old (deleting
            // any earlier .old), then moves the new file in, restoring the old one if that move
            // fails. It starts the new exe and asks the UI thread to exit. Any exception returns
            // false and the update goes on with the current launcher.
            try
            {
                if (string.IsNullOrEmpty(m.LauncherUrl) || string.IsNullOrEmpty(m.LauncherVersion)) return false;
                Version remote = new Version(m.LauncherVersion);
                if (remote <= new Version(Config.LauncherVersion)) return false;
                Left = Lang.T("Updating launcher to v", "Обновление лаунчера до v") + m.LauncherVersion;
                string exe = Path.GetFullPath(Application.ExecutablePath);
                string fresh = exe + ".new";
                string old = exe + ".old";
                long zero = 0;
                string url = m.LauncherUrl + (Config.IsHttp(m.LauncherUrl) ? "?v=" + m.LauncherVersion : string.Empty);
                using (Stream input = Open(url, ref zero))
                using (FileStream output = File.Create(fresh))
                    input.CopyTo(output);
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                try { File.Move(fresh, exe); }
                catch { File.Move(old, exe); throw; }
                Process.Start(exe);
                // BeginInvoke queues the exit on the UI thread, so Run can return true at once and
                // end without further work.
                _ui.BeginInvoke(new Action(delegate() { Application.Exit(); }));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Binary units with thresholds at 1 GiB and 1 MiB; for example, 1572864 bytes gives "1.5
        /// MB" and 3221225472 gives "3.00 GB".
        /// </summary>
        public static string Size(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00") + Lang.T(" GB", " ГБ");
            if (b >= 1024L * 1024) return (b / (1024.0 * 1024)).ToString("0.0") + Lang.T(" MB", " МБ");
            return (b / 1024.0).ToString("0") + Lang.T(" KB", " КБ");
        }

        /// <summary>
        /// Negative, infinite or NaN input gives an empty string. Under 60 s shows "&lt; 1 min",
        /// under an hour shows minutes rounded up, and above that whole hours plus truncated
        /// minutes: 5000 s gives "1 h 23 min left".
        /// </summary>
        private static string Eta(double sec)
        {
            if (double.IsInfinity(sec) || double.IsNaN(sec) || sec < 0) return string.Empty;
            if (sec < 60) return Lang.T("< 1 min left", "осталось < 1 мин");
            if (sec < 3600) return (Lang.Ru ? "осталось " : "") + (int)Math.Ceiling(sec / 60) + (Lang.Ru ? " мин" : " min left");
            return (Lang.Ru ? "осталось " : "") + (int)(sec / 3600) + " " + Lang.T("h ", "ч ") + (int)((sec % 3600) / 60) + (Lang.Ru ? " мин" : " min left");
        }

        /// <summary>
        /// Flattens line breaks to spaces and limits the text to 70 characters, cutting longer text
        /// to 67 plus "..."; null gives an empty string.
        /// </summary>
        private static string Short(string s)
        {
            s = (s ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return s.Length > 70 ? s.Substring(0, 67) + "..." : s;
        }

        /// <summary>
        /// Keeps (timestamp, cumulative bytes) samples covering about the last 8 s, always at least
        /// two. The rate is the byte difference over the time between the oldest and newest sample.
        /// For example, 10 MB rising to 34 MB over 8 s gives 3 MB/s. It reports 0 until that span
        /// exceeds 0.5 s and is used only from Run's polling loop.
        /// </summary>
        private class SpeedMeter
        {
            private readonly Queue<KeyValuePair<long, long>> _samples = new Queue<KeyValuePair<long, long>>();
            public void Add(long bytes)
            {
                long now = Stopwatch.GetTimestamp();
                _samples.Enqueue(new KeyValuePair<long, long>(now, bytes));
                while (_samples.Count > 2 && now - _samples.Peek().Key > Stopwatch.Frequency * 8) _samples.Dequeue();
            }
            public double BytesPerSecond
            {
                get
                {
                    if (_samples.Count < 2) return 0;
                    KeyValuePair<long, long> first = _samples.Peek();
                    KeyValuePair<long, long> last = first;
                    foreach (KeyValuePair<long, long> p in _samples) last = p;
                    double secs = (double)(last.Key - first.Key) / Stopwatch.Frequency;
                    return secs > 0.5 ? (last.Value - first.Value) / secs : 0;
                }
            }
        }
    }

    // <BaseUrl>/manifest.json: the client's files and the newest launcher
    public class Manifest
    {
        public string LauncherVersion, LauncherUrl;
        public List<string> Keep = new List<string>();              // paths never overwritten
        public List<ManifestFile> Files = new List<ManifestFile>();

        /// <summary>
        /// Fills the public fields from JSON and replaces missing Keep or Files lists with empty
        /// ones, so callers can iterate without null checks.
        /// </summary>
        public static Manifest Parse(string json)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;   // a full client's manifest is large
            Manifest m = js.Deserialize<Manifest>(json);
            if (m.Keep == null) m.Keep = new List<string>();
            if (m.Files == null) m.Files = new List<ManifestFile>();
            return m;
        }
    }

    public class ManifestFile
    {
        /// <summary>
        /// Compared case-insensitively by WantFile, the keep set and HashCache; Size must equal the
        /// exact byte length, and Md5 is compared case-insensitively.
        /// </summary>
        public string Path = string.Empty;   // relative to the client root, '/' separators
        public long Size;
        public string Md5 = string.Empty;    // hex
    }

    public static class Hash
    {
        // md5 of a file as hex; progress (optional) gets the bytes read so far
        public static string Md5File(string path, Action<long> progress)
        {
            // Hashes in 64 KB blocks and returns 32 lowercase hex characters; progress, when
            // given, receives the cumulative byte count after each block.
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                byte[] buf = new byte[65536];
                long done = 0;
                int r;
                while ((r = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    md5.TransformBlock(buf, 0, r, null, 0);
                    done += r;
                    if (progress != null) progress(done);
                }
                md5.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(md5.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    // md5s of the game folder's files (L2Jalrenex.cache), trusted while size and write time are unchanged
    public class HashCache
    {
        private readonly string _path;
        /// <summary>
        /// Each value is "size\tticks\tmd5" after the path key, which is also the layout of one
        /// saved line.
        /// </summary>
        private readonly Dictionary<string, string> _items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // path -> size, time, md5

        /// <summary>
        /// Each line is split at its first tab; lines without a tab are skipped, later duplicates
        /// win, and an unreadable file gives an empty cache.
        /// </summary>
        public HashCache(string path)
        {
            _path = path;
            try
            {
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) _items[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
            }
            catch { }
        }

        /// <summary>
        /// The trailing tab stops a shorter stamp from matching a longer one; for example, ticks 34
        /// must not match a stored 345.
        /// </summary>
        private static string Stamp(FileInfo fi)
        {
            return fi.Length + "\t" + fi.LastWriteTimeUtc.Ticks + "\t";
        }

        /// <summary>
        /// Returns the cached MD5 only when the stored value starts with the file's current size
        /// and UTC write time and has something after them; otherwise null, which makes the caller
        /// rehash.
        /// </summary>
        public string Get(string rel, FileInfo fi)
        {
            string v, stamp = Stamp(fi);
            lock (_items)
                if (!_items.TryGetValue(rel, out v)) return null;
            return v.StartsWith(stamp) && v.Length > stamp.Length ? v.Substring(stamp.Length) : null;
        }

        public void Put(string rel, FileInfo fi, string md5)
        {
            // Locked because download workers add entries while the updater thread may read or
            // save.
            lock (_items) _items[rel] = Stamp(fi) + md5;
        }

        /// <summary>
        /// Copies the entries under the lock and writes outside it; write errors reach the caller,
        /// and entries are never removed.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            lock (_items)
                foreach (KeyValuePair<string, string> e in _items) lines.Add(e.Key + "\t" + e.Value);
            File.WriteAllLines(_path, lines.ToArray());
        }
    }

    public class Note
    {
        /// <summary>
        /// Volatile so a thread drawing the note sees the bitmap once LoadImage assigns it.
        /// </summary>
        public volatile Bitmap Img;
        public string Date = string.Empty, Title = string.Empty, Text = string.Empty;
        public string TitleRu = string.Empty, TextRu = string.Empty;   // optional per-language text
        public string Category = string.Empty;    // update | news | event
        public string Image = string.Empty;       // optional image url
        public string Url = string.Empty;         // optional click-through link

        /// <summary>
        /// Matches by prefix after trimming and lowercasing, so "Events" gives "event"; empty or
        /// unknown categories give "update".
        /// </summary>
        public string Cat
        {
            get
            {
                string c = (Category ?? string.Empty).Trim().ToLowerInvariant();
                if (c.StartsWith("event")) return "event";
                if (c.StartsWith("news")) return "news";
                return "update";
            }
        }

        // <BaseUrl>/news.json, an array of notes; a file that can't be read is no news
        public static List<Note> Load(Config cfg)
        {
            // A JSON null also gives an empty list, so callers always get a list.
            try { return new JavaScriptSerializer().Deserialize<List<Note>>(Net.GetText(Config.Combine(cfg.BaseUrl, "news.json"))) ?? new List<Note>(); }
            catch { return new List<Note>(); }
        }

        public void LoadImage()
        {
            // Downloads the whole image into memory; no URL or any error leaves Img null.
            try { if (!string.IsNullOrEmpty(Image)) Img = new Bitmap(new MemoryStream(Net.GetBytes(Image))); }
            catch { }
        }
    }

    // server online state and player count
    public class ServerStatus
    {
        /// <summary>
        /// Shows "–" until online.txt has been read once; a failed read keeps the previous value.
        /// </summary>
        public string Players = "–";
        public bool? Login, Game;

        /// <summary>
        /// Login and Game stay null until the first Check, then hold each port's result. Each probe
        /// can block up to 3 s, plus the HTTP timeout for the player count.
        /// </summary>
        public void Check(Config cfg)
        {
            Login = Net.TcpOnline(cfg.LoginHost, cfg.LoginPort);
            Game = Net.TcpOnline(cfg.GameHost, cfg.GamePort);
            try { Players = Net.GetText(Config.Combine(cfg.BaseUrl, "online.txt")).Trim(); }
            catch { }
        }
    }
}
