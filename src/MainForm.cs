/*
 * Drives the launcher window through one pass: check for an update, optionally install it, then
 * start the game. CheckAsync fetches the manifest on a worker thread and moves the form into an
 * up-to-date, update-available, offline or unsupported state. UpdateAsync runs the install on a
 * worker thread and sends progress back through Progress<T> sinks. The single action button's
 * meaning depends on the current UiState, and SetState is the one place that sets the button, the
 * progress bar and the retry link for each state. ResultCode is set along the way so the caller
 * can report the outcome as the process exit code.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WorldOfPirates.Launcher
{
    /// <summary>
    /// The launcher window. A player who already has the game just wants to be told it is up to date
    /// and to play. An update only starts once they ask for it.
    /// </summary>
    sealed class MainForm : Form
    {
        private readonly string _installDir;
        private readonly string _launcherFileName;
        private readonly string _manifestUrl;
        /// <summary>
        /// Arguments forwarded unchanged to the game when it is launched.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _passThrough;

        private Label _lblVersion;
        private Label _lblStatus;
        private ProgressBar _progress;
        private Button _btnAction;
        private LinkLabel _lnkRetry;

        private Manifest _manifest;            // null until the check succeeds
        private string _installedVersion;      // null if nothing is installed
        /// <summary>
        /// Chooses what OnActionClick does; change it only through SetState so the controls stay in
        /// step with it.
        /// </summary>
        private UiState _state;
        private bool _installing;              // true while the update is being installed
        /// <summary>
        /// Environment.TickCount value of the last progress report let through by ShouldReport.
        /// </summary>
        private int _lastProgressTick;
        /// <summary>
        /// Non-null only while an update runs; OnFormClosing cancels it.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>Exit code the launcher reports.</summary>
        public int ResultCode;

        public MainForm(string installDir, string launcherFileName, string manifestUrl, System.Collections.Generic.List<string> passThrough)
        {
            _installDir = installDir;
            _launcherFileName = launcherFileName;
            _manifestUrl = manifestUrl;
            _passThrough = passThrough;
            // Stays Ok unless a failure path below overwrites it.
            ResultCode = ExitCode.Ok;
            BuildUi();
        }

        // UI is built in code rather than the designer so this project has no .Designer.cs to keep in
        // sync, and so everything a maintainer needs to change copy is in this one file.
        private void BuildUi()
        {
            Text = "World of Pirates Launcher";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 168);
            Font = new Font("Segoe UI", 9f);

            _lblVersion = new Label();
            _lblVersion.SetBounds(16, 16, 428, 20);
            _lblVersion.Text = "Checking for updates...";
            _lblVersion.AutoEllipsis = true;

            _progress = new ProgressBar();
            _progress.SetBounds(16, 48, 428, 20);
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            // Marquee while the check runs because its length is unknown; states with real
            // progress switch it to Continuous.
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 30;

            _lblStatus = new Label();
            _lblStatus.SetBounds(16, 76, 428, 36);
            _lblStatus.Text = "Contacting the update server...";
            _lblStatus.AutoEllipsis = true;

            _btnAction = new Button();
            _btnAction.SetBounds(320, 122, 124, 30);
            _btnAction.Text = "Please wait";
            _btnAction.Enabled = false;
            _btnAction.Click += OnActionClick;

            _lnkRetry = new LinkLabel();
            _lnkRetry.SetBounds(16, 128, 120, 20);
            _lnkRetry.Text = "Check again";
            _lnkRetry.Visible = false;
            _lnkRetry.LinkClicked += OnRetryClick;

            Controls.Add(_lblVersion);
            Controls.Add(_progress);
            Controls.Add(_lblStatus);
            Controls.Add(_btnAction);
            Controls.Add(_lnkRetry);
            // Enter presses the action button, whatever it currently means.
            AcceptButton = _btnAction;

            Shown += OnShown;
            FormClosing += OnFormClosing;
        }

        // Closing mid-install is the one thing that can leave a player's game broken on disk. Say so,
        // and cancel any download still in flight.
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user is questioned; other close reasons skip the prompt and go
            // straight to cancellation.
            if (_installing && e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult choice = MessageBox.Show(this,
                    "The update is still installing. Closing now would leave the game broken.\r\n\r\nClose anyway?",
                    "World of Pirates Launcher", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (choice != DialogResult.Yes)
                {
                    // Keeps the form open and leaves the token uncancelled, so the install carries
                    // on.
                    e.Cancel = true;
                    return;
                }
            }

            // Any exception from Cancel is swallowed so that closing still goes ahead.
            if (_cts != null)
            {
                try { _cts.Cancel(); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// async void is needed to match the event signature; CheckAsync catches its own fetch
        /// failures.
        /// </summary>
        private async void OnShown(object sender, EventArgs e)
        {
            await CheckAsync();
        }

        private async void OnRetryClick(object sender, LinkLabelLinkClickedEventArgs e)
        {
            await CheckAsync();
        }

        /// <summary>
        /// Fetches the manifest and works out where the player stands. Any network failure degrades to
        /// the offline state rather than blocking them from the game they already have.
        /// </summary>
        private async Task CheckAsync()
        {
            SetState(UiState.Checking, "Contacting the update server...");
            // Read before the fetch so the version label is right even when the server cannot be
            // reached.
            _installedVersion = UpdateEngine.ReadInstalledVersion(_installDir);

            // Copied to a local so the worker-thread delegate captures a local rather than the
            // form.
            string url = _manifestUrl;
            Manifest fetched = null;
            string failure = null;
            // Default for non-engine exceptions; an EngineException supplies its own code instead.
            int failureCode = ExitCode.ManifestUnavailable;
            try
            {
                // The fetch runs off the UI thread, and the await resumes on the UI thread, so the
                // controls below can be touched safely.
                fetched = await Task.Run(delegate { return UpdateEngine.FetchManifest(url); });
            }
            catch (EngineException ex)
            {
                failure = ex.Message;
                failureCode = ex.Code;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }

            if (failure != null)
            {
                _manifest = null;
                _lblVersion.Text = "Installed " + InstalledText() + " - latest version unknown";
                // Only an unsupported schema changes ResultCode; a plain network failure leaves it
                // as it was, because playing offline is still allowed.
                if (failureCode == ExitCode.UnsupportedSchema)
                {
                    ResultCode = ExitCode.UnsupportedSchema;
                    SetState(UiState.Unsupported, failure);
                }
                else
                {
                    SetState(UiState.Offline, failure);
                }
                return;
            }

            _manifest = fetched;
            _lblVersion.Text = "Installed " + InstalledText() + " - Latest " + _manifest.Version;

            if (UpdateEngine.NeedsUpdate(_installedVersion, _manifest.Version))
            {
                // Two spaces separate the notes from the size sentence; with no notes nothing is
                // added.
                string notes = string.IsNullOrEmpty(_manifest.Notes) ? string.Empty : "  " + _manifest.Notes;
                SetState(UiState.UpdateAvailable,
                    "Update " + _manifest.Version + " is available (" + UpdateEngine.FormatBytes(_manifest.SizeBytes) + ")." + notes);
            }
            else
            {
                SetState(UiState.UpToDate, "You are up to date.");
            }
        }

        private string InstalledText()
        {
            return string.IsNullOrEmpty(_installedVersion) ? "(none)" : _installedVersion;
        }

        /// <summary>
        /// UpdateAvailable installs and Failed re-runs the check, so after a failed install the
        /// player sees Update again before retrying. Every other enabled state plays. The button is
        /// disabled in Checking and Working.
        /// </summary>
        private async void OnActionClick(object sender, EventArgs e)
        {
            if (_state == UiState.UpdateAvailable)
            {
                await UpdateAsync();
            }
            else if (_state == UiState.Failed)
            {
                await CheckAsync();
            }
            else
            {
                Play();
            }
        }

        private void Play()
        {
            try
            {
                UpdateEngine.LaunchGame(_installDir, _passThrough);
                ResultCode = ExitCode.Ok;
                // The window closes only after a successful launch; on failure it stays open with
                // the error code set.
                Close();
            }
            catch (EngineException ex)
            {
                ResultCode = ex.Code;
                MessageBox.Show(this, ex.Message, "World of Pirates Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                ResultCode = ExitCode.Unexpected;
                MessageBox.Show(this, "Could not start the game: " + ex.Message, "World of Pirates Launcher",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task UpdateAsync()
        {
            // Taken as a snapshot because a later check could replace _manifest while the worker
            // uses this one.
            Manifest manifest = _manifest;
            if (manifest == null)
            {
                // Should not happen in this state, but re-check rather than fail on a missing manifest.
                await CheckAsync();
                return;
            }

            string runningDetail;
            // Checked before any download starts, so a running game stops the update before
            // anything on disk is touched.
            if (UpdateEngine.IsGameRunning(_installDir, out runningDetail))
            {
                SetState(UiState.Failed, "World of Pirates is running. Close the game, then click Retry.");
                return;
            }

            SetState(UiState.Working, "Preparing...");
            // Switched here because SetState leaves the bar's style alone in Working.
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _cts = new CancellationTokenSource();

            // These Progress<T> objects are created on the UI thread, so their handlers run there
            // even though Report is called from the worker.
            IProgress<string> stageSink = new Progress<string>(StageText);
            IProgress<long[]> downloadSink = new Progress<long[]>(OnDownloadProgress);
            IProgress<int[]> extractSink = new Progress<int[]>(OnExtractProgress);

            string installDir = _installDir;
            string launcherName = _launcherFileName;
            CancellationToken token = _cts.Token;

            string failure = null;
            int failureCode = ExitCode.Unexpected;
            try
            {
                await Task.Run(delegate
                {
                    UpdateEngine.ApplyUpdate(installDir, manifest, launcherName,
                        delegate (string s)
                        {
                            // Runs on the worker thread; from the first stage text starting with
                            // "Installing" (ordinal match), closing the window brings up the
                            // warning.
                            if (s.StartsWith("Installing", StringComparison.Ordinal)) _installing = true;
                            stageSink.Report(s);
                        },
                        delegate (long done, long total)
                        {
                            // Download and extract callbacks share one throttle, so at most one
                            // report every 100 ms gets through. The last value of a stage may be
                            // dropped, which is why success sets the bar to 100 itself.
                            if (ShouldReport()) downloadSink.Report(new long[] { done, total });
                        },
                        delegate (int index, int total)
                        {
                            if (ShouldReport()) extractSink.Report(new int[] { index, total });
                        },
                        token);
                });
            }
            catch (EngineException ex)
            {
                failure = ex.Message;
                failureCode = ex.Code;
            }
            catch (OperationCanceledException)
            {
                // Form is closing; there is nothing useful to report.
                return;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                failureCode = ExitCode.Unexpected;
            }

            // Runs after both success and failure, so closing no longer prompts and no stale token
            // is left behind.
            _installing = false;
            _cts = null;

            if (failure != null)
            {
                _progress.Value = 0;
                // The failure's code becomes the exit code unless a later retry succeeds.
                ResultCode = failureCode;
                SetState(UiState.Failed, failure);
                return;
            }

            _installedVersion = manifest.Version;
            _lblVersion.Text = "Installed " + manifest.Version + " - Latest " + manifest.Version;
            _progress.Value = 100;
            // A retried update that succeeds clears the code of the attempt that failed before it.
            ResultCode = ExitCode.Ok;
            SetState(UiState.UpToDate, "Update installed. You are ready to sail.");
        }

        /// <summary>
        /// Lets a report through when at least 100 ms have passed. Example: last 1000 and now 1050
        /// gives false, while now 1100 gives true and records 1100. The now &lt; last test also
        /// lets a report through when TickCount wraps to a negative value.
        /// </summary>
        private bool ShouldReport()
        {
            int now = Environment.TickCount;
            if (now - _lastProgressTick >= 100 || now < _lastProgressTick)
            {
                _lastProgressTick = now;
                return true;
            }
            return false;
        }

        private void OnDownloadProgress(long[] pair)
        {
            long done = pair[0], total = pair[1];
            // The long multiply cannot overflow for realistic sizes. The result is clamped to 100
            // and is 0 when the total is unknown. Example: 5,242,880 of 10,485,760 bytes gives 50.
            int pct = total > 0 ? (int)Math.Min(100L, done * 100L / total) : 0;
            _progress.Value = pct;
            _lblStatus.Text = "Downloading " + UpdateEngine.FormatBytes(done) + " of " + UpdateEngine.FormatBytes(total)
                + "  (" + pct.ToString(CultureInfo.InvariantCulture) + "%)";
        }

        private void OnExtractProgress(int[] pair)
        {
            int index = pair[0], total = pair[1];
            // Widened to long before multiplying by 100 so a large index cannot overflow int.
            // Example: file 3 of 12 gives 25.
            int pct = total > 0 ? (int)Math.Min(100L, (long)index * 100L / total) : 0;
            _progress.Value = pct;
            _lblStatus.Text = "Installing " + index.ToString(CultureInfo.InvariantCulture) + " of "
                + total.ToString(CultureInfo.InvariantCulture) + " files  (" + pct.ToString(CultureInfo.InvariantCulture) + "%)";
        }

        private void StageText(string s) { _lblStatus.Text = s; }

        /// <summary>
        /// Each case sets the button text, whether it is enabled, and whether the retry link shows.
        /// UpToDate, Working and Failed leave the bar's value alone, so it still shows 100 after an
        /// install; UpdateAsync zeroes it itself on failure.
        /// </summary>
        private void SetState(UiState state, string status)
        {
            _state = state;
            _lblStatus.Text = status;

            switch (state)
            {
                case UiState.Checking:
                    _progress.Style = ProgressBarStyle.Marquee;
                    _btnAction.Text = "Please wait";
                    _btnAction.Enabled = false;
                    _lnkRetry.Visible = false;
                    break;
                case UiState.UpdateAvailable:
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Value = 0;
                    _btnAction.Text = "Update";
                    _btnAction.Enabled = true;
                    _lnkRetry.Visible = false;
                    break;
                case UiState.UpToDate:
                    _progress.Style = ProgressBarStyle.Continuous;
                    _btnAction.Text = "Play";
                    _btnAction.Enabled = true;
                    _lnkRetry.Visible = false;
                    break;
                case UiState.Offline:
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Value = 0;
                    _btnAction.Text = "Play anyway";
                    _btnAction.Enabled = true;
                    _lnkRetry.Visible = true;
                    break;
                // Like Offline, but the button reads Play. The check link stays visible so the
                // player can try again.
                case UiState.Unsupported:
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Value = 0;
                    _btnAction.Text = "Play";
                    _btnAction.Enabled = true;
                    _lnkRetry.Visible = true;
                    break;
                case UiState.Working:
                    _btnAction.Text = "Working...";
                    _btnAction.Enabled = false;
                    _lnkRetry.Visible = false;
                    break;
                case UiState.Failed:
                    _progress.Style = ProgressBarStyle.Continuous;
                    _btnAction.Text = "Retry";
                    _btnAction.Enabled = true;
                    _lnkRetry.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// Checking and Working disable the button; every other state gives it an action.
        /// </summary>
        private enum UiState
        {
            Checking,
            UpdateAvailable,
            UpToDate,
            Offline,
            Unsupported,
            Working,
            Failed
        }
    }
}
