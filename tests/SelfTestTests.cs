/*
 * Runs the launcher copied into a temp install as a separate mono process with -selftest or
 * -selftest-play. Each test checks the exit code, the log SelfTest writes into the install folder,
 * and the files the run leaves behind.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace WorldOfPirates.Launcher.Tests
{
    // The built exe as users run it: mono WorldOfPiratesLauncher.exe -selftest / -selftest-play.
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestUpdatesAnOlderInstallThenReportsUpToDate()
        {
            using (PackageServer server = new PackageServer())
            {
                // Both entries sit under Game/, which the install is expected not to keep.
                string url = server.Publish("3.0.0", TestSupport.Zip("Game/data/map.txt", "isles", "Game/notes.txt", "new"));
                string install = TestSupport.InstallWithLauncher("2.9.9");

                // -windowed is an extra argument that the run is expected to tolerate.
                Assert.Equal(0, TestSupport.RunLauncher(install, "-selftest -manifest " + url + " -windowed"));
                string log = TestSupport.Log(install);
                // Each expected line carries its newline, so the logged text has to end a line.
                foreach (string line in new string[] { "NEEDSUPDATE", "STAGE Downloading update 3.0.0...", "STAGE Verifying download...",
                    "STAGE Installing update...", "APPLIED 3.0.0", "VERSIONFILE 3.0.0", "TEMPZIP DELETED", "EXITCODE 0" })
                    Assert.Contains(line + "\n", log);
                Assert.Equal("isles", File.ReadAllText(Path.Combine(install, "data", "map.txt")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(install, "notes.txt")));
                // No Game folder was created, so the entries were unpacked with the root stripped.
                Assert.False(Directory.Exists(Path.Combine(install, "Game")));
                Assert.Equal("3.0.0", File.ReadAllText(Path.Combine(install, "version.txt")));

                // The second run finds 3.0.0 installed and reports UPTODATE.
                Assert.Equal(0, TestSupport.RunLauncher(install, "-selftest -manifest " + url));
                Assert.Contains("UPTODATE\n", TestSupport.Log(install));
            }
        }

        [Fact]
        public void SelfTestPlayStartsTheGameWithTheForwardedArguments()
        {
            string install = TestSupport.InstallWithLauncher(null);
            // The game exe comes from the test output folder beside the launcher build.
            File.Copy(Path.Combine(TestSupport.BinDir, "WorldOfPirates.exe"), Path.Combine(install, "WorldOfPirates.exe"));

            // The quoted argument reaches the launcher as one argument containing a space.
            Assert.Equal(0, TestSupport.RunLauncher(install, "-selftest-play \"two words\" -windowed"));
            string game = Path.Combine(install, "WorldOfPirates.exe");
            string log = TestSupport.Log(install);
            Assert.Contains("GAMEEXE " + game + "\n", log);
            Assert.Contains("LAUNCHED " + game + "\n", log);
            // The log quotes the argument again because of its space.
            Assert.Contains("ARGS \"two words\" -windowed\n", log);
            string argsFile = Path.Combine(install, "game-args.txt");
            // The game stand-in runs on after the launcher exits: wait until it has written both lines.
            for (int i = 0; i < 300 && !(File.Exists(argsFile) && File.ReadAllLines(argsFile).Length == 2); i++) Thread.Sleep(100);
            // Both lines arrive intact, so the game received the two arguments unsplit.
            Assert.Equal(new string[] { "two words", "-windowed" }, File.ReadAllLines(argsFile));

            string empty = TestSupport.InstallWithLauncher(null);
            // A fresh install with no game exe gives GameExeMissing.
            Assert.Equal(ExitCode.GameExeMissing, TestSupport.RunLauncher(empty, "-selftest-play"));
            Assert.Contains("GAMEEXE (not found)\n", TestSupport.Log(empty));
        }
    }
}
