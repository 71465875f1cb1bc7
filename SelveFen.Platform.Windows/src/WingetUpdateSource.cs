/*
 * Asks winget which installed packages have upgrades. winget prints a table whose header
 * ("Name  Id  Version  Available  Source") fixes where each column starts; every row is cut at
 * those positions. A row whose name equals an installed app's name, without regard to case,
 * becomes an AppUpdate carrying that app and the row's available version. winget's progress
 * spinner ends in carriage returns, so only the text after a line's last one counts. The exit
 * code is not consulted: with nothing to upgrade winget says "No installed package found matching
 * input criteria." and exits non-zero, which is simply no updates.
 */
using SelveFen.Core.Updates;

namespace SelveFen.Platform.Windows;

public sealed class WingetUpdateSource : IUpdateSource
{
    public async Task<IReadOnlyList<AppUpdate>> CheckAsync(IReadOnlyList<InstalledApp> installed, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installed);
        var run = await ProcessRunner.RunAsync("winget.exe", "upgrade --accept-source-agreements", ct).ConfigureAwait(false);
        return Read(run.Output, installed);
    }

    private static IReadOnlyList<AppUpdate> Read(string output, IReadOnlyList<InstalledApp> installed)
    {
        var updates = new List<AppUpdate>();
        int idAt = -1, availableAt = -1, sourceAt = -1;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            line = line.Substring(line.LastIndexOf('\r') + 1);

            if (line.StartsWith("Name ", StringComparison.Ordinal) && line.Contains(" Available"))
            {
                idAt = line.IndexOf(" Id ", StringComparison.Ordinal) + 1;
                availableAt = line.IndexOf(" Available", StringComparison.Ordinal) + 1;
                sourceAt = line.IndexOf(" Source", StringComparison.Ordinal) + 1;
                continue;
            }

            // Lines before the header, the dashed rule and the closing count never reach the
            // Available column or name no installed app.
            if (idAt <= 0 || line.Length <= availableAt) continue;

            var name = line.Substring(0, idAt).Trim();
            var available = (sourceAt > availableAt && line.Length > sourceAt
                ? line.Substring(availableAt, sourceAt - availableAt)
                : line.Substring(availableAt)).Trim();
            var app = installed.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (app is not null && available.Length > 0)
            {
                updates.Add(new AppUpdate(app, available));
            }
        }

        return updates;
    }
}
