/*
 * Avalonia application class: applies the Fluent theme and, under a classic desktop lifetime,
 * makes AnaPencere the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace GalmeTro.Ajan;

public class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime p)
            p.MainWindow = new AnaPencere();
        base.OnFrameworkInitializationCompleted();
    }
}
