using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Messenger;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, DetectedGames.xml and the process's standard output.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WLMGS.Tests
{
    /// <summary>
    /// Drives the add-in as Messenger does: Initialize with a client, then the client's events.
    /// Location is this folder, where the build puts GameDatabase.xml and the User32 stand-in.
    /// </summary>
    public class AddinTests : IDisposable
    {
        static readonly string Location = AppDomain.CurrentDomain.BaseDirectory;
        const string Steam = "SOFTWARE\\Valve\\Steam";
        const string Warcraft3 = "SOFTWARE\\Blizzard Entertainment\\Warcraft III";
        const string WorldOfWarcraft = "SOFTWARE\\Blizzard Entertainment\\World of Warcraft";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own client and add-in.
        /// </summary>
        MessengerClient client = new MessengerClient();
        Addin addin = new Addin();

        public AddinTests()
        {
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Prileren").SetValue("Location", Location);
            // The false argument lets the delete pass when the key does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Valve", false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Blizzard Entertainment", false);
            File.Delete(Path.Combine(Location, "DetectedGames.xml"));
        }

        public void Dispose()
        {
            // The watcher outlives the add-in; an empty table keeps it from sending anything.
            System.Collections.Hashtable games = Games();
            // Games() gives null when Initialize never ran, as in the detection test.
            if (games != null)
                games.Clear();
        }

        [Fact]
        public void FirstStartReportsMissingListAndGoesOnEmpty()
        {
            string message = null;
            // The message box's text is read from its non-public field msgbox_text.
            WhenShown(() => addin.Initialize(client), box =>
                message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));

            Assert.Contains("DetectedGames.xml", message);
            Assert.Equal("WGS", client.AddInProperties.FriendlyName);
            Assert.Empty(Games());
        }

        [Fact]
        public void ShutdownDisposesClientAndEmptiesGames()
        {
            Start(Steam);
            // The Steam key yields two entries, Half-Life 2 and Counter-Strike: Source, as the
            // detection test lists them.
            Assert.Equal(2, Games().Count);

            client.RaiseShutdown();

            Assert.Empty(Games());
            // The stub client throws once it is disposed, so this shows the add-in disposed it
            // during shutdown.
            Assert.Throws<ObjectDisposedException>(() => client.RaiseShowOptionsDialog());
        }

        [Fact]
        public void DetectedGameStartingAndEndingSetsAndClearsStatus()
        {
            Start(Warcraft3);
            using (User32Output user32 = new User32Output())
            {
                Process other = Play("notagame.exe", "");
                // A process that matches no entry prints nothing, so Lines waits its full three
                // seconds and returns 0.
                Assert.Equal(0, user32.Lines(1));

                Process war3 = Play("war3.exe", "");
                Assert.Equal(1, user32.Lines(1));
                End(war3);
                Assert.Equal(2, user32.Lines(2));

                End(other);
                // Ending the unmatched process adds no line, so the count stays at 2.
                Assert.Equal(2, user32.Lines(3));
            }
        }

        [Fact]
        public void EntryWithCmdLineMatchesOnlyProcessesWhoseCommandLineHoldsIt()
        {
            // Half-Life 2 and Counter-Strike: Source share hl2.exe; whichever entry comes first,
            // one of these two processes passes the other's entry before it matches.
            Start(Steam);
            using (User32Output user32 = new User32Output())
            {
                Process teamFortress = Play("hl2.exe", "-game tf");
                // "-game tf" holds neither entry's CmdLine, so neither start nor end prints.
                Assert.Equal(0, user32.Lines(1));
                End(teamFortress);
                Assert.Equal(0, user32.Lines(1));

                Process halfLife = Play("hl2.exe", "-game hl2"), counterStrike = Play("hl2.exe", "-game cstrike");
                // Each process prints once on start (2 lines) and once on end (4 lines).
                Assert.Equal(2, user32.Lines(2));
                End(halfLife);
                End(counterStrike);
                Assert.Equal(4, user32.Lines(4));
            }
        }

        [Fact]
        public void DetectGamesShowsAndSavesOnlyInstalledGames()
        {
            Install(Warcraft3, WorldOfWarcraft);
            WhenShown(() => addin.Initialize(client), box => { });
            string[] listed = null;

            WhenShown(() => client.RaiseShowOptionsDialog(), dialog =>
            {
                ((Button)dialog.Controls["btnDetect"]).PerformClick();
                listed = ((ListBox)dialog.Controls["lstGames"]).Items.Cast<string>().ToArray();
            });

            string[] expected = { "Warcraft III", "World of Warcraft" };
            // Both lists are sorted because their order is not fixed.
            Assert.Equal(expected, listed.OrderBy(name => name));
            XmlDocument saved = new XmlDocument();
            saved.Load(Path.Combine(Location, "DetectedGames.xml"));
            Assert.Equal(expected, saved.SelectNodes("/Games/Game/@GameName").Cast<XmlNode>().Select(a => a.Value).OrderBy(name => name));
        }

        [Fact]
        public void DetectionSkipsMissingKeysAndTheSavedListReloadsWithCmdLine()
        {
            Install(Steam);
            new GamesDetector().FindGames();

            GamesDetector next = new GamesDetector();
            next.LoadGameConfig("");

            // Each string is name|cmdLine|location, and location is the "/games" written by
            // Install.
            string[] expected = { "Counter-Strike: Source|-game cstrike|/games", "Half-Life 2|-game hl2|/games" };
            Assert.Equal(expected, next.games.Values.Cast<Game>().Select(g => g.gameName + "|" + g.cmdLine + "|" + g.location).OrderBy(s => s));

            // A detection that fails (Steam's key without its InstallPath) keeps the saved list.
            Registry.LocalMachine.OpenSubKey(Steam, true).DeleteValue("InstallPath");
            // The failed detection opens a message box, which WhenShown closes.
            WhenShown(() => new GamesDetector().FindGames(), box => { });
            Install(Steam);
            // Reloading after Install still gives both entries, so the failed run left the saved
            // file unchanged.
            next.LoadGameConfig("");
            Assert.Equal(expected, next.games.Values.Cast<Game>().Select(g => g.gameName + "|" + g.cmdLine + "|" + g.location).OrderBy(s => s));
        }

        static void Install(params string[] keys)
        {
            foreach (string key in keys)
                Registry.LocalMachine.CreateSubKey(key).SetValue("InstallPath", "/games");
        }

        /// <summary>
        /// Installs the games, detects them as the options dialog does, and starts the add-in.
        /// </summary>
        void Start(params string[] keys)
        {
            Install(keys);
            // Detecting first writes DetectedGames.xml; without it Initialize would open the
            // missing-list message box, as the first test shows.
            new GamesDetector().FindGames();
            addin.Initialize(client);
        }

        System.Collections.Hashtable Games()
        {
            // gd stays null until Initialize sets it.
            GamesDetector gd = (GamesDetector)typeof(Addin).GetField("gd", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(addin);
            return gd == null ? null : gd.games;
        }

        /// <summary>
        /// Runs show, which opens a modal form; act gets that form, which is then closed.
        /// </summary>
        static void WhenShown(Action show, Action<Form> act)
        {
            bool shown = false;
            EventHandler idle = null;
            // Idle fires inside the modal form's message loop. The handler unsubscribes before
            // acting so that closing the form cannot run it again.
            idle = (sender, e) =>
            {
                // The last visible open form is the one that show just opened.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (form == null)
                    return;
                Application.Idle -= idle;
                shown = true;
                act(form);
                form.Close();
            };
            Application.Idle += idle;
            show();
            // Runs for the case where no form ever appeared; then shown is false and the assert
            // fails.
            Application.Idle -= idle;
            Assert.True(shown);
        }

        /// <summary>
        /// Starts a stand-in game: a copy of /bin/sh by that name, waiting on its input.
        /// </summary>
        static Process Play(string executable, string arguments)
        {
            string path = Path.Combine(Path.GetTempPath(), "wlmgs-games", executable);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Copies are kept in one temp folder and reused across tests.
            if (!File.Exists(path))
                File.Copy("/bin/sh", path);
            // sh runs "read line", which blocks on the redirected input until Kill. The extra
            // arguments only show up in the command line, e.g. "/tmp/wlmgs-games/hl2.exe -c read
            // line -game tf", named hl2.exe.
            return Process.Start(new ProcessStartInfo(path, "-c \"read line\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true });
        }

        static void End(Process game)
        {
            game.Kill();
            // Waiting for the exit makes the process gone before the next count.
            game.WaitForExit();
        }

        /// <summary>
        /// Sends the process's standard output, where the User32 stand-in prints, to a file.
        /// </summary>
        class User32Output : IDisposable
        {
            [DllImport("libc")] static extern int dup(int fd);
            [DllImport("libc")] static extern int dup2(int fd, int to);
            [DllImport("libc")] static extern int creat(string path, int mode);
            [DllImport("libc")] static extern int close(int fd);
            string path = Path.GetTempFileName();
            /// <summary>
            /// The field initializer runs before the constructor body, so this saves the real
            /// standard output before it is redirected.
            /// </summary>
            int saved = dup(1);

            public User32Output()
            {
                // Mode 644 read as octal is 420, owner read-write and others read-only.
                int file = creat(path, Convert.ToInt32("644", 8));
                // Descriptor 1 now points at the file, so closing the extra descriptor keeps
                // output going there.
                dup2(file, 1);
                close(file);
            }
            /// <summary>
            /// The lines printed so far, once there are count of them or three seconds have passed.
            /// </summary>
            public int Lines(int count)
            {
                int lines = 0;
                // Polls every 100 ms for at most 30 tries and returns whatever count it reached.
                for (int waited = 0; waited < 3000; waited += 100)
                {
                    // Only lines starting with "User32:" count, so other output does not change
                    // the result.
                    lines = File.ReadAllLines(path).Count(line => line.StartsWith("User32:"));
                    if (lines >= count)
                        break;
                    Thread.Sleep(100);
                }
                return lines;
            }
            public void Dispose()
            {
                // Puts the saved standard output back on descriptor 1.
                dup2(saved, 1);
                close(saved);
            }
        }
    }
}
