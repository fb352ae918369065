using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CyreTra.Tests
{
    // The two jobs as the program runs them: launcher.ini and Game/ beside the exe.
    public class JobTests
    {
        /// <summary>
        /// RunCheck starts CyreTra.exe from this folder and GameServer copies Game.exe out of it,
        /// so the launcher reads exactly the launcher.ini and Game/ that PrepareAppDir writes here.
        /// </summary>
        static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;

        // Points the launcher at url and gives it an empty Game/ folder.
        static string PrepareAppDir(string url)
        {
            File.WriteAllText(Path.Combine(AppDir, "launcher.ini"), "url=" + url + "\n");
            string game = Path.Combine(AppDir, "Game");
            // The old folder is deleted recursively because files left by an earlier test would
            // already match the manifest and lower the counts the tests assert.
            if (Directory.Exists(game)) Directory.Delete(game, true);
            Directory.CreateDirectory(game);
            return game;
        }

        // Serves the stand-in game and one data file.
        static TestServer GameServer()
        {
            var s = new TestServer();
            Directory.CreateDirectory(Path.Combine(s.Root, "files", "bin"));
            // The manifest's exe bin/Game.exe names this copy, so the launcher installs it as
            // Game/bin/Game.exe, and it writes started.txt there.
            File.Copy(Path.Combine(AppDir, "Game.exe"), Path.Combine(s.Root, "files", "bin", "Game.exe"));
            s.AddFile("data/level1.txt", "Karte");
            // Publish hashes what lies under files/ at this moment, so it must come after both
            // files are added; those two files give the 2 Dateien and files=2 asserted below.
            s.Publish("2.1", "bin/Game.exe", "-lang de -fullscreen", "Neu:\nHafen");
            return s;
        }

        // Under Mono, a form made on a later thread gets no async continuations, so every form
        // of the tests is shown on this one thread.
        static readonly BlockingCollection<Action> UiWork = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // The loop runs queued actions one after another until the process ends. IsBackground
            // keeps it from holding the test run open, and STA is what WinForms controls need.
            var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return work;
        }

        // Shows a MainForm on the UI thread and hands it to test.
        static void WithForm(Action<MainForm> test)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // Any exception is stored rather than thrown. done is set in finally, so the
                // waiting test thread is released even when the test fails.
                UiWork.Add(() =>
                {
                    try
                    {
                        using (var f = new MainForm())
                        {
                            f.Show();
                            test(f);
                        }
                    }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Processes window messages so the form's async work can continue, polling every 10 ms.
        /// After 30 seconds it gives up without throwing and leaves the failure to the following
        /// assertion.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            for (var end = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < end; Thread.Sleep(10))
                Application.DoEvents();
        }

        static T Field<T>(MainForm f, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static int RunCheck()
        {
            using (var p = Process.Start(new ProcessStartInfo(Path.Combine(AppDir, "CyreTra.exe"), "--check")
                { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string CheckLog()
        {
            return File.ReadAllText(Path.Combine(AppDir, "launcher_check.log"));
        }

        [Fact]
        public void WindowInstallsUpdateAndPlayStartsTheGame()
        {
            using (var server = GameServer())
            {
                server.Start();
                string game = PrepareAppDir(server.Url);
                WithForm(f =>
                {
                    var play = Field<Button>(f, "_play");
                    Pump(() => play.Enabled);
                    Assert.Equal("Update installiert (2 Dateien).", Field<Label>(f, "_status").Text);
                    Assert.Equal("Version: 2.1", Field<Label>(f, "_version").Text);
                    Assert.Equal("Neu:\r\nHafen", Field<TextBox>(f, "_news").Text);
                    Assert.Equal("Karte", File.ReadAllText(Path.Combine(game, "data", "level1.txt")));
                    play.PerformClick();
                    Assert.True(f.IsDisposed);
                });
                string started = Path.Combine(game, "bin", "started.txt");
                // The game runs as its own process, so the file is polled. The trailing newline
                // shows the cwd line is complete before the file is read.
                Pump(() => File.Exists(started) && File.ReadAllText(started).EndsWith("\n"));
                Assert.Equal("args=-lang de -fullscreen\ncwd=" + Path.Combine(game, "bin") + "\n",
                    File.ReadAllText(started));
            }
        }

        [Fact]
        public void WindowShowsErrorAndNochmalChecksAgain()
        {
            using (var server = GameServer())
            {
                // The server is not started yet, so the first check meets a port nothing listens
                // on and fails with the innermost socket message.
                PrepareAppDir(server.Url);
                WithForm(f =>
                {
                    var play = Field<Button>(f, "_play");
                    var status = Field<Label>(f, "_status");
                    Pump(() => play.Enabled);
                    Assert.Equal("Fehler: Connection refused", status.Text);
                    Assert.Equal("NOCHMAL", play.Text);

                    server.Start();
                    play.PerformClick();
                    Pump(() => play.Enabled);
                    Assert.Equal("Update installiert (2 Dateien).", status.Text);
                    Assert.Equal("SPIELEN", play.Text);
                });
            }
        }

        [Fact]
        public void CheckWritesOkAndExitsZero()
        {
            using (var server = GameServer())
            {
                server.Start();
                PrepareAppDir(server.Url);
                Assert.Equal(0, RunCheck());
                Assert.Equal("OK version=2.1 files=2 changed=2", CheckLog());
            }
        }

        [Fact]
        public void CheckWritesInnermostErrorAndExitsOne()
        {
            using (var server = new TestServer())
            {
                // With no manifest and no listener, the log must carry the innermost message,
                // Connection refused, not the text of a wrapping exception.
                PrepareAppDir(server.Url);
                Assert.Equal(1, RunCheck());
                Assert.Equal("FEHLER Connection refused", CheckLog());
            }
        }
    }
}
