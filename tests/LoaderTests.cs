/*
 * Exercises the loader end to end: each test gets a fresh temporary folder as the current
 * directory, puts helper programs from the test output folder into it under the names the loader
 * expects, and then either runs a copy of Loader.exe under mono or calls a single stage of
 * StartLoader or Tool in-process. The helper programs leave traces on disk (a .Log line per start,
 * renamed copies), which the tests poll for and compare. Tool's static flags are set before each
 * in-process call because they persist between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Loader pracuje w bieżącym folderze i na statycznych flagach Tool, więc testy idą po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Loader.Tests
{
    public class LoaderTests
    {
        /// <summary>
        /// The folder holding the test assembly, Loader.exe, its System.*.dll dependencies and the
        /// helper executables; it does not change when tests switch the current directory.
        /// </summary>
        private static readonly string cBin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Zakłada pusty folder i czyni go bieżącym.
        /// </summary>
        private static string NowyFolder()
        {
            // A GUID in the name keeps folders from separate tests and runs apart; the folders are
            // never deleted.
            string cFolder = Path.Combine(Path.GetTempPath(), "loader-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cFolder);
            Directory.SetCurrentDirectory(cFolder);
            return cFolder;
        }

        private static void Zastepnik(string cNazwa, string cCel)
        {
            // Copying under a different target name matters because the Program helper names its
            // log after its own file name, so Drugi.Exe writes Drugi.Log.
            File.Copy(Path.Combine(cBin, cNazwa), cCel);
        }

        /// <summary>
        /// Uruchamia kopię Loader.exe z folderu cFolder (domyślnie bieżącego), tak jak użytkownik,
        /// i czeka, aż sam się zakończy.
        /// </summary>
        private static void UruchomLoader(string cArgs, string cFolder = ".")
        {
            // Loader.exe and the System.*.dll files are copied into cFolder so mono runs that
            // copy, and anything the loader finds beside its own executable comes from cFolder.
            foreach (string cPlik in Directory.GetFiles(cBin, "System.*.dll").Concat(new[] { Path.Combine(cBin, "Loader.exe") }))
            {
                File.Copy(cPlik, Path.Combine(cFolder, Path.GetFileName(cPlik)), true);
            }
            // cArgs is appended after a space with no quoting, so an empty cArgs still leaves a
            // trailing space.
            using (Process oProces = Process.Start(new ProcessStartInfo("mono", Path.Combine(cFolder, "Loader.exe") + " " + cArgs) { UseShellExecute = false }))
            {
                // WaitForExit is given 60000 ms; on timeout the process is killed before the
                // assert fails, so a hung loader does not outlive the test.
                bool lKoniec = oProces.WaitForExit(60000);
                if (!lKoniec)
                {
                    oProces.Kill();
                }
                Assert.True(lKoniec, "Loader nie zakończył się sam.");
            }
        }

        private static string[] Wiersze(string cPlik, int nWierszy)
        {
            // The file is written by a separate process that may finish later, so it polls up to
            // 200 times at 100 ms (about 20 s) until the file exists and has at least nWierszy
            // lines; after that it reads whatever is there, which throws if the file never
            // appeared.
            for (int nProba = 0; nProba < 200 && !(File.Exists(cPlik) && File.ReadAllLines(cPlik).Length >= nWierszy); nProba++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllLines(cPlik);
        }

        private static void Plik(string cFolder, string cNazwa, string cTresc, DateTime dCzas)
        {
            string cPlik = Path.Combine(cFolder, cNazwa);
            File.WriteAllText(cPlik, cTresc);
            // The modification time is set explicitly so copy decisions compare the chosen times,
            // not the moment of writing.
            File.SetLastWriteTime(cPlik, dCzas);
        }

        [Fact]
        public void IniFileCzytaJakWindows()
        {
            NowyFolder();
            // The same key in [Inna] checks section scoping, "CNETDIR" with padding checks
            // case-insensitive, trimmed matching, and "bez znaku" has no '=' and is skipped.
            File.WriteAllText("Test.Cfg", "[Inna]\ncNetDir=zla\n[load]\n  CNETDIR =  \\\\serwer\\dane  \nbez znaku\ncPusty=\n");
            Ini.IniFile oIni = new Ini.IniFile("Test.Cfg");
            Assert.Equal("\\\\serwer\\dane", oIni.IniReadValue("Load", "cNetDir"));
            Assert.Equal("", oIni.IniReadValue("Load", "cPusty"));
            Assert.Equal("", oIni.IniReadValue("Load", "cBrak"));
            Assert.Equal("", oIni.IniReadValue("Brak", "cNetDir"));
            Assert.Equal("", new Ini.IniFile("Brak.Cfg").IniReadValue("Load", "cNetDir"));
        }

        [Fact]
        public void UstawieniaZSetupCfg()
        {
            NowyFolder();
            Zastepnik("Program.Exe", "Program.Exe");
            Zastepnik("Program.Exe", "Drugi.Exe");
            File.WriteAllText("Setup.Cfg", "[Load]\ncNetDir=(C) brak\ncNetMask=*.Dll\ncParam=(C) /PLIK\ncProgram=(C) Program.Exe\ncSystem=(C) System\n");
            // Przy ustawionym cNetDir znaczniki "(C)" znikają.
            UruchomLoader("");
            Assert.Equal(new[] { "/PLIK" }, Wiersze("Program.Log", 1));
            // Parametr i program z wiersza poleceń mają pierwszeństwo przed plikiem.
            UruchomLoader("/ARG Drugi.Exe");
            Assert.Equal(new[] { "/ARG" }, Wiersze("Drugi.Log", 1));
            // Program.Log still has one line, so the second run started only Drugi.Exe.
            Assert.Equal(new[] { "/PLIK" }, Wiersze("Program.Log", 1));
            // Setup.Cfg czytany jest obok Loader.exe także wtedy, gdy bieżący folder jest inny.
            string cLoader = NowyFolder();
            File.WriteAllText("Setup.Cfg", "[Load]\ncParam=/OBOK\ncProgram=Program.Exe\n");
            NowyFolder();
            Zastepnik("Program.Exe", "Program.Exe");
            // Setup.Cfg exists only in cLoader, while Program.Exe and its log are in the current
            // folder.
            UruchomLoader("", cLoader);
            Assert.Equal(new[] { "/OBOK" }, Wiersze("Program.Log", 1));
        }

        [Fact]
        public void LogTylkoZOstatniegoUruchomienia()
        {
            NowyFolder();
            Zastepnik("Program.Exe", "Program.Exe");
            // The lowercase name and the old line let the test check that the log is rewritten
            // from its first line rather than appended to.
            File.WriteAllText("loader.log", "Poprzednie uruchomienie\n");
            UruchomLoader("");
            // MONO_IOMAP otwiera plik bez względu na wielkość liter, a nazwa na dysku ją zachowuje.
            Assert.Contains("loader.log", Directory.GetFiles(".").Select(Path.GetFileName));
            string[] aLog = File.ReadAllLines("loader.log");
            Assert.Equal(new[] { "Start programu", "Program : Program.Exe" }, aLog.Take(2));
            Assert.Contains("Uruchamiam program Program.Exe", aLog);
            Assert.Equal("Program zakonczony", aLog.Last());
        }

        [Fact]
        public void Etap1KopiujeNowszePlikiZSieci()
        {
            // Each pair puts the target file older than, equal to or newer than the source; only
            // strictly newer sources are expected to be copied.
            DateTime dCzas = new DateTime(2026, 1, 1);
            string cSiec = NowyFolder();
            string cCel = NowyFolder();
            Plik(cSiec, "Nowy.dll", "nowy", dCzas);
            Plik(cSiec, "Starszy.exe", "nowy", dCzas);
            Plik(cCel, "Starszy.exe", "stary", dCzas.AddDays(-1));
            Plik(cSiec, "Rowny.dll", "nowy", dCzas);
            Plik(cCel, "Rowny.dll", "stary", dCzas);
            Plik(cSiec, "Nowszy.dll", "nowy", dCzas);
            Plik(cCel, "Nowszy.dll", "stary", dCzas.AddDays(1));
            Plik(cSiec, "Ustaw.cfg", "nowy", dCzas);
            Plik(cSiec, "Dane.ini", "nowy", dCzas);
            Plik(cSiec, "Loader.exe", "nowy", dCzas);
            Plik(cSiec, "Pomin.txt", "nowy", dCzas);
            // Both flags are static and keep values from earlier tests, so they are reset before
            // the checks.
            Tool.lUpdate = false;
            Tool.lError = false;
            // Maska dzielona na spacjach, przecinkach i dwukropkach; cel jak w etapie 1.
            Tool.CheckDll(cSiec, cCel + "\\", "*.dll *.exe,*.cfg:*.ini", new Label());
            foreach (string cNazwa in new[] { "Nowy.dll", "Starszy.exe", "Ustaw.cfg", "Dane.ini" })
            {
                Assert.Equal("nowy", File.ReadAllText(Path.Combine(cCel, cNazwa)));
            }
            Assert.Equal("stary", File.ReadAllText(Path.Combine(cCel, "Rowny.dll")));
            Assert.Equal("stary", File.ReadAllText(Path.Combine(cCel, "Nowszy.dll")));
            // Loader.exe matches *.exe but is expected to be left out, and Pomin.txt matches no
            // mask.
            Assert.False(File.Exists(Path.Combine(cCel, "Loader.exe")));
            Assert.False(File.Exists(Path.Combine(cCel, "Pomin.txt")));
            Assert.True(Tool.lUpdate);
            Assert.False(Tool.lError);
            // Folder celu bez końcowego "\" też przyjmuje pliki.
            Plik(cSiec, "Bez.dll", "nowy", dCzas);
            Tool.CheckDll(cSiec, cCel, "*.dll", new Label());
            Assert.Equal("nowy", File.ReadAllText(Path.Combine(cCel, "Bez.dll")));
            // Kopia, która się nie udaje (w miejscu celu stoi folder, a w nim folder o tej samej
            // nazwie), ustawia lError.
            Plik(cSiec, "Blad.dll", "nowy", dCzas);
            // A nested folder of the same name sits where the copy should go, so the copy fails.
            Directory.CreateDirectory(Path.Combine(cCel, "Blad.dll", "Blad.dll"));
            Tool.CheckDll(cSiec, cCel + "\\", "*.dll", new Label());
            Assert.True(Tool.lError);
        }

        [Fact]
        public void Etap2PodmieniaPlikiZAktualizacji()
        {
            string cAktualizacja = NowyFolder();
            File.WriteAllText("Biblioteka.Dll", "nowa");
            File.WriteAllText("Modul.Exe", "nowy");
            NowyFolder();
            // The AutoFtp helper copies from the folder named in AutoFtpDir into the current
            // folder, renaming the last letter to "_".
            Environment.SetEnvironmentVariable("AutoFtpDir", cAktualizacja);
            Zastepnik("AutoFtp.Exe", "AutoFtp.Exe");
            File.WriteAllText("Mobile.Dat", "");
            File.WriteAllText("Biblioteka.Dll", "stara");
            File.WriteAllText("Modul.Exe", "stary");
            new StartLoader("", "").RunProces(2);
            Assert.Equal("nowa", File.ReadAllText("Biblioteka.Dll"));
            Assert.Equal("nowy", File.ReadAllText("Modul.Exe"));
            // No file ending in "_" and no AutoFtp.Dat may remain, so the renamed copies were
            // moved over the originals.
            Assert.Empty(Directory.GetFiles(".", "*_"));
            Assert.False(File.Exists("AutoFtp.Dat"));
        }

        [Fact]
        public void Etap3CzyszczenieCachePoAktualizacji()
        {
            NowyFolder();
            Tool.lError = false;
            // lUpdate true with lError false is the combination expected to produce the success
            // message.
            Tool.lUpdate = true;
            StartLoader oLoader = new StartLoader("", "");
            oLoader.RunProces(3);
            Assert.Contains(oLoader.Controls.Cast<Control>(), oKontrolka => oKontrolka.Text == "Aktualizacja zakończona pomyślnie...");
            Assert.Empty(Directory.GetFiles(".", "*.dll"));
        }

        [Fact]
        public void Etap4UruchamiaProgramZParametrem()
        {
            NowyFolder();
            Zastepnik("Program.Exe", "Program.Exe");
            new StartLoader("", "").RunProces(4);
            Assert.Equal(new[] { "/RUN" }, Wiersze("Program.Log", 1));
            new StartLoader("/X", "").RunProces(4);
            // The helper appends, so the second start adds "/X" as a second line after "/RUN".
            Assert.Equal(new[] { "/RUN", "/X" }, Wiersze("Program.Log", 2));
        }
    }
}
