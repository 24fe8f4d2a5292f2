/*
 * Tests UpdateEngine in-process: manifest parsing, version comparison, zip root detection,
 * extraction and the failure paths of ApplyUpdate. Packages are built in memory by TestSupport.Zip
 * and served over loopback by PackageServer. Every failing apply goes through AssertApplyFails,
 * which checks three things: the error code, that no temp zip is left for that version, and that
 * the installed version did not change.
 */
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace WorldOfPirates.Launcher.Tests
{
    // The error paths and rules that the update and play jobs rest on.
    public class EngineTests
    {
        /// <summary>
        /// A manifest that parses. Each theory case edits one substring of it, so a case fails for
        /// exactly one reason.
        /// </summary>
        private const string ValidManifest = "{ \"schemaVersion\": 1, \"version\": \"1.0.0\", \"zipUrl\": \"https://host/p.zip\", "
            + "\"sha256\": \"" + "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff" + "\", \"sizeBytes\": 10 }";

        /// <summary>
        /// Four cases. Schema 2 gives UnsupportedSchema. The key renamed to zipURL, the hash cut
        /// from 64 to 63 digits and an ftp scheme all give ManifestUnavailable.
        /// </summary>
        [Theory]
        [InlineData("\"schemaVersion\": 1", "\"schemaVersion\": 2", ExitCode.UnsupportedSchema)]
        [InlineData("\"zipUrl\"", "\"zipURL\"", ExitCode.ManifestUnavailable)]
        [InlineData("00112233", "0011223", ExitCode.ManifestUnavailable)]
        [InlineData("https://host", "ftp://host", ExitCode.ManifestUnavailable)]
        public void ManifestIsRefused(string find, string replace, int code)
        {
            // Checking the unedited text first shows that the throw below comes from the edit
            // alone.
            Assert.Equal("1.0.0", UpdateEngine.ParseManifest(ValidManifest).Version);
            EngineException ex = Assert.Throws<EngineException>(delegate { UpdateEngine.ParseManifest(ValidManifest.Replace(find, replace)); });
            Assert.Equal(code, ex.Code);
        }

        [Fact]
        public void FailedUpdateLeavesTheInstallAndNoTempZip()
        {
            using (PackageServer server = new PackageServer())
            {
                // The install starts at 3.1.0, the version AssertApplyFails expects to find after
                // every failure.
                string install = TestSupport.InstallWithLauncher("3.1.0");
                File.WriteAllText(Path.Combine(install, "keep.txt"), "old");
                byte[] zip = TestSupport.Zip("Game/keep.txt", "new");
                server.Publish("3.2.0", zip);

                Manifest badHash = TestSupport.ManifestFor("3.2.0", server.ZipUrl, zip);
                // This is the digest of a different byte array, so size and content still match
                // the served zip and only the hash check can fail.
                badHash.Sha256 = TestSupport.Sha256(new byte[] { 1 });
                AssertApplyFails(ExitCode.HashMismatch, install, badHash);

                Manifest badSize = TestSupport.ManifestFor("3.2.1", server.ZipUrl, zip);
                // A declared size one byte larger than the served body is expected to be reported
                // as DownloadFailed, not as a hash error.
                badSize.SizeBytes++;
                AssertApplyFails(ExitCode.DownloadFailed, install, badSize);

                // The temp folder and the install are on one drive, which holds the zip and its
                // expansion at once: each fits in the free space alone, both together do not.
                Manifest large = TestSupport.ManifestFor("3.2.3", server.ZipUrl, zip);
                // A worked case: with 10 GB free this claims 6 GB, so the zip and its expansion
                // need 12 GB.
                large.SizeBytes = new DriveInfo(Path.GetPathRoot(install)).AvailableFreeSpace * 6 / 10;
                AssertApplyFails(ExitCode.NotEnoughDiskSpace, install, large);
                // keep.txt still reading "old" shows that the refused update wrote nothing into
                // the install.
                Assert.Equal("old", File.ReadAllText(Path.Combine(install, "keep.txt")));

                string escaped = "wop-escaped-" + Path.GetFileName(install);
                // The second entry resolves to a sibling of the install folder, outside it.
                byte[] unsafeZip = TestSupport.Zip("keep.txt", "new", "../" + escaped, "out");
                server.Publish("3.2.2", unsafeZip);
                AssertApplyFails(ExitCode.ExtractFailed, install, TestSupport.ManifestFor("3.2.2", server.ZipUrl, unsafeZip));
                // No file appears beside the install, so the escaping entry was not written before
                // the refusal.
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(install), escaped)));
            }
        }

        /// <summary>
        /// Each call site uses a different version, so TempZipPath names a different file each
        /// time.
        /// </summary>
        private static void AssertApplyFails(int code, string install, Manifest m)
        {
            EngineException ex = Assert.Throws<EngineException>(delegate
            {
                UpdateEngine.ApplyUpdate(install, m, UpdateEngine.LauncherExeName, null, null, null, CancellationToken.None);
            });
            Assert.Equal(code, ex.Code);
            Assert.False(File.Exists(UpdateEngine.TempZipPath(m.Version)));
            Assert.Equal("3.1.0", UpdateEngine.ReadInstalledVersion(install));
        }

        [Fact]
        public void VersionsCompareNumerically()
        {
            // Comparison is numeric: 10 > 9, although the string "0.1.9" sorts after "0.1.10".
            Assert.True(UpdateEngine.NeedsUpdate("0.1.9", "0.1.10"));
            Assert.False(UpdateEngine.NeedsUpdate("0.1.10", "0.1.9"));
            // A leading v is ignored and missing parts compare as zero.
            Assert.Equal(0, UpdateEngine.CompareVersions("v1.2", "1.2.0"));
            // An install with no version always needs an update, even to "0".
            Assert.True(UpdateEngine.NeedsUpdate(null, "0"));
        }

        [Fact]
        public void SingleRootPrefixIsFoundOnlyWhenEveryEntryShares()
        {
            // Every entry sits under Game/, so that prefix is found.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(TestSupport.Zip("Game/a.dll", "a", "Game/data/b.pak", "b"))))
                Assert.Equal("Game/", UpdateEngine.DetectSingleRootPrefix(zip));
            // One root-level file is enough for no prefix to be found.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(TestSupport.Zip("Game/a.dll", "a", "readme.txt", "r"))))
                Assert.Null(UpdateEngine.DetectSingleRootPrefix(zip));
        }

        [Fact]
        public void LauncherExeInAPackageIsNeverOverwritten()
        {
            // No version file is written; only the launcher copy is present.
            string install = TestSupport.InstallWithLauncher(null);
            File.WriteAllText(Path.Combine(install, "Renamed.exe"), "running launcher");
            string zip = TestSupport.ZipFile(TestSupport.Zip("Game/" + UpdateEngine.LauncherExeName, "x", "Game/bin/Renamed.exe", "x", "Game/a.txt", "a"));

            // Of three entries only Game/a.txt is expected to be written. The launcher name and
            // the running name passed here are both skipped.
            Assert.Equal(1, UpdateEngine.ExtractOver(zip, install, "Renamed.exe", null, CancellationToken.None));
            // The launcher exe in the install still matches the build, not the package's "x".
            Assert.Equal(File.ReadAllBytes(Path.Combine(TestSupport.BinDir, UpdateEngine.LauncherExeName)),
                File.ReadAllBytes(Path.Combine(install, UpdateEngine.LauncherExeName)));
            Assert.Equal("running launcher", File.ReadAllText(Path.Combine(install, "Renamed.exe")));
            // The running name is skipped in a subfolder too, so matching goes by file name, not
            // by path.
            Assert.False(File.Exists(Path.Combine(install, "bin", "Renamed.exe")));
        }
    }
}
