/*
 * UI and startup tests. The window applies and saves the language and close-on-play settings and
 * hides link buttons that have empty URLs. Play starts the client from its system folder and
 * closes the window. The built launcher reads launcher.ini and replaces itself with a newer build.
 * News and online status come from files in the server folder and from TCP connection attempts.
 * Dates are localized while Lang.Ru is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Jalrenex.Tests
{
    public class WindowTests
    {
        public WindowTests() { Lang.Ru = false; }

        [Fact]
        public void LanguageAndCloseOnPlayAreAppliedAndSavedAndEmptyLinksHidden()
        {
            Folders f = new Folders();
            Config c = f.Config();
            c.ShopUrl = string.Empty;
            // The ini starts with only BaseUrl and Language. Saving is expected to rewrite it with
            // four settings in a fixed order.
            c.IniPath = Folders.Write(f.Game, "launcher.ini", "BaseUrl=" + f.Server + "\nLanguage=en\n");
            using (MainForm w = new MainForm(c))
            {
                w.Show();
                Assert.True(w.Links.Controls[0].Visible);
                // Link buttons are in the order Discord, Website, Shop, Support, Telegram, so
                // index 2 is Shop, whose URL was cleared above.
                Assert.False(w.Links.Controls[2].Visible);
                // Lets the check started on Shown finish before the language change starts
                // another.
                Folders.Wait(delegate { return !w.Updater.Busy; });

                // Setting SelectedIndex raises SelectedIndexChanged right away, which switches
                // Lang.Ru, saves the ini and starts a new check.
                w.LangBox.SelectedIndex = 1;
                Assert.True(Lang.Ru);
                Assert.Equal("Играть", w.PlayButton.Text);
                Assert.Equal(new[] { "BaseUrl=" + f.Server, "Language=ru", "GameDir=" + f.Game, "CloseOnPlay=0" }, File.ReadAllLines(c.IniPath));
                w.CloseBox.Checked = true;
                Assert.Equal("CloseOnPlay=1", File.ReadAllLines(c.IniPath)[3]);
                Folders.Wait(delegate { return !w.Updater.Busy; });
                // No manifest was published in f.Server, so the new check reports the server as
                // unreachable.
                Assert.Equal("Сервер обновлений недоступен", w.Updater.Left);   // the new check ran in Russian
            }
        }

        [Fact]
        public void PlayStartsTheClientInItsFolderAndClosesTheLauncher()
        {
            Folders f = new Folders();
            // The program writes "started" relative to its working directory, so finding it in
            // system_ru shows that Play set the working directory to the exe's folder.
            Folders.Exe(Path.Combine(f.Game, "system_ru", "L2.exe"), "System.IO.File.WriteAllText(\"started\", \"\");");
            Config c = f.Config();
            // Russian is expected to make Play use system_ru.
            c.Language = "ru";
            c.CloseOnPlay = true;
            MainForm w = new MainForm(c);
            w.Show();
            w.Play();
            // Closing a shown, non-modal form disposes it, so IsDisposed shows that CloseOnPlay
            // closed the window.
            Assert.True(w.IsDisposed);
            Folders.Wait(delegate { return File.Exists(Path.Combine(f.Game, "system_ru", "started")); });
        }

        [Fact]
        public void StartReadsLauncherIniAndANewerLauncherReplacesItself()
        {
            Folders f = new Folders();
            string exe = Path.Combine(f.Game, "L2Jalrenex.exe"), fresh = Path.Combine(f.Server, "new.exe");
            // Copies the launcher executable built next to the tests into the game folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2Jalrenex.exe"), exe);
            Folders.Exe(fresh, "System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"restarted\", \"\");");
            // Backslashes in a Windows path are doubled to escape them in the JSON string.
            Folders.Write(f.Server, "manifest.json", "{\"launcherVersion\":\"1.0.13\",\"launcherUrl\":\"" + fresh.Replace("\\", "\\\\") + "\"}");
            // The ini has a comment line, a section header, and a key in different case with
            // spaces around it. The launcher is expected to find BaseUrl anyway.
            Folders.Write(f.Game, "launcher.ini", "; try\n[Launcher]\n baseUrl = " + f.Server + "\n");

            Process p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            // The launcher is expected to exit within 60 s after handing over. The "restarted"
            // file shows that the new exe ran from the old exe's folder, and .old is the previous
            // file.
            Assert.True(p.WaitForExit(60000));
            Folders.Wait(delegate { return File.Exists(Path.Combine(f.Game, "restarted")); });
            Assert.True(File.Exists(exe + ".old"));
        }

        [Fact]
        public void NewsAreReadFromTheServerFolder()
        {
            Folders f = new Folders();
            Folders.Write(f.Server, "news.json", "[{\"date\":\"Jun 04 20:47\",\"category\":\"Events\",\"title\":\"Siege\",\"titleRu\":\"Осада\",\"textRu\":\"Сегодня\",\"url\":\"https://x.example\"},"
                + "{\"category\":\"NEWS\"},{\"category\":\"patch\"}]");
            List<Note> notes = Note.Load(f.Config());
            Assert.Equal(new[] { "event", "news", "update" }, notes.ConvertAll(delegate(Note n) { return n.Cat; }));
            Assert.Equal("Осада", notes[0].TitleRu);
            Assert.Equal("Сегодня", notes[0].TextRu);
            Assert.Equal("https://x.example", notes[0].Url);

            File.Delete(Path.Combine(f.Server, "news.json"));
            // A missing news.json gives an empty list rather than an exception.
            Assert.Empty(Note.Load(f.Config()));
        }

        [Fact]
        public void StatusShowsListeningServersAndPlayers()
        {
            // Port 0 lets the OS pick a free port for each listener.
            TcpListener login = new TcpListener(IPAddress.Loopback, 0), game = new TcpListener(IPAddress.Loopback, 0);
            login.Start();
            game.Start();
            Folders f = new Folders();
            Config c = f.Config();
            c.LoginHost = c.GameHost = "127.0.0.1";
            c.LoginPort = ((IPEndPoint)login.LocalEndpoint).Port;
            c.GamePort = ((IPEndPoint)game.LocalEndpoint).Port;
            game.Stop();   // nothing listens there now
            ServerStatus s = new ServerStatus();

            s.Check(c);
            // Before online.txt exists, the player count shows a dash.
            Assert.Equal("–", s.Players);
            // The spaces and CRLF around 42 are expected to be trimmed.
            Folders.Write(f.Server, "online.txt", " 42\r\n");
            s.Check(c);
            // The login listener is stopped only after the check, so it was accepting while Check
            // ran.
            login.Stop();
            Assert.True(s.Login);
            Assert.False(s.Game);
            Assert.Equal("42", s.Players);
        }

        [Fact]
        public void DatesAreShownInTheUiLanguage()
        {
            Assert.Equal("Jun 04 20:47", Lang.Date("Jun 04 20:47"));
            // Lang.Ru is static, so the test resets it at the end to keep it from leaking into
            // later tests.
            Lang.Ru = true;
            Assert.Equal("июн 04 20:47", Lang.Date("Jun 04 20:47"));
            // A full month name is expected in short Russian form. A date with no month name, such
            // as 04.06, stays as it is.
            Assert.Equal("дек 31", Lang.Date("December 31"));
            Assert.Equal("04.06", Lang.Date("04.06"));
            Lang.Ru = false;
        }
    }
}
