namespace WorldOfPirates.Launcher
{
    /// <summary>
    /// Values the launcher returns as its process exit code so whatever started it (a shortcut, a
    /// support script, Start-Process -Wait) can tell what happened without parsing a log.
    /// </summary>
    /// <remarks>
    /// Values are compared by callers outside the launcher, so existing numbers must not be
    /// reused or renumbered. Only 0 means success; add new codes at the end.
    /// </remarks>
    static class ExitCode
    {
        public const int Ok = 0;
        public const int Unexpected = 1;
        public const int ManifestUnavailable = 2;
        public const int HashMismatch = 3;
        public const int GameRunning = 4;
        public const int DownloadFailed = 5;
        public const int ExtractFailed = 6;
        public const int GameExeMissing = 7;
        public const int NotEnoughDiskSpace = 8;
        public const int UnsupportedSchema = 9;
    }
}
