/*
 * Installs one driver update through the Windows Update Agent COM API and reports the outcome as a
 * bool instead of throwing. InstallAsync runs the blocking Install on the thread pool. Install
 * opens a session, searches not-yet-installed drivers for the candidate's update ID, accepts the
 * EULA if needed, then downloads and installs a one-item collection. A step that does not succeed
 * ends the attempt with false.
 */
using SelveFen.Core.Updates;

namespace SelveFen.Platform.Windows;

/// <summary>
/// Driver updates via the Windows Update Agent. Search/download/install go
/// through the Microsoft.Update.Session ProgID, driven late-bound from the .NET host layer.
/// Rollback is not supported: WUA provides no clean uninstall.
/// </summary>
public sealed class WuaDriverInstaller : IDriverInstaller
{
    private const int OperationResultSucceeded = 2; // OperationResultCode.orcSucceeded

    public Task<bool> InstallAsync(DriverUpdateCandidate candidate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The token only stops the task from starting; once Install runs, it is not checked.
        return Task.Run(() => Install(candidate), ct);
    }

    // No clean per-update uninstall via WUA.
    public Task<bool> RollbackAsync(DriverUpdateCandidate candidate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return Task.FromResult(false);
    }

    private static bool Install(DriverUpdateCandidate candidate)
    {
        try
        {
            var type = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (type is null) return false;
            dynamic? session = Activator.CreateInstance(type);
            if (session is null) return false;

            dynamic searcher = session.CreateUpdateSearcher();
            // An already-installed candidate is excluded here, so it ends as false.
            dynamic results = searcher.Search("IsInstalled=0 and Type='Driver'");
            dynamic updates = results.Updates;
            int count = updates.Count;

            dynamic? match = null;
            for (int i = 0; i < count; i++)
            {
                dynamic update = updates[i];
                string id;
                // Updates whose identity cannot be read are skipped rather than aborting the
                // search.
                try { id = (string)update.Identity.UpdateID ?? string.Empty; }
                catch { continue; }
                if (string.Equals(id, candidate.UpdateId, StringComparison.OrdinalIgnoreCase))
                {
                    match = update;
                    break;
                }
            }
            if (match is null) return false;

            // Accept the EULA if it wasn't already accepted (driver updates commonly require it).
            dynamic payload = session.CreateUpdateCollection();
            // The same one-item collection is used for both download and install, so both act on
            // exactly this update.
            payload.Add(match);
            try { if (!(bool)match.EulaAccepted) match.AcceptEula(); } catch { return false; }

            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = payload;
            dynamic downloadResult = downloader.Download();
            // Any code other than plain success stops the attempt before installing.
            if ((int)downloadResult.ResultCode != OperationResultSucceeded) return false;

            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = payload;
            dynamic installResult = installer.Install();
            return (int)installResult.ResultCode == OperationResultSucceeded;
        }
        catch
        {
            // COM failures and late-binding errors also end up here.
            return false;
        }
    }
}
