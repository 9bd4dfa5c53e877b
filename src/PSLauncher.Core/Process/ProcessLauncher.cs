/*
 * Starts an installed program from its own folder, and opens folders in the file manager.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PSLauncher.Core.Process;

public interface IProcessLauncher
{
    System.Diagnostics.Process? Launch(string executablePath);
    void OpenFolder(string folderPath);
}

public sealed class ProcessLauncher : IProcessLauncher
{
    private readonly ILogger<ProcessLauncher> _logger;

    public ProcessLauncher(ILogger<ProcessLauncher> logger) => _logger = logger;

    public System.Diagnostics.Process? Launch(string executablePath)
    {
        _logger.LogInformation("Launching {Exe}", executablePath);
        // Starts the file directly rather than through the shell, with its own folder as working
        // directory so paths relative to the program resolve there.
        return System.Diagnostics.Process.Start(new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath)!,
        });
    }

    /// <summary>
    /// Shell execution is what hands a folder path to the file manager; a plain process start would
    /// try to run it.
    /// </summary>
    public void OpenFolder(string folderPath) =>
        System.Diagnostics.Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
}
