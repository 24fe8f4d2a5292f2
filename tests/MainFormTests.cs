/*
 * Drives MainForm on one STA thread that runs queued actions. Each test queues an Application.Run
 * and then reads and clicks controls from the test thread through Invoke. WithWindow waits for
 * Load, runs the test and closes the form. Closing ends that Application.Run, which frees the UI
 * thread for the next queued window. Tests poll the action button until its text leaves the busy
 * states, because update and check work finishes asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WorldOfPirates.Launcher.Tests
{
    // The window run as Program runs it, with Application.Run on an STA thread of its own (under
    // Xvfb), read and driven through its controls. Mono posts every WinForms continuation to the
    // first thread that made a control, so the windows of a test run share that one thread.
    public class MainFormTests
    {
        /// <summary>
        /// A static field, so every test in the class shares the one UI thread.
        /// </summary>
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread ui = new Thread(delegate ()
            {
                // Runs queued actions in order. A queued Application.Run blocks this loop until
                // its form closes, so only one window runs at a time.
                foreach (Action a in work.GetConsumingEnumerable()) a();
            });
            // WinForms requires a single-threaded apartment for its message loop.
            ui.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the test process alive after the run.
            ui.IsBackground = true;
            ui.Start();
            return work;
        }

        private static void WithWindow(string install, string manifestUrl, Action<MainForm> test)
        {
            MainForm form = null;
            ManualResetEvent created = new ManualResetEvent(false);
            UiWork.Add(delegate
            {
                form = new MainForm(install, UpdateEngine.LauncherExeName, manifestUrl, new List<string>());
                // Load is raised once the message loop is showing the form, after which Invoke can
                // reach it.
                form.Load += delegate { created.Set(); };
                Application.Run(form);
            });
            // Waits at most 30 s for the window.
            Assert.True(created.WaitOne(30000), "the window did not open");
            // Closing in finally ends Application.Run even when an assertion fails; otherwise the
            // UI thread stays blocked and later windows never open.
            try { test(form); }
            finally { form.Invoke((Action)form.Close); }
        }

        private static T Read<T>(MainForm form, Func<T> read)
        {
            // Invoke runs the delegate on the UI thread and returns its result as object, which is
            // cast back here.
            return (T)form.Invoke(read);
        }

        private static Button ActionButton(MainForm form)
        {
            // The first Button in Controls is taken to be the action button.
            foreach (Control c in form.Controls)
                if (c is Button) return (Button)c;
            return null;
        }

        // Waits until the button leaves the text it has while the window is busy.
        private static string WaitForButton(MainForm form)
        {
            string text = null;
            // 600 polls of 100 ms give at most 60 s. If the button is still busy, the last text is
            // returned so the assertion shows it.
            for (int i = 0; i < 600; i++)
            {
                text = Read(form, delegate { return ActionButton(form).Text; });
                if (text != "Please wait" && text != "Working...") break;
                Thread.Sleep(100);
            }
            return text;
        }

        private static string Status(MainForm form)
        {
            // The status line is read by its position in Controls, so this depends on the order
            // the form adds its controls.
            return Read(form, delegate { return form.Controls[2].Text; });
        }

        [Fact]
        public void WindowShowsTheUpdateAndInstallsItOnClick()
        {
            using (PackageServer server = new PackageServer())
            {
                byte[] zip = TestSupport.Zip("Game/map.txt", "isles");
                // The first package is no zip, so the first install fails; Retry checks again.
                string url = server.Publish("3.1.0", new byte[] { 1 });
                string install = TestSupport.InstallWithLauncher("3.0.0");
                WithWindow(install, url, delegate (MainForm form)
                {
                    Assert.Equal("Update", WaitForButton(form));
                    form.Invoke((Action)delegate { ActionButton(form).PerformClick(); });
                    Assert.Equal("Retry", WaitForButton(form));
                    Assert.Equal(ExitCode.ExtractFailed, form.ResultCode);
                    // Republishing under the same version swaps in the real zip; Retry then checks
                    // the manifest again.
                    server.Publish("3.1.0", zip);
                    form.Invoke((Action)delegate { ActionButton(form).PerformClick(); });
                    Assert.Equal("Update", WaitForButton(form));
                    // The expected status line joins the version, the formatted size and the notes
                    // that ManifestFor always sets.
                    Assert.Equal("Update 3.1.0 is available (" + UpdateEngine.FormatBytes(zip.Length) + ").  Fair winds.", Status(form));

                    form.Invoke((Action)delegate { ActionButton(form).PerformClick(); });
                    Assert.Equal("Play", WaitForButton(form));
                    Assert.Equal("Update installed. You are ready to sail.", Status(form));
                    // version.txt and map.txt land in the install root, so the Game/ prefix was
                    // stripped.
                    Assert.Equal("3.1.0", File.ReadAllText(Path.Combine(install, "version.txt")));
                    Assert.Equal("isles", File.ReadAllText(Path.Combine(install, "map.txt")));
                    Assert.Equal(ExitCode.Ok, form.ResultCode);
                });
            }
        }

        [Fact]
        public void WindowOffersPlayAnywayWhenTheServerIsUnreachable()
        {
            string install = TestSupport.InstallWithLauncher("3.0.0");
            // FreePort returns a port nothing listens on, so the manifest request fails.
            WithWindow(install, "http://127.0.0.1:" + TestSupport.FreePort() + "/manifest.json", delegate (MainForm form)
            {
                Assert.Equal("Play anyway", WaitForButton(form));
                // The Check again link has to be visible as well as present.
                Assert.True(Read(form, delegate
                {
                    foreach (Control c in form.Controls)
                        if (c is LinkLabel) return c.Visible && c.Text == "Check again";
                    return false;
                }));
            });
        }
    }
}
