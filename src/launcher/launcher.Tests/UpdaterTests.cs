/*
 * Tests of the updater against a local server folder. A normal run fetches missing and changed
 * files and finishes partial downloads. A normal check relies on the cached hash, but a full check
 * or an unreadable cache does not. Failures appear as label texts. Manifest parsing gives non-null
 * lists and copes with a very large file list. The constructor resets the shared Lang.Ru flag so
 * the expected messages are English.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Jalrenex.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test.
        /// </summary>
        public UpdaterTests() { Lang.Ru = false; }

        [Fact]
        public void UpdateFetchesMissingAndChangedFilesResumesPartsAndLeavesKeepFilesAlone()
        {
            Folders f = new Folders();
            string head = new string('y', 40000), tail = new string('x', 60000);
            // Only option.ini is listed in keep. With Language en, the test expects the system_ru
            // and SysTextures entries not to be downloaded.
            f.Publish(new[] { "system/option.ini" }, "system/L2.exe", "game", "system/l2.ini", "new ini", "system/option.ini", "server options",
                "system_ru/L2.exe", "ru game", "SysTextures/L2Font-ru.utx", "ru font", "Maps/big.unr", head + tail);
            // The manifest hash is for head + tail (40000 y then 60000 x). Resuming at offset
            // 40000 reads server bytes 40000 to 99999, which are 60000 x, so the result equals
            // head + tail. Fetching the whole file would give 100000 x instead.
            Folders.Write(f.Server, "client/Maps/big.unr", new string('x', 100000));   // only a resumed .part matches the manifest
            Folders.Write(f.Game, "Maps/big.unr.part", head);
            // Stale content that differs from the manifest, which the test expects to be replaced.
            Folders.Write(f.Game, "system/l2.ini", "old ini");
            // Differs from the server copy, but keep protects it.
            string option = Folders.Write(f.Game, "system/option.ini", "my options");

            Updater u = Folders.Run(f.Config(), false);

            Assert.Equal("Up to date – ready to play", u.Left);
            Assert.True(u.CanPlay);
            Assert.Equal("game", File.ReadAllText(Path.Combine(f.Game, "system", "L2.exe")));
            Assert.Equal("new ini", File.ReadAllText(Path.Combine(f.Game, "system", "l2.ini")));
            Assert.Equal("my options", File.ReadAllText(option));
            Assert.Equal(head + tail, File.ReadAllText(Path.Combine(f.Game, "Maps", "big.unr")));
            Assert.False(File.Exists(Path.Combine(f.Game, "Maps", "big.unr.part")));
            Assert.False(Directory.Exists(Path.Combine(f.Game, "system_ru")));
            Assert.False(Directory.Exists(Path.Combine(f.Game, "SysTextures")));
        }

        [Fact]
        public void NormalCheckTrustsTheCacheFullCheckAndADamagedCacheDoNot()
        {
            Folders f = new Folders();
            f.Publish(new string[0], "system/L2.exe", "game", "system/l2.ini", "good");
            Folders.Run(f.Config(), false);
            string ini = Path.Combine(f.Game, "system", "l2.ini");
            DateTime t = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);   // Mono sets write times to the microsecond only
            // Pinning the write time lets damage restore exactly this time. "evil" also has the
            // same 4-byte length as "good", so only the content differs.
            File.SetLastWriteTimeUtc(ini, t);
            Folders.Run(f.Config(), false);   // caches the good file's md5 with this time
            Action damage = delegate
            {
                File.WriteAllText(ini, "evil");
                File.SetLastWriteTimeUtc(ini, t);
            };

            damage();
            Folders.Run(f.Config(), false);
            Assert.Equal("evil", File.ReadAllText(ini));
            // A full check (repair true) is expected to hash the file again and restore it.
            Assert.Equal("Up to date – ready to play", Folders.Run(f.Config(), true).Left);
            Assert.Equal("good", File.ReadAllText(ini));

            damage();
            // One cache entry's value does not match and one line has no tab. The next normal run
            // is expected to stop trusting the cache and restore the file.
            File.WriteAllText(Path.Combine(f.Game, "L2Jalrenex.cache"), "system/l2.ini\tgarbage\nno tab\n");
            Folders.Run(f.Config(), false);
            Assert.Equal("good", File.ReadAllText(ini));
        }

        [Fact]
        public void ErrorsShowInTheLabels()
        {
            Config c = new Folders().Config();
            c.BaseUrl = string.Empty;
            Assert.Equal("Update server not configured", Folders.Run(c, false).Left);
            // BaseUrl points to a folder that was never created.
            c.BaseUrl = Path.Combine(c.GameDir, "missing");
            Updater u = Folders.Run(c, false);
            Assert.True(u.Failed);
            Assert.Equal("Update server not reachable", u.Left);

            Folders f = new Folders();
            // The manifest lacks system/L2.exe. The run is expected to end with Play blocked and
            // the path reported with a backslash.
            f.Publish(new string[0], "system/l2.ini", "x");
            u = Folders.Run(f.Config(), false);
            Assert.False(u.CanPlay);
            Assert.Equal("system\\L2.exe not found", u.Left);

            // Deleting the file on both sides while the manifest still lists it makes the download
            // fail. Right is expected to start with the manifest path.
            File.Delete(Path.Combine(f.Server, "client", "system", "l2.ini"));
            File.Delete(Path.Combine(f.Game, "system", "l2.ini"));
            u = Folders.Run(f.Config(), false);
            Assert.True(u.Failed);
            Assert.Equal("Update failed – press Full Check to try again", u.Left);
            Assert.StartsWith("system/l2.ini: ", u.Right);
        }

        [Fact]
        public void ManifestListsAreNeverNullAndAFullClientFits()
        {
            // A manifest with neither keep nor files still gives empty lists, not null.
            Manifest m = Manifest.Parse("{\"launcherVersion\":\"1.0.13\"}");
            Assert.Equal("1.0.13", m.LauncherVersion);
            Assert.Empty(m.Keep);
            Assert.Empty(m.Files);

            StringBuilder json = new StringBuilder("{\"files\":[");
            // Builds 60000 entries in which entry i has size i, roughly 3 million characters of
            // JSON. The last entry checks that sizes come back as long 59999.
            for (int i = 0; i < 60000; i++) json.Append(i == 0 ? "" : ",").Append("{\"path\":\"system/f" + i + ".u\",\"size\":" + i + ",\"md5\":\"0\"}");
            m = Manifest.Parse(json.Append("]}").ToString());
            Assert.Equal(60000, m.Files.Count);
            Assert.Equal(59999L, m.Files[59999].Size);
        }
    }
}
