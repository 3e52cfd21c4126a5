namespace Trading
{
    /// <summary>
    /// The host platform process as the update manager sees it. Mode must equal the expected
    /// value for automatic updates. ReadStdout returns null when the host may be closed, otherwise
    /// the reason to wait. TryStart launches the install helper and Terminate closes the host.
    /// </summary>
    public interface IHostProcess
    {
        string Mode { get; }

        string CustomDir { get; }

        string NtExe { get; }

        int NtPid { get; }

        string ReadStdout();

        string ReadStderr();

        bool TryStart(string file, string arguments, out string error);

        void Terminate();
    }
}
