using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SymeVel.App.Services;

namespace SymeVel.App;

public sealed class MainWindow : Window
{
  private readonly MainView _view;
  private bool _closeConfirmed;

  public MainWindow(MainView view)
  {
    _view = view;
    Content = view;
    Title = "SymeVel";
    MinWidth = 640;
    MinHeight = 420;
    AppSettings settings = SymeVelApp.Settings;
    Width = Math.Max(MinWidth, settings.WindowWidth);
    Height = Math.Max(MinHeight, settings.WindowHeight);
    // Fit the window to the current screen: reopening on a handheld must not keep
    // the previous desktop-sized geometry and leave SymeVel clipped.
    Opened += (_, _) => AdaptToScreen();
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    if (settings.WindowMaximized) WindowState = WindowState.Maximized;
    try
    {
      // Both the taskbar and the title bar use the one app logo as the window icon.
      using var logo = AssetLoader.Open(new Uri("avares://SymeVel.App/Assets/logo.png"));
      Icon = new WindowIcon(new Bitmap(logo));
    }
    catch { /* no icon is fine */ }
    view.TitleChanged += (_, t) => Title = t;
    view.QuitRequested += (_, _) => { _closeConfirmed = true; Close(); };
  }

  protected override async void OnClosing(WindowClosingEventArgs e)
  {
    base.OnClosing(e);
    if (_closeConfirmed)
    {
      // Remember the user's last size for the next launch.
      SavePlacement();
      return;
    }
    e.Cancel = true;
    if (await _view.ConfirmDiscardAsync())
    {
      _closeConfirmed = true;
      SavePlacement();
      Close();
    }
  }

  private void SavePlacement()
  {
    AppSettings settings = SymeVelApp.Settings;
    settings.WindowMaximized = WindowState == WindowState.Maximized;
    if (WindowState == WindowState.Normal)
    {
      settings.WindowWidth = Bounds.Width;
      settings.WindowHeight = Bounds.Height;
    }
    settings.Save();
  }

  private void AdaptToScreen()
  {
    Screen? screen = Screens?.ScreenFromWindow(this);
    if (screen == null) return;
    Rect work = screen.WorkingArea.ToRect(screen.Scaling);
    // Never ask for more than the screen offers; the content scrolls beyond it.
    if (Width <= work.Width && Height <= work.Height) return;
    Width = Math.Max(MinWidth, Math.Min(Width, work.Width - 20));
    Height = Math.Max(MinHeight, Math.Min(Height, work.Height - 20));
    Position = new PixelPoint(
        screen.WorkingArea.X + (int)((work.Width - Width) / 2 * screen.Scaling),
        screen.WorkingArea.Y + (int)((work.Height - Height) / 2 * screen.Scaling));
  }
}
