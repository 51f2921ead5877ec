/*
 * Builds icon paths under the app's Assets folder and loads window and tray icons sized for a
 * given DPI.
 */
using System.Drawing;

namespace Drametor.Jp.Desktop;

static class Branding
{
  public static string IconPath =>
    Path.Combine(AppContext.BaseDirectory, "Assets", "drametor-v135.ico");
  public static string ShellIconPath =>
    Path.Combine(AppContext.BaseDirectory, "Assets", "drametor-shell-diagonal-v184.ico");
  public static string NotificationIconPath =>
    Path.Combine(AppContext.BaseDirectory, "Assets", "drametor-notification-v136.png");

  public static Icon WindowIcon(int dpi) => LoadIcon(ShellIconPath, 24, dpi);
  public static Icon TrayIcon(int dpi) => LoadIcon(IconPath, 16, dpi);

  private static Icon LoadIcon(string path, int logicalSize, int dpi)
  {
    // Scales the logical size from 96 DPI and clamps it to 16–256 pixels, so 24 at 144 DPI gives
    // 36.
    var px = Math.Clamp((int)Math.Round(logicalSize * dpi / 96d), 16, 256);
    return new Icon(path, px, px);
  }
}
