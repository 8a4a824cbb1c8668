using System;
using System.IO;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace NorleTec;

/// <summary>The shell's application: opens the main window where it was last left.</summary>
internal sealed class App : Application
{
    // Referenced here so the main window lives as long as the application.
    private Window? _window;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new Window { Title = "NorleTec" };
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "NorleTec", "WindowPlacement.json");
        WindowPlacement.Attach(_window, path, new SizeInt32(1024, 768));
        _window.Activate();
    }
}
