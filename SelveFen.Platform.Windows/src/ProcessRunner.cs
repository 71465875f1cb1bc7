/*
 * Runs a program with its arguments, hidden, and collects its standard output and error together
 * (line by line, in the order they arrive) along with its exit code. Cancellation kills the
 * program (with its children where the framework can) and then throws
 * OperationCanceledException. The program is found the way the system finds it (on PATH), which
 * is how the Windows tools and their stand-ins are reached.
 */
using System.Diagnostics;
using System.Text;

namespace SelveFen.Platform.Windows;

internal sealed record ProcessOutput(string Output, int ExitCode);

internal static class ProcessRunner
{
    public static async Task<ProcessOutput> RunAsync(string fileName, string arguments, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var output = new StringBuilder();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        DataReceivedEventHandler collect = (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using (ct.Register(() => Kill(process)))
        {
            // The parameterless wait also waits for both streams to reach their end.
            await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
        }

        ct.ThrowIfCancellationRequested();
        lock (output) return new ProcessOutput(output.ToString(), process.ExitCode);
    }

    private static void Kill(Process process)
    {
        try
        {
#if NET
            process.Kill(entireProcessTree: true);
#else
            process.Kill();
#endif
        }
        catch (InvalidOperationException)
        {
            // It has already exited.
        }
    }
}
