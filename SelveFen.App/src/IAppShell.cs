/*
 * Lets screens reach the composed services and report results without depending on the concrete
 * window. CompositionError sits beside the nullable Composition.
 */
using SelveFen.Core.Licensing;

namespace SelveFen.App;

// What the Views need from the window that hosts them: missing-service handling, the
// composed services, and status/error output.
public interface IAppShell
{
    AppComposition? Composition { get; }
    string? CompositionError { get; }
    bool ServicesReady();
    void SetStatus(string message);
    void ShowError(string context, System.Exception ex);
    void ShowLockMessage(FeatureNotLicensedException ex, string? extra = null);
}
