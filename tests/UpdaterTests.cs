/*
 * Tests Updater on its own, without the window or the launcher process. NewUpdater points it at a
 * TestServer and puts GameDir inside the server's Root, so disposing the server also removes the
 * installed files. The cases cover what Sync counts and rewrites, a download whose hash does not
 * match, SafePath's refusal of paths leaving GameDir, and reading launcher.ini.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CyreTra.Tests
{
    // The rules both jobs rest on.
    public class UpdaterTests
    {
        static Updater NewUpdater(TestServer s)
        {
            return new Updater { BaseUrl = s.Url, GameDir = Path.Combine(s.Root, "Game") };
        }

        [Fact]
        public async Task SyncDownloadsOnlyMissingOrChangedFiles()
        {
            using (var s = new TestServer())
            {
                string[] names = { "a.txt", "b.txt", "c.txt", "d.txt" };
                foreach (string n in names) s.AddFile(n, "inhalt " + n);
                s.Publish("3.0", "a.txt", "", "");
                s.Start();
                var up = NewUpdater(s);
                var m = await up.FetchManifest();
                Assert.Equal(4, await up.Sync(m));
                Assert.Equal(0, await up.Sync(m));

                File.Delete(Path.Combine(up.GameDir, "b.txt"));
                File.AppendAllText(Path.Combine(up.GameDir, "c.txt"), "!");
                // inhalt d.tx! has the same 12 characters as inhalt d.txt, so this change can only
                // be found by comparing content, not size.
                File.WriteAllText(Path.Combine(up.GameDir, "d.txt"), "inhalt d.tx!");
                // The count of 3 comes from b.txt missing, c.txt being longer and d.txt being
                // altered, while a.txt is left alone.
                Assert.Equal(3, await up.Sync(m));
                foreach (string n in names)
                    Assert.Equal("inhalt " + n, File.ReadAllText(Path.Combine(up.GameDir, n)));
                Assert.Equal("3.0", File.ReadAllText(Path.Combine(up.GameDir, "version.txt")));
            }
        }

        [Fact]
        public async Task SyncRejectsADownloadWithTheWrongChecksum()
        {
            using (var s = new TestServer())
            {
                string served = s.AddFile("a.txt", "neu");
                s.Publish("1", "a.txt", "", "");
                // Publish has already hashed neu, so the served kaputt never matches the manifest.
                File.WriteAllText(served, "kaputt");
                s.Start();
                var up = NewUpdater(s);
                string local = Path.Combine(up.GameDir, "a.txt");
                Directory.CreateDirectory(up.GameDir);
                File.WriteAllText(local, "alt");

                var m = await up.FetchManifest();
                var ex = await Assert.ThrowsAsync<InvalidDataException>(() => up.Sync(m));
                Assert.Equal("Pruefsumme stimmt nicht: a.txt", ex.Message);
                // A rejected download must leave no .part file behind and must leave the existing
                // local file unchanged.
                Assert.False(File.Exists(local + ".part"));
                Assert.Equal("alt", File.ReadAllText(local));
            }
        }

        [Fact]
        public void SafePathRefusesPathsOutsideTheGameFolder()
        {
            var up = new Updater { GameDir = Path.Combine(Path.GetTempPath(), "spiel") };
            Assert.Equal(Path.Combine(up.GameDir, "data", "a.txt"), up.SafePath("data/a.txt"));
            // A parent-folder escape, a rooted path and a drive-relative path must all be refused.
            foreach (string bad in new[] { "../spiel2/a.txt", "/etc/passwd", "C:a.txt" })
                Assert.Throws<InvalidDataException>(() => up.SafePath(bad));
        }

        [Fact]
        public void LauncherIniAndGameFolderBesideTheExe()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cyretra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Game"));
            try
            {
                File.WriteAllText(Path.Combine(dir, "launcher.ini"), "[launcher]\n  url=http://127.0.0.1:9/gw\n");
                // The url is found under a section header and despite leading spaces, and it gets
                // a trailing slash appended.
                Assert.Equal("http://127.0.0.1:9/gw/", Updater.ReadBaseUrl(dir));
                Assert.Equal(Path.Combine(dir, "Game"), Updater.ResolveGameDir(dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
