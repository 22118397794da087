// Stand-in: the settings page is completed by the issue for the Recorder tab.
using System;
using System.Windows;

namespace tabletka.Modules.Backdrop;

public sealed class BackdropSettingsWindow : Window
{
    private readonly BackdropConfig _cfg;
    private readonly Action<bool> _applyChanges;

    /// <param name="applyChanges">Called after a change; true when the window size changed too.</param>
    public BackdropSettingsWindow(BackdropConfig cfg, Action<bool> applyChanges)
    {
        _cfg = cfg;
        _applyChanges = applyChanges;
        Width = 360;
        Height = 240;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
}
