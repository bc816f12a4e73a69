using System.Diagnostics;
using Microsoft.Extensions.Options;

namespace Valvatra.Pos.Agent.Update;

/// <summary>
/// Applies a staged version out of process: a detached script waits for this process to end,
/// copies the staged files over the install folder and starts the Windows service again. Only the
/// service host applies updates, so this is Windows only.
/// </summary>
public sealed class ProcessUpdateApplyLauncher(IOptions<AgentUpdateOptions> options, ILogger<ProcessUpdateApplyLauncher> logger) : IUpdateApplyLauncher
{
    public void Launch(string stagedVersionDir, UpdateRuntimeContext context)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("La aplicación de actualizaciones solo está soportada en Windows.");

        var pid = Environment.ProcessId;
        var script = Path.Combine(context.StagingRoot, "apply-update.cmd");
        File.WriteAllLines(script,
        [
            "@echo off",
            ":wait",
            $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
            $"robocopy \"{stagedVersionDir}\" \"{context.InstallDir.TrimEnd('\\')}\" /E /NFL /NDL /NJH /NJS >nul",
            $"sc start \"{options.Value.ServiceName}\"",
        ]);

        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = context.StagingRoot,
        });
        logger.LogInformation("update: aplicador lanzado para {Dir}; el agente se detiene.", stagedVersionDir);
    }
}
