using System;
using System.Windows;
using Velopack;

namespace Kousei;

internal static class App {
  [STAThread]
  public static int Main(string[] arguments) {
    // Update-helper mode runs before Velopack startup and the single-instance mutex; any exception
    // becomes exit code 1.
    if (arguments.Length == 3 && arguments[0] == "--prepare-protected-update" &&
        int.TryParse(arguments[1], out int parent) && parent > 0) {
      try {
        return DesktopUpdate.PrepareProtected(parent, arguments[2]).GetAwaiter().GetResult();
      } catch {
        return 1;
      }
    }
    // Relaunched after a protected update: the updater's process id is handed on, and the usual
    // start waits until that process has exited.
    if (arguments.Length == 2 && arguments[0] == "--resume-after-update" && int.TryParse(arguments[1], out int updater)) {
      try {
        using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(updater);
        process.WaitForExit();
      } catch (ArgumentException) {
        // The updater has already exited.
      }
    }
    VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
    using System.Threading.Mutex mutex = new(true, "Local\\Kousei.Native.Library", out bool created);
    // A second instance in the same user session exits with 0 without opening a window.
    return created ? new Application().Run(new DesktopWindow()) : 0;
  }
}
