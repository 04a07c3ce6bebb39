/*
 * Builds a fixed-width window that reports a startup failure with the given message and a support
 * line, then offers help, uninstall and quit buttons. The constructor does all of the layout and
 * the height follows the content, so the window is complete once it is created.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace Drasalix.App;

/// <summary>
/// Tells the user that the program cannot start, with the message given, a support
/// address and buttons for help, uninstalling and quitting.
/// </summary>
public sealed class DamagedInstallWindow : Window
{
    public DamagedInstallWindow(string message)
    {
        Title = "DrasaLix";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Icon load failures are swallowed so a missing or unreadable asset can't stop the error
        // itself from being shown.
        try
        {
            Icon = new WindowIcon(AssetLoader.Open(
                new Uri("avares://Drasalix/Assets/drasalix.png")));
        }
        catch (Exception) { }

        // IsDefault lets Enter trigger Quit, which closes this window.
        Button Quit = new Button
        {
            Classes = { "std", "accent" },
            Content = "Quit",
            MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };
        Quit.Click += (_, _) => Close();

        StackPanel panel = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = "DrasaLix cannot start",
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = "Questions: " + AboutInfo.SupportEmail,
                    Foreground = Brushes.Gray
                },
                new DockPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            // This row docks to the left by default. Quit, as the DockPanel's last
                            // child, fills the remaining space, and its right alignment puts it at
                            // the far edge.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                LockedExtras.HelpButton(this),
                                LockedExtras.UninstallButton(this)
                            }
                        },
                        Quit
                    }
                }
            }
        };

        Content = panel;
    }
}
