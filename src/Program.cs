/*
 * Parses the command line, pulling out the manifest URL and the two self-test switches and
 * collecting every other argument for forwarding to the game. With either self-test switch it
 * hands off to SelfTest.Run, which drives UpdateEngine without a window and records each step as a
 * prefixed line in a log file beside the executable. Otherwise it starts the Windows Forms loop
 * with MainForm and returns the form's ResultCode. TLS is configured first, so both paths make
 * their web requests with the same protocol setting, and in both modes Main's return value becomes
 * the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WorldOfPirates.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] rawArgs)
        {
            // Sets a process-wide ServicePointManager value, so it has to happen before either
            // path creates its first web request.
            UpdateEngine.ConfigureTls();

            // Our own switches are stripped; every other argument is forwarded to the game.
            string manifestUrl = UpdateEngine.DefaultManifestUrl;
            bool selfTest = false;
            bool selfTestPlay = false;
            List<string> passThrough = new List<string>();
            // An index loop rather than foreach, because -manifest consumes the argument that
            // follows it.
            int i = 0;
            while (i < rawArgs.Length)
            {
                string a = rawArgs[i];
                // A -manifest with no following argument fails the bounds test and falls through
                // to the else branch, so it is forwarded to the game as an ordinary argument.
                if ((string.Equals(a, "-manifest", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(a, "--manifest", StringComparison.OrdinalIgnoreCase)) && i + 1 < rawArgs.Length)
                {
                    // Pre-increment skips the URL so it is not also forwarded. Example:
                    // ["-manifest", "u", "-x"] gives manifestUrl "u" and passThrough ["-x"].
                    manifestUrl = rawArgs[++i];
                }
                else if (string.Equals(a, "-selftest", StringComparison.OrdinalIgnoreCase))
                {
                    selfTest = true;
                }
                else if (string.Equals(a, "-selftest-play", StringComparison.OrdinalIgnoreCase))
                {
                    // If both switches are given, play mode wins, because Run receives
                    // selfTestPlay as its playMode flag.
                    selfTestPlay = true;
                }
                else
                {
                    passThrough.Add(a);
                }
                i++;
            }

            string exePath = Application.ExecutablePath;
            // The folder holding the launcher executable is treated as the install folder;
            // version.txt, the game executable and the self-test log are all resolved against it.
            string installDir = Path.GetDirectoryName(exePath);
            // The launcher's actual file name is passed on so extraction also skips a file with
            // that name when it differs from the fixed launcher name.
            string launcherName = Path.GetFileName(exePath);

            // Self-test returns before visual styles are set up, so no window is ever created in
            // that mode.
            if (selfTest || selfTestPlay)
                return SelfTest.Run(installDir, launcherName, manifestUrl, selfTestPlay, passThrough);

            Application.EnableVisualStyles();
            // This has to be called before the first window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            using (MainForm form = new MainForm(installDir, launcherName, manifestUrl, passThrough))
            {
                Application.Run(form);
                // ResultCode is read after the message loop ends but before the using block
                // disposes the form.
                return form.ResultCode;
            }
        }
    }

    // Verification harness for automated end-to-end tests.
    //
    // `WorldOfPiratesLauncher.exe -selftest` runs the WHOLE update path WITHOUT showing a window
    // and WITHOUT launching the game: fetch manifest -> parse -> compare version -> (download,
    // hash, extract) -> write outcome to launcher-selftest.log -> exit. `-selftest-play` launches
    // the game with the forwarded arguments instead of updating.
    //
    // Log line prefixes:
    //     INSTALLDIR / MANIFESTURL / INSTALLED / SCHEMA / LATEST / ZIPURL / EXPECTSHA / EXPECTSIZE
    //     UPTODATE or NEEDSUPDATE
    //     STAGE <text>                one per progress stage while applying
    //     APPLIED / VERSIONFILE / TEMPZIP
    //     GAMEEXE / LAUNCHED / ARGS   play mode only
    //     FAIL code=<n> <message>     written instead of the outcome on any failure
    //     EXITCODE <n>                the process exits with this value too
    internal static class SelfTest
    {
        /// <summary>
        /// Written into the install folder and replaced on every self-test run.
        /// </summary>
        public const string LogFileName = "launcher-selftest.log";

        /// <summary>
        /// Every run ends with an EXITCODE line, and the method returns the same value; exceptions
        /// never escape and are turned into a FAIL line plus a code.
        /// </summary>
        public static int Run(string installDir, string launcherFileName, string manifestUrl, bool playMode, List<string> passThrough)
        {
            string logPath = Path.Combine(installDir, LogFileName);
            StringBuilder log = new StringBuilder();
            int code;
            try
            {
                if (playMode)
                    code = RunPlay(installDir, passThrough, log);
                else
                    code = RunUpdate(installDir, launcherFileName, manifestUrl, log);
            }
            catch (EngineException ex)
            {
                // An EngineException supplies its own exit code, and only its message is logged.
                Line(log, "FAIL code=" + ex.Code + " " + ex.Message);
                code = ex.Code;
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its full ToString text, stack trace included,
                // under the generic unexpected code.
                Line(log, "FAIL code=" + ExitCode.Unexpected + " " + ex);
                code = ExitCode.Unexpected;
            }
            Line(log, "EXITCODE " + code);
            // UTF-8 without a byte-order mark. A write failure is ignored so the exit code is
            // still returned.
            try { File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(false)); }
            catch (Exception) { }
            return code;
        }

        /// <summary>
        /// Any exception from the engine propagates to Run, which writes FAIL in place of the
        /// remaining lines; the fields logged before the failure stay in the log.
        /// </summary>
        private static int RunUpdate(string installDir, string launcherFileName, string manifestUrl, StringBuilder log)
        {
            Line(log, "INSTALLDIR " + installDir);
            Line(log, "MANIFESTURL " + manifestUrl);

            // Read before the fetch, so INSTALLED is logged even when the server cannot be
            // reached.
            string installed = UpdateEngine.ReadInstalledVersion(installDir);
            Line(log, "INSTALLED " + (installed == null ? "(none)" : installed));

            Manifest m = UpdateEngine.FetchManifest(manifestUrl);
            Line(log, "SCHEMA " + m.SchemaVersion.ToString(CultureInfo.InvariantCulture));
            Line(log, "LATEST " + m.Version);
            Line(log, "ZIPURL " + m.ZipUrl);
            Line(log, "EXPECTSHA " + m.Sha256);
            Line(log, "EXPECTSIZE " + m.SizeBytes.ToString(CultureInfo.InvariantCulture));

            if (!UpdateEngine.NeedsUpdate(installed, m.Version))
            {
                Line(log, "UPTODATE");
                return ExitCode.Ok;
            }

            Line(log, "NEEDSUPDATE");
            // Only stage text is logged: no download or extract progress callbacks are passed, and
            // the token can never be cancelled.
            UpdateEngine.ApplyUpdate(installDir, m, launcherFileName,
                delegate(string stage) { Line(log, "STAGE " + stage); },
                null, null, CancellationToken.None);

            Line(log, "APPLIED " + m.Version);
            // Reads version.txt back from disk to show what ApplyUpdate actually wrote.
            Line(log, "VERSIONFILE " + (UpdateEngine.ReadInstalledVersion(installDir) ?? "(none)"));
            // ApplyUpdate deletes the temporary zip through TryDelete, which swallows errors, so
            // PRESENT means that delete did not take effect.
            Line(log, "TEMPZIP " + (File.Exists(UpdateEngine.TempZipPath(m.Version)) ? "PRESENT" : "DELETED"));
            return ExitCode.Ok;
        }

        private static int RunPlay(string installDir, List<string> passThrough, StringBuilder log)
        {
            string gameExe = UpdateEngine.ResolveGameExe(installDir);
            Line(log, "GAMEEXE " + (gameExe == null ? "(not found)" : gameExe));
            // A missing executable is reported as a GAMEEXE line and a return code, not as a FAIL
            // line.
            if (gameExe == null) return ExitCode.GameExeMissing;
            // LaunchGame resolves the executable again on its own.
            UpdateEngine.LaunchGame(installDir, passThrough);
            Line(log, "LAUNCHED " + gameExe);
            // Logs the command line exactly as JoinArgs builds it, including any quoting.
            Line(log, "ARGS " + UpdateEngine.JoinArgs(passThrough));
            return ExitCode.Ok;
        }

        /// <summary>
        /// Each line goes to the buffer and to the console; a console write error is swallowed so
        /// it never stops logging.
        /// </summary>
        private static void Line(StringBuilder log, string text)
        {
            log.AppendLine(text);
            try { Console.WriteLine(text); }
            catch (Exception) { }
        }
    }
}
