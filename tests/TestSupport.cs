/*
 * Shared test helpers. They make temp installs holding a copy of the built launcher, build
 * in-memory zips, hash them as SHA-256 hex and describe them in manifests and manifest JSON, find
 * a free loopback port, and run the launcher under mono. PackageServer serves one zip and one
 * manifest over HttpListener; each Publish replaces both. Parallel runs are off for the whole
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WorldOfPirates.Launcher;
using Xunit;

// The play test starts the game stand-in, which an update running beside it could take for a
// running game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldOfPirates.Launcher.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// The test output folder. The launcher and the game exe are copied from here.
        /// </summary>
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewDir()
        {
            // A GUID in "N" form gives 32 hex digits, so every call makes a fresh folder.
            string dir = Path.Combine(Path.GetTempPath(), "wop-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A zip of name/content pairs.
        public static byte[] Zip(params string[] namesAndContents)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the archive before ToArray writes the zip's central directory; without
                // it the bytes would not open as a zip.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
                {
                    // Arguments come in name/content pairs, so the step is 2.
                    for (int i = 0; i < namesAndContents.Length; i += 2)
                    {
                        using (StreamWriter w = new StreamWriter(zip.CreateEntry(namesAndContents[i]).Open()))
                            w.Write(namesAndContents[i + 1]);
                    }
                }
                return ms.ToArray();
            }
        }

        public static string ZipFile(byte[] zip)
        {
            string path = Path.Combine(NewDir(), "package.zip");
            File.WriteAllBytes(path, zip);
            return path;
        }

        public static string Sha256(byte[] data)
        {
            // The hash is formatted by the engine's own ToHex, so its text matches what the engine
            // compares.
            using (SHA256 sha = SHA256.Create()) return UpdateEngine.ToHex(sha.ComputeHash(data));
        }

        public static Manifest ManifestFor(string version, string zipUrl, byte[] zip)
        {
            Manifest m = new Manifest();
            m.SchemaVersion = 1;
            m.Version = version;
            m.ZipUrl = zipUrl;
            m.Sha256 = Sha256(zip);
            // The declared size is the exact zip length, so only a test that edits it can fail the
            // size check.
            m.SizeBytes = zip.Length;
            m.Notes = "Fair winds.";
            return m;
        }

        public static string Json(Manifest m)
        {
            // Values are concatenated unescaped, so they must not contain quotes or backslashes.
            return "{ \"schemaVersion\": 1, \"version\": \"" + m.Version + "\", \"zipUrl\": \"" + m.ZipUrl
                + "\", \"sha256\": \"" + m.Sha256 + "\", \"sizeBytes\": " + m.SizeBytes + ", \"notes\": \"" + m.Notes + "\" }";
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The port is released again: free at return, but not reserved.
            l.Stop();
            return port;
        }

        // Starts the built launcher with mono in installDir and returns its exit code.
        public static int RunLauncher(string installDir, string args)
        {
            // The exe path is quoted so a temp path with spaces stays one argument; args is
            // appended as given.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(installDir, UpdateEngine.LauncherExeName) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Reading stdout to the end first keeps a full pipe from blocking the launcher
                // before it can exit.
                p.StandardOutput.ReadToEnd();
                // Waits at most 60 s for the launcher to exit.
                Assert.True(p.WaitForExit(60000), "the launcher did not exit");
                return p.ExitCode;
            }
        }

        public static string InstallWithLauncher(string version)
        {
            string dir = NewDir();
            File.Copy(Path.Combine(BinDir, UpdateEngine.LauncherExeName), Path.Combine(dir, UpdateEngine.LauncherExeName));
            // A null version writes no version file, like an install that has never been updated.
            if (version != null) File.WriteAllText(Path.Combine(dir, UpdateEngine.VersionFileName), version);
            return dir;
        }

        public static string Log(string installDir)
        {
            return File.ReadAllText(Path.Combine(installDir, SelfTest.LogFileName));
        }
    }

    // The update server, served on 127.0.0.1 from the paths and bodies the test gives it.
    internal sealed class PackageServer : IDisposable
    {
        /// <summary>
        /// Serve reads _files while Publish writes it, each Publish replacing the previous package
        /// and manifest.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        public readonly string Prefix;
        public string ZipUrl { get { return Prefix + "package.zip"; } }

        public PackageServer()
        {
            // HttpListener prefixes must end in a slash.
            Prefix = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        // Serves the zip and a manifest for it; returns the manifest's URL.
        public string Publish(string version, byte[] zip)
        {
            Manifest m = TestSupport.ManifestFor(version, ZipUrl, zip);
            _files["/package.zip"] = zip;
            // The manifest always points at ZipUrl, so every Publish serves the package at one
            // path.
            _files["/manifest.json"] = Encoding.UTF8.GetBytes(TestSupport.Json(m));
            return Prefix + "manifest.json";
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                byte[] body;
                // Requests are matched by absolute path; any other path gets 404.
                if (_files.TryGetValue(ctx.Request.Url.AbsolutePath, out body))
                {
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else ctx.Response.StatusCode = 404;
                // Closing the response sends it and frees the context for the next request.
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener also unblocks the Serve thread.
            _listener.Close();
        }
    }
}
