/*
 * Declares one parameterless activation hook, OnActivated, that returns nothing.
 */
namespace SelveFen.App.Views;

// A contract for screen UserControls, so the app shell can switch to one screen and
// refresh it without naming each screen's concrete type.
public interface IScreenView
{
    void OnActivated();
}
