using System.IO;
using Microsoft.Win32;

namespace RalreVexDeployment
{
  /// <summary>
  /// Finds where a component's own setup installed it: the folder its setup records as InstallLocation
  /// in its uninstall entry.
  /// </summary>
  internal static class ComponentPaths
  {
    /// <summary>
    /// Returns the default's file name in the recorded folder, or defaultPath when there is no
    /// entry, the value names no folder, or the key is not "afterburner" or "rtss".
    /// </summary>
    public static string Resolve(string key, string defaultPath)
    {
      string entry = key == "afterburner" ? "Afterburner" : key == "rtss" ? "RTSS" : null;
      if (entry == null) return defaultPath;
      foreach (string root in new[] { @"SOFTWARE\", @"SOFTWARE\WOW6432Node\" })
        using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(root + @"Microsoft\Windows\CurrentVersion\Uninstall\" + entry))
        {
          string folder = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
          if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) return Path.Combine(folder, Path.GetFileName(defaultPath));
        }
      return defaultPath;
    }
  }
}
