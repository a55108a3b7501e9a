using System.Windows.Forms;

namespace GarteNix;

/// <summary>
/// Application-wide WinForms settings; to take effect, they must run before the first form is
/// created.
/// </summary>
internal static class ApplicationConfiguration {
  public static void Initialize()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
    Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
  }
}
