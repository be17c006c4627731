namespace Zalmevan.ContentHub.Shell.Security
{
    /// <summary>
    /// Full paths of the backend and its configuration, checked by ShellHardening, so that the
    /// backend is never looked up through the working directory or PATH.
    /// </summary>
    public readonly record struct VerifiedShellContext(string SingboxPath, string ConfigPath);
}
