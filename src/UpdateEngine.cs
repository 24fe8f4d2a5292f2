/*
 * Implements the update pipeline. It fetches a small JSON manifest over HTTP, reads its fields
 * with regular expressions, and compares its dotted version with the one recorded in version.txt.
 * When the manifest is newer, it downloads the package to the temp folder while hashing it, checks
 * size and SHA-256, extracts it over the install folder and records the new version. ApplyUpdate
 * runs these steps in a fixed order: it checks for a running game before and after the download
 * and, once the download has started, deletes the temporary zip on every exit path. Failures
 * surface as EngineException, whose Code callers use as an exit code; user cancellation surfaces
 * as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WorldOfPirates.Launcher
{
    // Parsed form of the update manifest.
    internal sealed class Manifest
    {
        public int SchemaVersion;   // 1 for the supported format
        public string Version;      // e.g. "0.1.1"
        public string ZipUrl;       // absolute http(s) URL of the package
        public string Sha256;       // lower-case hex SHA-256 of the package file
        public long SizeBytes;      // package size (0 = unknown)
        public string Notes;        // free text, may be empty
    }

    /// <summary>
    /// Pairs a message with a numeric code so callers can map each failure kind to its own exit
    /// code.
    /// </summary>
    internal sealed class EngineException : Exception
    {
        private readonly int _code;
        public EngineException(int code, string message) : base(message) { _code = code; }
        public EngineException(int code, string message, Exception inner) : base(message, inner) { _code = code; }
        public int Code { get { return _code; } }
    }

    internal sealed class DownloadOutcome
    {
        /// <summary>
        /// Lower-case hex produced by ToHex, ready to compare with Manifest.Sha256.
        /// </summary>
        public string Sha256Hex;
        /// <summary>
        /// Bytes actually received, compared against the manifest size when that size is known.
        /// </summary>
        public long Bytes;
    }

    // All the non-UI logic: manifest fetch/parse, download + SHA-256 verification, version-file
    // handling, running-process detection, safe extraction and the apply sequence. Everything here
    // is reachable from the -selftest mode without showing a window.
    internal static class UpdateEngine
    {
        /// <summary>
        /// Used unless -manifest overrides it on the command line.
        /// </summary>
        public const string DefaultManifestUrl = "https://downloads.example/dl/manifest.json";
        /// <summary>
        /// Extraction never writes a file with this name, whatever the running launcher is called.
        /// </summary>
        public const string LauncherExeName = "WorldOfPiratesLauncher.exe";
        public const string VersionFileName = "version.txt";

        // Executables that count as the game. Keep GameExeCandidates and LaunchGame on the same list.
        public static readonly string[] GameExeCandidates = new string[] { "WorldOfPirates.exe" };

        // How long we wait on the small HTTP calls (manifest) before giving up. The zip download
        // uses its own, longer per-read timeout because it can take a while on a slow line.
        private const int ManifestTimeoutMs = 10000;
        private const int DownloadReadWriteTimeoutMs = 60000;
        /// <summary>
        /// Used both as the FileStream buffer size and as the read buffer for copying and hashing.
        /// </summary>
        private const int CopyBufferSize = 128 * 1024;   // 128 KB

        // The only manifest schemaVersion this launcher understands. A newer number simply means
        // the website was updated; we refuse rather than guess at unknown fields.
        public const int SupportedSchemaVersion = 1;

        // Older defaults (SSL3/TLS1.0) are rejected by the server, so force TLS 1.2 or newer.
        public static void ConfigureTls()
        {
            try
            {
                // Assigns rather than ORs, so every request made afterwards in this process is
                // limited to these protocols.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                // Runtimes without TLS 1.3 support fall back to TLS 1.2 alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }

        // --- version.txt -------------------------------------------------------------

        // Returns the installed version (trimmed) or null if version.txt is absent/unreadable.
        // null means "fresh install" or "unknown" - the caller decides what that implies.
        public static string ReadInstalledVersion(string installDir)
        {
            string path = Path.Combine(installDir, VersionFileName);
            if (!File.Exists(path)) return null;
            try
            {
                // Trim drops a trailing newline or spaces; a file holding only whitespace counts
                // as no version, which NeedsUpdate treats as needing an update.
                string text = File.ReadAllText(path).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static void WriteInstalledVersion(string installDir, string version)
        {
            string path = Path.Combine(installDir, VersionFileName);
            // Overwrites the file with the bare version string, with no newline and no byte-order
            // mark.
            File.WriteAllText(path, version, new UTF8Encoding(false));
        }

        // --- game executable ---------------------------------------------------------

        // First existing game exe in installDir, or null.
        public static string ResolveGameExe(string installDir)
        {
            // Candidates are tried in array order, so earlier entries take priority when several
            // exist.
            for (int i = 0; i < GameExeCandidates.Length; i++)
            {
                string path = Path.Combine(installDir, GameExeCandidates[i]);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        // True if a game process is running that belongs to THIS install, judged by the process's
        // main-module directory. A same-named process whose module path cannot be read is treated
        // as the game, to be on the safe side.
        public static bool IsGameRunning(string installDir, out string runningName)
        {
            runningName = null;
            // Normalized so a trailing separator or a relative form of the same folder still
            // compares equal.
            string root = NormalizeDir(installDir);
            for (int c = 0; c < GameExeCandidates.Length; c++)
            {
                // GetProcessesByName expects the name without the .exe extension.
                string procName = Path.GetFileNameWithoutExtension(GameExeCandidates[c]);
                Process[] procs;
                // If the process list cannot be read for a candidate, that candidate counts as not
                // running.
                try { procs = Process.GetProcessesByName(procName); }
                catch (Exception) { continue; }
                try
                {
                    for (int i = 0; i < procs.Length; i++)
                    {
                        string fileName = null;
                        // Reading another process's main module can throw, for example when access
                        // is denied.
                        try { fileName = procs[i].MainModule.FileName; }
                        catch (Exception) { fileName = null; }
                        if (fileName == null)
                        {
                            // Could not read the module path: assume it is the game.
                            runningName = GameExeCandidates[c];
                            return true;
                        }
                        string dir = NormalizeDir(Path.GetDirectoryName(fileName));
                        // Case-insensitive, matching how Windows compares paths.
                        if (string.Equals(dir, root, StringComparison.OrdinalIgnoreCase))
                        {
                            runningName = GameExeCandidates[c];
                            return true;
                        }
                    }
                }
                finally
                {
                    // The Process objects are disposed on every path, including the early returns
                    // inside the loop.
                    for (int i = 0; i < procs.Length; i++)
                    {
                        try { procs[i].Dispose(); }
                        catch (Exception) { }
                    }
                }
            }
            return false;
        }

        private static string NormalizeDir(string dir)
        {
            // Null or empty becomes the empty string, so it compares equal only to another empty
            // normalized path.
            if (string.IsNullOrEmpty(dir)) return string.Empty;
            string full = Path.GetFullPath(dir);
            // "C:\Games\" and "C:\Games" both become "C:\Games".
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        // --- version comparison ------------------------------------------------------

        // Numeric compare of dotted versions: "0.1.9" < "0.1.10". Non-numeric groups compare as
        // their leading digits ("1-beta" -> 1). Missing groups are 0.
        public static int CompareVersions(string a, string b)
        {
            int[] pa = ParseVersion(a);
            int[] pb = ParseVersion(b);
            // Example: "0.1.9" vs "0.1.10" parse to [0,1,9] and [0,1,10], and the third group
            // gives -1. "1.0" vs "1" pads the shorter one with 0 and gives 0.
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb) return va < vb ? -1 : 1;
            }
            return 0;
        }

        public static int[] ParseVersion(string version)
        {
            // A null or empty version parses as [0].
            if (string.IsNullOrEmpty(version)) return new int[] { 0 };
            string v = version.Trim();
            // A single leading v or V is dropped, so "v1.2" equals "1.2".
            if (v.Length > 0 && (v[0] == 'v' || v[0] == 'V')) v = v.Substring(1);
            string[] parts = v.Split('.');
            int[] result = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int j = 0;
                while (j < parts[i].Length && char.IsDigit(parts[i][j])) j++;
                int n = 0;
                // NumberStyles.None rejects signs and spaces. A digit run too large for int fails
                // TryParse and becomes 0, e.g. "1.99999999999" gives [1,0].
                if (j > 0 && !int.TryParse(parts[i].Substring(0, j), NumberStyles.None, CultureInfo.InvariantCulture, out n))
                    n = 0;
                result[i] = n;
            }
            return result;
        }

        public static bool NeedsUpdate(string installedVersion, string manifestVersion)
        {
            // An unknown installed version always updates. Otherwise only a strictly newer
            // manifest version updates, so an equal or older one never does.
            if (string.IsNullOrEmpty(installedVersion)) return true;
            return CompareVersions(installedVersion, manifestVersion) < 0;
        }

        // --- manifest ----------------------------------------------------------------

        public static Manifest FetchManifest(string url)
        {
            string json;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = ManifestTimeoutMs;
                // The same 10-second limit applies to connecting and to each read of the response.
                req.ReadWriteTimeout = ManifestTimeoutMs;
                req.UserAgent = "WorldOfPiratesLauncher/1.0";
                req.AllowAutoRedirect = true;
                // Caching is disabled both in the local request cache and through request headers,
                // so a newly published manifest is seen at once.
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                req.Headers["Cache-Control"] = "no-cache";
                req.Headers["Pragma"] = "no-cache";
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                {
                    // Decoded as UTF-8 regardless of the charset the server declares.
                    json = sr.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for DNS, connection and timeout failures and for
                // error HTTP statuses; all of these share the ManifestUnavailable code.
                throw new EngineException(ExitCode.ManifestUnavailable, "Could not reach the update server: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new EngineException(ExitCode.ManifestUnavailable, "Could not read the update manifest: " + ex.Message, ex);
            }
            // Parsing happens outside the try, so its EngineExceptions keep their own codes
            // instead of being rewrapped as ManifestUnavailable.
            return ParseManifest(json);
        }

        public static Manifest ParseManifest(string json)
        {
            if (string.IsNullOrEmpty(json)) throw new EngineException(ExitCode.ManifestUnavailable, "The update manifest was empty.");
            // The schema is checked before any field, so a newer format fails with
            // UnsupportedSchema rather than with a missing-field error.
            int schema = ReadSchemaVersion(json);
            if (schema != SupportedSchemaVersion)
                throw new EngineException(ExitCode.UnsupportedSchema, "This launcher is too old for the update format - download the new launcher from downloads.example");
            Manifest m = new Manifest();
            m.SchemaVersion = schema;
            m.Version = RequireString(json, "version");
            m.ZipUrl = RequireString(json, "zipUrl");
            // Lower-cased to match ToHex output, so upper-case hex in the manifest is accepted.
            m.Sha256 = RequireString(json, "sha256").Trim().ToLowerInvariant();
            // A missing or quoted size falls back to 0, which skips the disk-space and length
            // checks later.
            m.SizeBytes = ReadNumber(json, "sizeBytes", 0);
            // Null when the key is absent, since ReadString is not the requiring variant.
            m.Notes = ReadString(json, "notes");
            if (!Regex.IsMatch(m.Sha256, "^[0-9a-f]{64}$"))
                throw new EngineException(ExitCode.ManifestUnavailable, "The manifest sha256 is not 64 hex characters.");
            // Only the scheme prefix is checked here; the rest of the URL is left for
            // WebRequest.Create.
            if (!m.ZipUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !m.ZipUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new EngineException(ExitCode.ManifestUnavailable, "The manifest zipUrl is not an http(s) URL.");
            return m;
        }

        // Returns the schemaVersion value, or -1 if the field is present but not a whole number
        // (a corrupted manifest must not be mistaken for "missing, so assume 1").
        public static int ReadSchemaVersion(string json)
        {
            // Captures the raw token up to a comma, brace or whitespace. "schemaVersion": 2
            // captures "2"; "schemaVersion": "1" captures the quoted form, which fails the digit
            // test and yields -1.
            Match m = Regex.Match(json, "\"schemaVersion\"\\s*:\\s*([^,}\\s]+)");
            if (!m.Success) return 1;                          // absent -> default to v1
            string raw = m.Groups[1].Value.Trim();
            if (!Regex.IsMatch(raw, "^[0-9]+$")) return -1;    // present but not a number
            int v;
            // Digits-only values can still overflow int, e.g. 99999999999, which also yields -1.
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out v)) return -1;
            return v;
        }

        private static string RequireString(string json, string key)
        {
            string v = ReadString(json, key);
            // Only an absent key fails; an empty string value is returned as is.
            if (v == null) throw new EngineException(ExitCode.ManifestUnavailable, "The update manifest is missing the \"" + key + "\" field.");
            return v;
        }

        private static string ReadString(string json, string key)
        {
            // Takes the first place the quoted key appears anywhere in the text. The group
            // consumes backslash pairs as a unit, so an escaped quote does not end the value.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            if (!m.Success) return null;
            return JsonUnescape(m.Groups[1].Value);
        }

        private static long ReadNumber(string json, string key, long fallback)
        {
            // Only an unquoted integer matches; "sizeBytes": "123" returns the fallback.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?[0-9]+)");
            if (!m.Success) return fallback;
            long v;
            // A value too large for long also returns the fallback.
            if (!long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return fallback;
            return v;
        }

        private static string JsonUnescape(string s)
        {
            // With no backslash there is nothing to decode, so the input is returned unchanged.
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash as the last character is kept literally.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '/': sb.Append('/'); break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case 'u':
                        int code;
                        if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            sb.Append((char)code); i += 4;
                        }
                        else sb.Append('u');
                        break;
                    // Any other escaped character is kept without its backslash.
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        // --- download + hash ---------------------------------------------------------

        // Streams the package to destPath while hashing it. Throws OperationCanceledException if
        // ct is signalled. Progress is reported on the worker thread; the UI marshals it.
        public static DownloadOutcome DownloadAndHash(string url, string destPath, long expectedSize, Action<long, long> onProgress, CancellationToken ct)
        {
            DownloadOutcome outcome = new DownloadOutcome();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // Connecting uses the short manifest limit; reads use the longer download limit.
                req.Timeout = ManifestTimeoutMs;
                req.ReadWriteTimeout = DownloadReadWriteTimeoutMs;
                req.UserAgent = "WorldOfPiratesLauncher/1.0";
                req.AllowAutoRedirect = true;
                using (WebResponse resp = req.GetResponse())
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize))
                using (SHA256 sha = SHA256.Create())
                {
                    long total = resp.ContentLength;
                    // ContentLength is -1 when the server sends none; the manifest size is used
                    // then, so total is 0 when neither is known.
                    if (total <= 0) total = expectedSize;
                    byte[] buffer = new byte[CopyBufferSize];
                    long done = 0;
                    int r;
                    while ((r = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read, so cancellation takes effect only once a read
                        // returns data or times out.
                        ct.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, r);
                        // The same bytes that are written are hashed, so the file never has to be
                        // read back for verification.
                        sha.TransformBlock(buffer, 0, r, null, 0);
                        done += r;
                        if (onProgress != null) onProgress(done, total);
                    }
                    // Finishes the hash; sha.Hash is only available after this call.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    outcome.Bytes = done;
                    outcome.Sha256Hex = ToHex(sha.Hash);
                }
            }
            catch (OperationCanceledException)
            {
                // Must come before the general catch; otherwise cancellation would be wrapped as
                // DownloadFailed instead of reaching the caller as cancellation.
                throw;
            }
            catch (Exception ex)
            {
                throw new EngineException(ExitCode.DownloadFailed, "The download failed: " + ex.Message, ex);
            }
            // The length is checked only when a size is known; the hash is compared by the caller,
            // not here.
            if (expectedSize > 0 && outcome.Bytes != expectedSize)
                throw new EngineException(ExitCode.DownloadFailed, string.Format(CultureInfo.InvariantCulture, "The download was incomplete ({0} of {1} bytes).", outcome.Bytes, expectedSize));
            return outcome;
        }

        public static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Produces the same lower-case hex form as DownloadAndHash, so the results are comparable
        /// with Manifest.Sha256.
        /// </summary>
        public static string HashFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize))
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        // --- safe extraction ---------------------------------------------------------

        // If every entry shares one top-level folder, return that folder's name followed by "/";
        // otherwise null.
        public static string DetectSingleRootPrefix(ZipArchive zip)
        {
            // Example: "Game/a.exe" and "Game/data/b.pak" give "Game/"; adding "readme.txt" gives
            // null. Folder names are compared case-insensitively, and the first entry's casing is
            // kept.
            string prefix = null;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string name = e.FullName.Replace('\\', '/');
                if (name.Length == 0) continue;
                int slash = name.IndexOf('/');
                // No slash, or a leading slash, means the entry is not inside a top-level folder.
                if (slash <= 0) return null;                 // an entry lives at the root itself
                string top = name.Substring(0, slash);
                if (prefix == null) prefix = top;
                else if (!string.Equals(prefix, top, StringComparison.OrdinalIgnoreCase)) return null;
            }
            // An archive with no named entries gives null.
            return prefix == null ? null : prefix + "/";
        }

        // Extracts the package over installDir. Every destination is validated to stay inside
        // installDir. The launcher exe (and launcherFileName, if non-null) is never overwritten.
        // Returns the number of files written.
        public static int ExtractOver(string zipPath, string installDir, string launcherFileName, Action<int, int> onProgress, CancellationToken ct)
        {
            string root = NormalizeDir(installDir);
            // The trailing separator stops a sibling such as "C:\Game2\x" from passing as inside
            // "C:\Game".
            string rootWithSep = root + Path.DirectorySeparatorChar;
            int written = 0;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    // A single wrapper folder is stripped so its contents land directly in
                    // installDir.
                    string prefix = DetectSingleRootPrefix(zip);
                    int total = zip.Entries.Count;
                    int done = 0;
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Every entry counts toward progress, skipped ones included, so done
                        // reaches total.
                        done++;
                        if (onProgress != null) onProgress(done, total);
                        string rel = e.FullName.Replace('\\', '/');
                        if (prefix != null)
                        {
                            // Drops the entry for the wrapper folder itself and anything not under
                            // it.
                            if (rel.Length <= prefix.Length || !rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                            rel = rel.Substring(prefix.Length);
                        }
                        if (rel.Length == 0) continue;
                        // A trailing slash or an empty Name marks a directory entry.
                        bool isDir = rel.EndsWith("/", StringComparison.Ordinal) || e.Name.Length == 0;
                        string relPath = rel.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                        if (relPath.Length == 0) continue;
                        string fileName = Path.GetFileName(relPath);
                        // Skipped by file name in any subfolder, not only at the root.
                        if (string.Equals(fileName, LauncherExeName, StringComparison.OrdinalIgnoreCase)) continue;
                        if (launcherFileName != null && string.Equals(fileName, launcherFileName, StringComparison.OrdinalIgnoreCase)) continue;
                        // GetFullPath resolves ".." segments, and Path.Combine returns a rooted
                        // relPath unchanged, so both kinds of escape fail the StartsWith test
                        // below.
                        string destPath = Path.GetFullPath(Path.Combine(root, relPath));
                        if (!destPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                            throw new EngineException(ExitCode.ExtractFailed, "The update package contains an unsafe path: " + e.FullName);
                        if (isDir)
                        {
                            Directory.CreateDirectory(destPath);
                            continue;
                        }
                        string parent = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        // Overwriting a read-only file throws, so the flag is cleared first. If
                        // clearing fails, the error is ignored and ExtractToFile reports the
                        // problem.
                        if (File.Exists(destPath))
                        {
                            try
                            {
                                FileAttributes attrs = File.GetAttributes(destPath);
                                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                    File.SetAttributes(destPath, attrs & ~FileAttributes.ReadOnly);
                            }
                            catch (Exception) { }
                        }
                        e.ExtractToFile(destPath, true);
                        written++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (EngineException)
            {
                // Keeps the unsafe-path error's own message instead of rewrapping it.
                throw;
            }
            catch (Exception ex)
            {
                throw new EngineException(ExitCode.ExtractFailed, "The update could not be installed: " + ex.Message, ex);
            }
            return written;
        }

        // --- disk space --------------------------------------------------------------

        // Ensure there is room for the download (in temp) and for the expanded package (install
        // dir). Conservative: expansion is assumed to be about the same size as the zip. Throws
        // with code 8 when a drive is too full; skips silently when free space cannot be read.
        public static void EnsureDiskSpace(string tempPath, string installDir, long zipBytes)
        {
            // With an unknown or non-positive size, no check is made.
            if (zipBytes <= 0) return;
            // Example: a 1,000,000,000-byte zip needs 1,150,000,000 bytes free in the game folder
            // and 1,000,000,000 in temp. The zip stays in temp while it is expanded, so when both
            // are on one drive that drive needs the sum, 2,150,000,000.
            long need = (long)(zipBytes * 1.15);
            // Both paths are made absolute and their drive roots compared case-insensitively.
            bool oneDrive = string.Equals(Path.GetPathRoot(Path.GetFullPath(tempPath)),
                Path.GetPathRoot(Path.GetFullPath(installDir)), StringComparison.OrdinalIgnoreCase);
            CheckDrive(tempPath, zipBytes, "temporary files");
            CheckDrive(installDir, oneDrive ? zipBytes + need : need, oneDrive ? "temporary files and the game folder" : "the game folder");
        }

        private static void CheckDrive(string anyPathOnDrive, long needBytes, string label)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(anyPathOnDrive));
                // A UNC root or a drive DriveInfo cannot open throws and ends in the general catch
                // below, which skips the check.
                if (string.IsNullOrEmpty(root)) return;
                DriveInfo di = new DriveInfo(root);
                // A drive that is not ready, such as an empty removable drive, is skipped.
                if (!di.IsReady) return;
                if (di.AvailableFreeSpace < needBytes)
                    throw new EngineException(ExitCode.NotEnoughDiskSpace, string.Format(CultureInfo.InvariantCulture,
                        "Not enough free space on {0} for {1}: {2} needed, {3} free.",
                        root, label, FormatBytes(needBytes), FormatBytes(di.AvailableFreeSpace)));
            }
            catch (EngineException) { throw; }
            catch (Exception) { /* cannot read the drive - proceed and let the real I/O decide */ }
        }

        // --- paths / misc ------------------------------------------------------------

        public static string TempZipPath(string version)
        {
            // Characters outside the allowed set become underscores: "1.2/beta" gives "1.2_beta".
            // The same version always maps to the same path, which SelfTest relies on when
            // checking for the leftover file.
            string safe = Regex.Replace(version == null ? "unknown" : version, "[^0-9A-Za-z._-]", "_");
            return Path.Combine(Path.GetTempPath(), "WorldOfPirates-update-" + safe + ".zip");
        }

        public static void TryDelete(string path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            double kb = bytes / 1024.0;
            // Example: 1536 gives "1.5 KB"; 1,000,000,000 gives "953.7 MB".
            if (kb < 1024) return kb.ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return (mb / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        // --- launch ------------------------------------------------------------------

        public static void LaunchGame(string installDir, IList<string> passThroughArgs)
        {
            // Resolved again here, so a caller's earlier lookup is not relied on.
            string game = ResolveGameExe(installDir);
            if (game == null)
                throw new EngineException(ExitCode.GameExeMissing, "Could not find " + GameExeCandidates[0] + " in " + installDir + ".");
            ProcessStartInfo psi = new ProcessStartInfo(game);
            psi.WorkingDirectory = installDir;
            // Starts the game through the shell rather than as a child with redirected streams.
            psi.UseShellExecute = true;
            psi.Arguments = JoinArgs(passThroughArgs);
            Process.Start(psi);
        }

        public static string JoinArgs(IList<string> args)
        {
            if (args == null || args.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < args.Count; i++)
            {
                if (sb.Length > 0) sb.Append(' ');
                string a = args[i];
                // Only arguments containing a space or tab are quoted, with inner quotes written
                // as \". Example: ["-a", "my ship"] gives -a "my ship".
                if (a.IndexOf(' ') >= 0 || a.IndexOf('\t') >= 0)
                    sb.Append('"').Append(a.Replace("\"", "\\\"")).Append('"');
                else
                    sb.Append(a);
            }
            return sb.ToString();
        }

        // --- apply -------------------------------------------------------------------

        // The full update step. Callers ALREADY verified that manifest.Version is newer than the
        // installed version. Throws EngineException on any failure; a failure before extraction
        // leaves the installed game untouched.
        public static void ApplyUpdate(string installDir, Manifest manifest, string launcherFileName,
            Action<string> onStage, Action<long, long> onDownloadProgress, Action<int, int> onExtractProgress, CancellationToken ct)
        {
            string running;
            // The first running-game check happens before any disk check or network traffic.
            if (IsGameRunning(installDir, out running))
                throw new EngineException(ExitCode.GameRunning, "World of Pirates is running. Close the game, then try again.");
            string tempZip = TempZipPath(manifest.Version);
            EnsureDiskSpace(tempZip, installDir, manifest.SizeBytes);
            // The same version always maps to the same temp path, so any older file there is
            // removed before downloading.
            TryDelete(tempZip);   // a previous run may have left a partial file
            if (onStage != null) onStage("Downloading update " + manifest.Version + "...");
            DownloadOutcome dl;
            try
            {
                dl = DownloadAndHash(manifest.ZipUrl, tempZip, manifest.SizeBytes, onDownloadProgress, ct);
            }
            catch (Exception)
            {
                // Any failure, cancellation included, removes the partial file and rethrows
                // unchanged.
                TryDelete(tempZip);
                throw;
            }
            if (onStage != null) onStage("Verifying download...");
            if (!string.Equals(dl.Sha256Hex, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tempZip);
                throw new EngineException(ExitCode.HashMismatch, "The download did not match the expected checksum and was discarded. Your game was not modified. Please try again.");
            }
            // Checked again because the download can take long enough for the game to be started
            // meanwhile.
            if (IsGameRunning(installDir, out running))
            {
                TryDelete(tempZip);
                throw new EngineException(ExitCode.GameRunning, "World of Pirates started during the download. Close the game, then try again.");
            }
            if (onStage != null) onStage("Installing update...");
            try
            {
                ExtractOver(tempZip, installDir, launcherFileName, onExtractProgress, ct);
                // Written only after extraction returns, so a failed or cancelled extraction
                // leaves the old version recorded and the next run tries again; files already
                // extracted stay in place.
                WriteInstalledVersion(installDir, manifest.Version);
            }
            finally
            {
                // The zip is removed whether installation succeeds or fails.
                TryDelete(tempZip);
            }
        }
    }
}
