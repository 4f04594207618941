/*
 * Test helpers that create a throwaway server folder and game folder under the system temp path,
 * publish client files together with a manifest that describes them, run an Updater until it
 * finishes, and compile tiny executables. Publish writes each file under client/ in Server. It
 * also writes a manifest.json whose entries hold the path, the UTF-8 byte size and the MD5, so a
 * test can then change either side to cause a mismatch. Config points BaseUrl at Server and
 * GameDir at Game. Run and Wait poll for about a minute.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // Lang.Ru is shared by all

namespace Jalrenex.Tests
{
    // a server folder (BaseUrl) and a game folder, as the launcher sees them
    public class Folders
    {
        /// <summary>
        /// Each instance gets two fresh, separate folders, and nothing here deletes them.
        /// </summary>
        public readonly string Server = Temp(), Game = Temp();

        public static string Temp()
        {
            // The GUID in N format is 32 hex digits without dashes, so each call gets a new folder
            // name.
            string d = Path.Combine(Path.GetTempPath(), "l2test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string root, string rel, string text)
        {
            string path = Path.Combine(root, rel);
            // Creates any missing parent folders for nested relative paths such as system/l2.ini.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // client/ files and manifest.json listing them: path, text, path, text, ...
        public void Publish(string[] keep, params string[] pathAndText)
        {
            List<object> files = new List<object>();
            // pathAndText must hold an even count, each path followed by its text.
            for (int i = 0; i < pathAndText.Length; i += 2)
            {
                // Size and hash come from the UTF-8 bytes, the same bytes WriteAllText writes
                // without a BOM, so they match the file on disk.
                byte[] data = Encoding.UTF8.GetBytes(pathAndText[i + 1]);
                Write(Server, "client/" + pathAndText[i], pathAndText[i + 1]);
                // The hash is uppercase hex with the dashes removed: bytes shown as AB-01 become
                // AB01. Paths keep their forward slashes.
                files.Add(new { path = pathAndText[i], size = data.Length, md5 = BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "") });
            }
            // The anonymous type's property names become the JSON keys keep and files.
            Write(Server, "manifest.json", new JavaScriptSerializer().Serialize(new { keep = keep, files = files }));
        }

        public Config Config()
        {
            Config c = new Config();
            c.BaseUrl = Server;
            c.GameDir = Game;
            c.Language = "en";
            return c;
        }

        public static Updater Run(Config cfg, bool repair)
        {
            Updater u = new Updater(cfg, null);
            u.Start(repair);
            // Start returns before the work is done, so the test thread polls Busy until the run
            // ends.
            Wait(delegate { return !u.Busy; });
            return u;
        }

        public static void Wait(Func<bool> done)
        {
            // Polls up to 600 times at 100 ms each, about 60 seconds, then asserts once more so
            // that a timeout fails the test instead of returning quietly.
            for (int i = 0; i < 600 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        // a small program that runs the given statements
        public static void Exe(string path, string statements)
        {
            CompilerParameters p = new CompilerParameters();
            p.GenerateExecutable = true;
            p.OutputAssembly = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The statements are placed in the Main of a class P, and any compile error fails the
            // test.
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(p, "class P { static void Main() { " + statements + " } }").Errors.HasErrors);
        }
    }
}
