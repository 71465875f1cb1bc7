using SelveFen.Core.Updates;

namespace SelveFen.Platform.Windows;

/// <summary>
/// Driver updates offered by the Windows Update Agent, reached late-bound through the
/// Microsoft.Update.Session ProgID as WuaDriverInstaller reaches it. Windows Update carries only
/// signed WHQL drivers. When the agent cannot be reached, SearchAsync throws with a message that
/// says so.
/// </summary>
public sealed class WuaDriverCatalog : IDriverCatalog
{
    public Task<IReadOnlyList<DriverUpdateCandidate>> SearchAsync(CancellationToken ct = default) =>
        Task.Run(Search, ct);

    private static IReadOnlyList<DriverUpdateCandidate> Search()
    {
        dynamic updates;
        try
        {
            var type = Type.GetTypeFromProgID("Microsoft.Update.Session")
                ?? throw new InvalidOperationException("Microsoft.Update.Session is not registered.");
            dynamic session = Activator.CreateInstance(type)
                ?? throw new InvalidOperationException("Microsoft.Update.Session could not be created.");
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic results = searcher.Search("IsInstalled=0 and Type='Driver'");
            updates = results.Updates;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("The Windows Update Agent could not be reached: " + ex.Message, ex);
        }

        var candidates = new List<DriverUpdateCandidate>();
        int count = updates.Count;
        for (int i = 0; i < count; i++)
        {
            dynamic update = updates[i];
            string id = (string)update.Identity.UpdateID ?? string.Empty;
            string model = (string)update.DriverModel ?? string.Empty;
            string hardwareId = (string)update.DriverHardwareID ?? string.Empty;
            DateTime date = (DateTime)update.DriverVerDate;
            candidates.Add(new DriverUpdateCandidate(
                id,
                model,
                new[] { hardwareId },
                CurrentVersion: string.Empty,
                NewVersion: date.ToString("yyyy-MM-dd"),
                IsSigned: true,
                IsWhql: true));
        }
        return candidates;
    }
}
