/*
 * Tests the scanner end to end by making folders, jars, registry keys and processes under a
 * private home, running a full scan and checking the findings by level, category and text. Dir and
 * Start record what they make, so Dispose kills every started process and deletes every made
 * folder after each test. Game tests launch the Minecraft.java stub through java and rescan with
 * ScanUntil until the game appears in the findings, because it takes a while to start. Has matches
 * a substring of the text, so many assertions give only the start of a finding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The scanner sees every process on the machine, so tests that start processes must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaTro.Tests
{
    /// <summary>
    /// Each test runs the scanner as Program does, on files and processes it makes and ends itself.
    /// The test command gives the process its own HOME, TMPDIR and MONO_REGISTRY_PATH.
    /// </summary>
    public sealed class ScannerTests : IDisposable
    {
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// The stub game is a Java source file four folders above the test binaries, run directly
        /// by the java launcher.
        /// </summary>
        private static readonly string Game = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Minecraft.java"));
        private readonly List<string> made = new List<string>();
        private readonly List<Process> started = new List<Process>();

        public ScannerTests() { Directory.SetCurrentDirectory(Home); }

        public void Dispose()
        {
            // A process that has already exited makes Kill throw, and the empty catch lets the
            // remaining processes and folders still be cleaned.
            foreach (Process p in started) { try { p.Kill(); p.WaitForExit(); } catch { } }
            // The Exists check is needed because a folder can appear twice (Dir("bin") on each
            // StartNamed) or sit inside one already deleted, as game/mods does after game.
            foreach (string d in made) if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        private string Dir(string path)
        {
            string d = Path.Combine(Home, path);
            Directory.CreateDirectory(d);
            made.Add(d);
            return d;
        }

        private static void Jar(string path, params string[] entries)
        {
            // Entries alternate name and content, so Jar(p, "a.txt", "") makes one empty entry
            // a.txt, and an odd count would index past the end.
            using (ZipArchive z = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < entries.Length; i += 2)
                    using (StreamWriter w = new StreamWriter(z.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
        }

        private Process Start(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            started.Add(p);
            return p;
        }

        /// <summary>Starts a copy of sleep under the given name and waits until it runs as that name.</summary>
        private void StartNamed(string name)
        {
            string exe = Path.Combine(Dir("bin"), name);
            if (!File.Exists(exe)) Process.Start("cp", "/bin/sleep " + exe).WaitForExit();
            // Counting first lets a second copy under the same name be awaited: with one
            // autoclicker running, the loop waits until two are seen.
            int before = Process.GetProcessesByName(name).Length;
            Start(exe, "600");
            // The wait is at most 100 polls of 50 ms, about five seconds, and then the test goes
            // on even if the process never appeared.
            for (int i = 0; i < 100 && Process.GetProcessesByName(name).Length == before; i++) Thread.Sleep(50);
        }

        /// <summary>
        /// The heap is capped at 64 MB, and the game folder is passed as --gameDir after the source
        /// file.
        /// </summary>
        private Process StartGame(string gameDir, string options) { return Start("java", "-Xmx64m " + options + " " + Game + " --gameDir " + gameDir); }

        private static Scanner Scan() { Scanner s = new Scanner(delegate { }); s.Run(); return s; }

        /// <summary>Scans again, for up to a minute, while a started game is still loading.</summary>
        private static Scanner ScanUntil(Func<Scanner, bool> ready)
        {
            Scanner s = Scan();
            // The scan is repeated at most 60 times, a second apart. The last scan is returned
            // even if ready never held, so the test's own asserts report the failure.
            for (int i = 0; i < 60 && !ready(s); i++) { Thread.Sleep(1000); s = Scan(); }
            return s;
        }

        private static bool Has(Scanner s, int level, string cat, string text)
        {
            return s.Findings.Any(f => f.Level == level && f.Cat == cat && f.Text.Contains(text));
        }

        [Fact]
        public void NameMatchingTakesWholeWordsAndLaterHits()
        {
            // Matching takes whole words. "vaporizer" has no match, and in "vapex-vape.exe" the
            // first word "vapex" does not count but the later "vape" does.
            Assert.Equal("Vape", Sigs.MatchName("vape_v4.exe").Label);
            Assert.Null(Sigs.MatchName("vaporizer"));
            Assert.Equal("Vape Lite", Sigs.MatchName("VapeLite.exe").Label);
            Assert.Equal("Vape", Sigs.MatchName("vapex-vape.exe").Label);
        }

        [Fact]
        public void ModsAreCheckedByNameClassesIdAndFolders()
        {
            string mc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
            string mods = Dir(Path.Combine(mc, "mods"));
            Dir(Path.Combine(mc, "meteor-client"));
            // Each jar trips a different check: the file name, a Wurst class path, the id in
            // fabric.mod.json, a killaura class path that must not be flagged, and a file that is
            // not a zip.
            Jar(Path.Combine(mods, "autoclicker.jar"), "a.txt", "");
            Jar(Path.Combine(mods, "a.jar"), "net/wurstclient/Main.class", "");
            Jar(Path.Combine(mods, "b.jar"), "fabric.mod.json", "{\"id\": \"meteor-client\"}");
            Jar(Path.Combine(mods, "c.jar"), "x/compat/killaura/A.class", "");
            File.WriteAllText(Path.Combine(mods, "d.jar"), "no zip");

            Scanner s = Scan();
            Assert.True(Has(s, 2, "Mody", "Mod Autoclicker: "));
            Assert.True(Has(s, 2, "Mody", "W pliku a.jar są klasy Wurst"));
            Assert.True(Has(s, 2, "Mody", "Mod o identyfikatorze meteor-client: "));
            Assert.DoesNotContain(s.Findings, f => f.Text.EndsWith("c.jar"));
            Assert.True(Has(s, 1, "Mody", "Nie udało się otworzyć pliku moda " + Path.Combine(mods, "d.jar")));
            Assert.True(Has(s, 1, "Ślady", "Folder konfiguracji klienta Meteor Client: "));
            // The level-0 listing counts all five files in the folder, the one that could not be
            // opened included.
            Assert.True(Has(s, 0, "Mody", mods + " (5): "));
        }

        [Fact]
        public void RunningProgramIsReportedOnce()
        {
            StartNamed("autoclicker");
            StartNamed("autoclicker");
            // The two copies of one program yield a single finding, and its name carries ".exe"
            // added to the process name.
            Finding f = Assert.Single(Scan().Findings, x => x.Cat == "Programy");
            Assert.Equal(2, f.Level);
            Assert.Equal("Uruchomiony program Autoclicker: autoclicker.exe", f.Text);
        }

        [Fact]
        public void HistoryComesFromPrefetchAndBam()
        {
            DateTime t = new DateTime(2026, 5, 4, 3, 2, 0);
            // The Prefetch name gives the program, and the file's write time gives the "ostatnio"
            // time shown in the finding.
            string pf = Path.Combine(Dir("Prefetch"), "VAPE.EXE-1A2B3C4D.pf");
            File.WriteAllText(pf, "");
            File.SetLastWriteTime(pf, t);
            string bam = @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings";
            // The BAM value holds the last run time as the eight bytes of a Windows FILETIME, the
            // same moment as the Prefetch file.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(bam + @"\S-1-5-21-1"))
                k.SetValue(@"\Device\HarddiskVolume3\Users\gracz\Downloads\opautoclicker.exe", BitConverter.GetBytes(t.ToFileTime()));
            try
            {
                Scanner s = Scan();
                Assert.True(Has(s, 2, "Historia", "Uruchamiano program Vape (VAPE.EXE-1A2B3C4D.pf), ostatnio 04.05.2026 03:02"));
                // A Prefetch folder with only this one file also yields a level-1 note that it is
                // almost empty.
                Assert.True(Has(s, 1, "Historia", "Folder Prefetch jest prawie pusty (1 plików)"));
                Assert.True(Has(s, 2, "Historia", @"Uruchamiano program OP Auto Clicker: \Device\HarddiskVolume3\Users\gracz\Downloads\opautoclicker.exe, ostatnio 04.05.2026 03:02"));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(bam); }
        }

        /// <summary>
        /// The test expects a cheat-named file in Downloads to be only suspicious, level 1, never
        /// counted as a cheat.
        /// </summary>
        [Fact]
        public void DownloadedFileIsAtMostSuspicious()
        {
            File.WriteAllText(Path.Combine(Dir("Downloads"), "vape_v4.exe"), "");
            Assert.True(Has(Scan(), 1, "Pliki", "Plik lub folder pasujący do Vape: "));
        }

        [Fact]
        public void ReportRunsEveryStepAndTakesHighestLevel()
        {
            List<int> percents = new List<int>();
            string last = null;
            Scanner s = new Scanner(delegate(string name, int percent) { percents.Add(percent); last = name; });
            s.Run();
            // Progress comes from nine steps in this fixed order, ending at 100 with the step name
            // "Gotowe".
            Assert.Equal(new int[] { 5, 15, 25, 60, 72, 80, 90, 96, 100 }, percents);
            Assert.Equal("Gotowe", last);
            // The verdict equals the highest level among all findings.
            Assert.Equal(s.Findings.Max(f => f.Level), s.Verdict());
        }

        [Fact]
        public void GameIsFoundWithItsModsAndLibraries()
        {
            string gameDir = Dir("game");
            Jar(Path.Combine(Dir("game/mods"), "freecam.jar"), "a.txt", "");
            int pid = StartGame(gameDir, "").Id;
            // The library listing is awaited because it shows the scan has fully reached the
            // running game process.
            Scanner s = ScanUntil(x => Has(x, 0, "Gra", "Biblioteki wczytane do procesu " + pid));
            Assert.True(Has(s, 0, "Gra", "Proces Minecrafta (PID " + pid + ") działa od "));
            Assert.True(Has(s, 0, "Gra", "Biblioteki wczytane do procesu " + pid + ": "));
            // The mod is found through the --gameDir folder and is only suspicious, level 1.
            Assert.True(Has(s, 1, "Mody", "Mod Freecam: " + Path.Combine(gameDir, "mods", "freecam.jar")));
        }

        [Fact]
        public void UnusualLaunchOptionIsSuspicious()
        {
            int pid = StartGame(Dir("game"), "-Xbootclasspath/a:" + Dir("boot")).Id;
            Scanner s = ScanUntil(x => Has(x, 0, "Gra", "(PID " + pid + ")"));
            // A boot classpath option is reported at level 1, with its path written out in full.
            Assert.True(Has(s, 1, "Start gry", "Nietypowy parametr uruchomienia: -Xbootclasspath/a:" + Path.Combine(Home, "boot")));
        }

        [Fact]
        public void OtherJvmIsSkippedWhileGameRuns()
        {
            Assert.True(Has(Scan(), 1, "Gra", "Minecraft nie jest uruchomiony."));
            string idle = Path.Combine(Dir("idle"), "Idle.java");
            File.WriteAllText(idle, "class Idle { public static void main(String[] a) throws Exception { Thread.sleep(600000); } }");
            // A second JVM running an idle source program starts before the game, and no finding
            // may name its PID.
            int other = Start("java", idle).Id;
            int pid = StartGame(Dir("game"), "").Id;
            Scanner s = ScanUntil(x => Has(x, 0, "Gra", "(PID " + pid + ")"));
            Assert.True(Has(s, 0, "Gra", "(PID " + pid + ")"));
            Assert.DoesNotContain(s.Findings, f => f.Text.Contains("PID " + other + ")"));
        }

        [Fact]
        public void GameMemoryIsScannedForCheatStrings()
        {
            string gameDir = Dir("game"), mods = Dir("game/mods");
            File.WriteAllText(Path.Combine(mods, "cheat.bin"), "net/wurstclient/Main.class KillAura AimAssist TriggerBot");
            Process game = StartGame(gameDir, "");
            // The test expects the package path to count as a cheat, the three module names
            // together as suspicious, and a level-0 summary of the scan.
            Scanner s = ScanUntil(x => Has(x, 2, "Pamięć", "\"net/wurstclient\" (Wurst)"));
            Assert.True(Has(s, 2, "Pamięć", "W pamięci gry znaleziono ciąg \"net/wurstclient\" (Wurst)"));
            Assert.True(Has(s, 1, "Pamięć", "W pamięci gry są nazwy modułów cheatów: killaura, aimassist, triggerbot"));
            Assert.True(Has(s, 0, "Pamięć", "Przeskanowano "));

            // The first game is killed and awaited before the restart, so the next scans find only
            // the game that holds the single word.
            game.Kill();
            game.WaitForExit();
            File.WriteAllText(Path.Combine(mods, "cheat.bin"), "killaura");
            StartGame(gameDir, "");
            s = ScanUntil(x => Has(x, 0, "Pamięć", "Pojedyncze słowa"));
            Assert.True(Has(s, 0, "Pamięć", "Pojedyncze słowa w pamięci gry (mogą pochodzić z czatu): killaura"));
            // A lone module name gives only a level-0 note, and no memory finding above level 0.
            Assert.DoesNotContain(s.Findings, f => f.Level > 0 && f.Cat == "Pamięć");
        }

        [Fact]
        public void SystemReportsBootTimeAndServicesThatAreOff()
        {
            Scanner s = Scan();
            // With the stub service manager no process bears these service names, so both services
            // read as stopped: SysMain is level 0, the event log level 1.
            Assert.True(Has(s, 0, "System", "Usługa SysMain (Prefetch) jest wyłączona"));
            Assert.True(Has(s, 1, "System", "Usługa Dziennik zdarzeń jest wyłączona"));
            string text = s.Findings.Single(f => f.Text.StartsWith("Komputer włączony od ")).Text;
            // "Komputer włączony od " is 21 characters long, so the next 16 are the time in the
            // form dd.MM.yyyy HH:mm.
            DateTime boot = DateTime.ParseExact(text.Substring(21, 16), "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            double uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            // /proc/uptime gives the seconds since boot. The window accepts the shown time, which
            // has only minutes, up to about a minute before that boot time, with five seconds of
            // slack either way.
            Assert.InRange((DateTime.Now.AddSeconds(-uptime) - boot).TotalSeconds, -5, 65);

            // A process named EventLog makes the stub report that service as running, so the
            // finding about it disappears.
            StartNamed("EventLog");
            Assert.DoesNotContain(Scan().Findings, f => f.Text.Contains("Dziennik zdarzeń"));
        }
    }
}
