/*
 * Tests the installer's self-test mode, how InstallItem resolves paths and versions, and
 * InstallRow for both components, creating the window without showing it. The constructor gives
 * each test a private folder as the working directory. Dispose restores the working directory,
 * deletes that folder and removes the Afterburner and RTSS uninstall entries from the
 * local-machine registry. The download test serves a zip from a loopback HTTP listener, so
 * InstallRow runs its whole download, check, extract and run path against local files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

namespace EvvaTix.Tests
{
  /// <summary>
  /// Each test works in its own folder, made the working folder so that what the stand-in setup
  /// writes under Mono's empty ProgramFilesX86 lands there; Dispose removes it and the uninstall entries.
  /// </summary>
  public sealed class InstallerTests : IDisposable
  {
    /// <summary>
    /// Registry path under HKEY_LOCAL_MACHINE where the tests write and delete their uninstall
    /// entries.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    /// <summary>
    /// Reference executables are read from the folder that holds the test assembly.
    /// </summary>
    private static readonly string Here = Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location);
    private readonly string folder = Path.Combine(Path.GetTempPath(), "EvvaTix-Tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The working directory at construction time, restored in Dispose before the test folder is
    /// deleted.
    /// </summary>
    private readonly string workingFolder = Environment.CurrentDirectory;

    public InstallerTests()
    {
      Directory.CreateDirectory(this.folder);
      Environment.CurrentDirectory = this.folder;
    }

    public void Dispose()
    {
      Environment.CurrentDirectory = this.workingFolder;
      // Passing false means no exception when an entry is absent, so tests that never register
      // anything still clean up.
      Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "Afterburner", false);
      Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "RTSS", false);
      Directory.Delete(this.folder, true);
    }

    private static string StatusOf(ComponentRow row)
    {
      // Reads the status as the text of the row's last child control.
      return row.Controls[row.Controls.Count - 1].Text;
    }

    private void Register(string entry, string location)
    {
      // Creates the folder the entry points to, then records it as the entry's InstallLocation.
      Directory.CreateDirectory(location);
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall + entry))
        key.SetValue("InstallLocation", location);
    }

    [Theory]
    [InlineData("MIDETROSuite.exe", 0, "PAYLOAD OK | suite 4.10.0")]
    [InlineData("AfterburnerSetup.exe", 1, "INSTALLER SELF-TEST: Embedded payload equals released suite byte-for-byte")]
    public void SelfTestComparesPayloadWithReference(string reference, int exitCode, string output)
    {
      // Runs the built EvvaTix.exe with --self-test and a quoted reference path, then checks its
      // standard output and exit code.
      ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Here, "EvvaTix.exe"), "--self-test \"" + Path.Combine(Here, reference) + "\"");
      start.UseShellExecute = false;
      start.RedirectStandardOutput = true;
      using (Process process = Process.Start(start))
      {
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Contains(output, text);
        Assert.Equal(exitCode, process.ExitCode);
      }
    }

    [Fact]
    public void InstallItemResolvesPathsThroughUninstallEntries()
    {
      // The default path is relative and points nowhere, so any change to InstalledPath comes from
      // the registry.
      string defaultPath = Path.Combine("nowhere", "MSIAfterburner.exe");
      InstallItem afterburner = new InstallItem { Key = "afterburner", InstalledPath = defaultPath, AdditionalPath = Path.Combine("nowhere", "RTSS.exe") };
      Assert.Equal(defaultPath, afterburner.InstalledPath);
      string rtss = Path.Combine(this.folder, "rtss");
      this.Register("Afterburner", rtss);
      File.WriteAllText(Path.Combine(rtss, "RTSS.exe"), "");
      // Once the Afterburner entry exists, InstalledPath becomes its InstallLocation folder plus
      // the default file name.
      Assert.Equal(Path.Combine(rtss, "MSIAfterburner.exe"), afterburner.InstalledPath);
      // An item keyed suite ignores the uninstall entries and keeps its default path.
      Assert.Equal(defaultPath, new InstallItem { Key = "suite", InstalledPath = defaultPath }.InstalledPath);
      // The additional file is found through the "RTSS" entry only.
      Assert.False(afterburner.HasOptionalFiles());
      this.Register("RTSS", rtss);
      Assert.True(afterburner.HasOptionalFiles());
    }

    [Fact]
    public void InstallItemComparesInstalledVersion()
    {
      InstallItem item = new InstallItem { Key = "suite", InstalledPath = Path.Combine(this.folder, "missing.exe"), RequiredVersion = EmbeddedSuitePackage.RequiredVersion };
      Assert.False(item.IsInstalled());
      // A file reporting version 4.6 fails the required-version check but still shows its version;
      // a file with no version information shows ANTIGA.
      item.InstalledPath = Path.Combine(Here, "AfterburnerSetup.exe");
      Assert.False(item.IsInstalled());
      Assert.Equal("4.6", item.GetInstalledVersionText());
      item.InstalledPath = Path.Combine(Here, "MIDETROSuite.exe");
      Assert.True(item.IsInstalled());
      item.InstalledPath = Path.Combine(this.folder, "unreadable.exe");
      File.WriteAllText(item.InstalledPath, "no version");
      Assert.False(item.IsInstalled());
      Assert.Equal("ANTIGA", item.GetInstalledVersionText());
    }

    [Fact]
    public void WindowInstallsSuite()
    {
      using (InstallerForm form = new InstallerForm())
      {
        // Points the suite at the test folder, so the install writes there.
        form.Items[0].InstalledPath = Path.Combine(this.folder, "MIDETRO LAB", "RalreVexGpuTestSuite.exe");
        form.InstallRow(0);
        Assert.Equal("INSTALADO 4.10", StatusOf(form.Rows[0]));
      }
    }

    [Theory]
    [InlineData(false, 0, "INSTALADO 4.6")]
    [InlineData(true, 0, "FALHOU")]
    [InlineData(false, 1000000, "FALHOU")]
    public void WindowDownloadsAndRunsSetup(bool wrongSha256, long minimumBytes, string expected)
    {
      string zip = Path.Combine(this.folder, "served.zip");
      using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        archive.CreateEntryFromFile(Path.Combine(Here, "AfterburnerSetup.exe"), "AfterburnerSetup.exe");
      byte[] bytes = File.ReadAllBytes(zip);
      // Binding to port 0 and then stopping finds a free port for the HTTP listener.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
      probe.Stop();
      using (HttpListener listener = new HttpListener())
      using (InstallerForm form = new InstallerForm())
      {
        listener.Prefixes.Add(url);
        listener.Start();
        // Answers one request, sending the archive gzip-compressed with a matching
        // Content-Encoding header.
        listener.BeginGetContext(delegate(IAsyncResult result)
        {
          HttpListenerContext context = listener.EndGetContext(result);
          context.Response.AddHeader("Content-Encoding", "gzip");
          using (GZipStream gzip = new GZipStream(context.Response.OutputStream, CompressionMode.Compress))
            gzip.Write(bytes, 0, bytes.Length);
        }, null);
        InstallItem item = form.Items[1];
        item.DownloadUrl = url + "MSIAfterburnerSetup.zip";
        item.CacheFile = Path.Combine(this.folder, "MSIAfterburnerSetup.zip");
        // The correct hash is lowercase hex; for the wrong-hash case each dash becomes 0, giving
        // 95 characters, which never match a 64-character digest.
        item.Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", wrongSha256 ? "0" : "").ToLowerInvariant();
        item.MinimumBytes = minimumBytes;
        form.InstallRow(1);
        Assert.Equal(expected, StatusOf(form.Rows[1]));
        // A refused download is deleted and nothing is run.
        Assert.Equal(expected != "FALHOU", File.Exists(item.CacheFile));
        // The Afterburner uninstall entry exists only when the downloaded setup actually ran.
        Assert.Equal(expected != "FALHOU", Registry.LocalMachine.OpenSubKey(Uninstall + "Afterburner") != null);
      }
    }
  }
}
