using System.Threading.Tasks;
using System.Windows;
using App.Services;

namespace tabletka.Services;

// The window-facing part of UpdateHelper; UpdateHelper.cs (the log) stays free of WPF.
public static partial class UpdateHelper
{
    /// <summary>
    /// The "diagnostics" items and the modules tab: one whole update pass (check, ask, download
    /// with progress, install), which is UpdateManager2.UpdateAsync. Its dialogs have no owner.
    /// </summary>
    public static Task CheckForUpdateAsync(Window? owner) => UpdateManager2.UpdateAsync();

    /// <summary>The version badge: starts the same pass without waiting for it.</summary>
    public static void ShowUpdateDialog(Window owner) => _ = CheckForUpdateAsync(owner);
}
