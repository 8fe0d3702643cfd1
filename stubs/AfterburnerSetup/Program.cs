// Stand-in for the afterburner's setup program, another vendor's, which can't be had here. Run with /S
// it installs as that setup does as far as EvvaTix can see: MSIAfterburner.exe and RTSS.exe (copies of
// itself, carrying its FileVersion) and the InstallLocation of the uninstall entries that record them.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class Program
{
  private static int Main(string[] args)
  {
    // The real setup opens its wizard without /S; the stand-in has none.
    if (Array.IndexOf(args, "/S") < 0) return 1;
    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    Install(Path.Combine(programFiles, "MSI Afterburner"), "MSIAfterburner.exe", "Afterburner");
    Install(Path.Combine(programFiles, "RivaTuner Statistics Server"), "RTSS.exe", "RTSS");
    return 0;
  }

  private static void Install(string folder, string file, string entry)
  {
    folder = Path.GetFullPath(folder);
    Directory.CreateDirectory(folder);
    File.Copy(Assembly.GetEntryAssembly().Location, Path.Combine(folder, file), true);
    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + entry))
      key.SetValue("InstallLocation", folder);
  }
}
