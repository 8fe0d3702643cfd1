/*
 * Installs a suite executable embedded in this installer and describes further components that are
 * downloaded or already on disk. InstallItem decides whether a component counts as present from
 * file existence and file version. EmbeddedSuitePackage copies the embedded suite through a
 * verified staging file and keeps any replaced file as a backup. Main either runs a self-test of
 * that install and upgrade path in a throwaway folder or opens the installer window. The control
 * classes draw the dark, orange-accented look of that window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net;
using System.Security.Cryptography;
using System.Reflection;
using System.Windows.Forms;
using RalreVexDeployment;

namespace EvvaTix
{
  internal sealed class DownloadWebClient : WebClient
  {
    /// <summary>
    /// Every request gets a 30 second timeout; HTTP requests also get a 30 second read/write
    /// timeout and accept gzip or deflate bodies, which are decompressed transparently.
    /// </summary>
    protected override WebRequest GetWebRequest(Uri address)
    {
      WebRequest request = base.GetWebRequest(address);
      request.Timeout = 30000;
      HttpWebRequest httpRequest = request as HttpWebRequest;
      if (httpRequest != null)
      {
        httpRequest.ReadWriteTimeout = 30000;
        httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      }
      return request;
    }
  }
  internal sealed class InstallItem
  {
    public string Key;
    public string Name;
    public string Detail;
    private string defaultInstalledPath;
    public string AdditionalPath;
    public string DownloadUrl;
    public string CacheFile;
    public string Sha256;
    public string Sha512;
    public int EstimatedMb;
    public long MinimumBytes;
    public InstallKind Kind;
    public Version RequiredVersion;
    /// <summary>
    /// Only the "suite" item uses the stored path as is; every other key passes it through
    /// ComponentPaths.Resolve together with its key.
    /// </summary>
    public string InstalledPath { get { return Key == "suite" ? defaultInstalledPath : ComponentPaths.Resolve(Key, defaultInstalledPath); } set { defaultInstalledPath = value; } }

    /// <summary>
    /// A component counts as installed when its file exists and, if a RequiredVersion is set, its
    /// file version is at least that; without a readable version a required version always fails.
    /// </summary>
    public bool IsInstalled()
    {
      if (!HasRequiredFiles()) return false;
      if (RequiredVersion == null) return true;
      Version installed = GetInstalledVersion();
      return installed != null && installed.CompareTo(RequiredVersion) >= 0;
    }
    public bool HasRequiredFiles()
    {
      if (!File.Exists(InstalledPath)) return false;
      return true;
    }
    public bool HasOptionalFiles()
    {
      // An item without an additional path is never held back by it; for "afterburner" the extra
      // file is resolved under the "rtss" key.
      if (string.IsNullOrWhiteSpace(AdditionalPath)) return true;
      return File.Exists(Key == "afterburner" ? ComponentPaths.Resolve("rtss", AdditionalPath) : AdditionalPath);
    }
    public Version GetInstalledVersion()
    {
      // Returns null when the file is missing, has no parsable FileVersion, or reading version
      // info throws.
      if (!File.Exists(InstalledPath)) return null;
      try
      {
        string version = FileVersionInfo.GetVersionInfo(InstalledPath).FileVersion;
        Version parsed;
        return Version.TryParse(version, out parsed) ? parsed : null;
      }
      catch { return null; }
    }
    public string GetInstalledVersionText()
    {
      Version version = GetInstalledVersion();
      return version == null ? "ANTIGA" : version.ToString(2);
    }
  }
  internal sealed class ComponentRow : Panel
  {
    private readonly CheckBox selector;
    private readonly Label status;

    /// <summary>
    /// Lays out one fixed-position row: checkbox, name, detail, estimated size and status, left to
    /// right; the checkbox starts checked.
    /// </summary>
    public ComponentRow(InstallItem item, Color background, Color primary, Color muted)
    {
      this.BackColor = background;
      this.selector = new CheckBox();
      this.selector.Checked = true;
      this.selector.Location = new Point(12, 9);
      this.selector.Size = new Size(22, 22);
      this.selector.BackColor = Color.Transparent;
      this.Controls.Add(this.selector);
      Label name = new Label();
      name.Text = item.Name;
      name.Font = new Font("Bahnschrift SemiBold", 8.7f, FontStyle.Regular);
      name.ForeColor = primary;
      name.BackColor = Color.Transparent;
      name.Location = new Point(42, 7);
      name.Size = new Size(230, 24);
      this.Controls.Add(name);
      Label detail = new Label();
      detail.Text = item.Detail;
      detail.Font = new Font("Segoe UI", 8.0f, FontStyle.Regular);
      detail.ForeColor = muted;
      detail.BackColor = Color.Transparent;
      detail.Location = new Point(285, 8);
      detail.Size = new Size(390, 22);
      this.Controls.Add(detail);
      Label size = new Label();
      // A size of 0 or less leaves the column blank instead of showing "~0 MB".
      size.Text = item.EstimatedMb > 0 ? "~" + item.EstimatedMb + " MB" : "";
      size.Font = new Font("Segoe UI", 8.0f, FontStyle.Regular);
      size.ForeColor = muted;
      size.BackColor = Color.Transparent;
      size.Location = new Point(680, 8);
      size.Size = new Size(100, 22);
      size.TextAlign = ContentAlignment.TopRight;
      this.Controls.Add(size);
      this.status = new Label();
      // Shows "VERIFICANDO" until SetStatus replaces the text and color.
      this.status.Text = "VERIFICANDO";
      this.status.Font = new Font("Bahnschrift SemiBold", 8.0f, FontStyle.Regular);
      this.status.ForeColor = muted;
      this.status.BackColor = Color.Transparent;
      this.status.Location = new Point(790, 8);
      this.status.Size = new Size(150, 22);
      this.status.TextAlign = ContentAlignment.TopRight;
      this.Controls.Add(this.status);
    }

    public bool Selected { get { return this.selector.Checked; } set { this.selector.Checked = value; } }
    public bool SelectionEnabled { set { this.selector.Enabled = value; } }
    public void SetStatus(string value, Color color)
    {
      this.status.Text = value;
      this.status.ForeColor = color;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      using (Pen border = new Pen(Color.FromArgb(43, 43, 43)))
      {
        // Draws only a one-pixel separator along the bottom edge, so stacked rows read as a list.
        e.Graphics.DrawLine(border, 0, Height - 1, Width, Height - 1);
      }
    }
  }
  internal sealed class RoundedPanel : Panel
  {
    public int CornerRadius { get; set; }
    public Color BorderColor { get; set; }

    public RoundedPanel()
    {
      CornerRadius = 12;
      BorderColor = Color.FromArgb(43, 43, 43);
      SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnResize(EventArgs eventargs)
    {
      base.OnResize(eventargs);
      if (Width <= 0 || Height <= 0) return;
      // Setting Region clips the panel and its children to the rounded shape; it is rebuilt on
      // each resize so the corners follow the new size.
      using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRectangle(new Rectangle(0, 0, Width, Height), CornerRadius))
        Region = new Region(path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      if (Width < 3 || Height < 3) return;
      e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      // The border path is one pixel smaller than the region, with a radius one less, so the
      // stroke lands inside the clipped area instead of being cut off.
      using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRectangle(new Rectangle(0, 0, Width - 1, Height - 1), Math.Max(1, CornerRadius - 1)))
      using (Pen pen = new Pen(BorderColor, 1.0f))
        e.Graphics.DrawPath(pen, path);
    }

    private static System.Drawing.Drawing2D.GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
      // Traces four quarter arcs clockwise from the top-left corner; with radius 12 each arc sits
      // in a 24 by 24 box at its corner, and CloseFigure adds the straight edges between them.
      int diameter = radius * 2;
      System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
      path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180.0f, 90.0f);
      path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270.0f, 90.0f);
      path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0.0f, 90.0f);
      path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90.0f, 90.0f);
      path.CloseFigure();
      return path;
    }
  }
  internal sealed class FlatButton : Button
  {
    protected override void OnEnabledChanged(EventArgs e)
    {
      base.OnEnabledChanged(e);
      // The hand cursor appears only while the button can be clicked, and Invalidate forces the
      // disabled look below to be drawn at once.
      Cursor = Enabled ? Cursors.Hand : Cursors.Default;
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // Enabled buttons keep the standard flat rendering; disabled ones are repainted over it with
      // their own background, border and a fixed grey text, and NoPrefix keeps an ampersand
      // literal.
      if (Enabled) return;
      using (SolidBrush backgroundBrush = new SolidBrush(BackColor))
        e.Graphics.FillRectangle(backgroundBrush, ClientRectangle);
      using (Pen borderPen = new Pen(FlatAppearance.BorderColor))
        e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
        Color.FromArgb(145, 145, 145),
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
  }
  internal sealed class AccentProgressBar : Control
  {
    public AccentProgressBar()
    {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.FromArgb(36, 36, 36);
    }

    private int currentValue;

    public int Value
    {
      get { return currentValue; }
      set
      {
        // Values are clamped to 0..100, so 150 is stored as 100 and -5 as 0.
        currentValue = Math.Max(0, Math.Min(100, value));
        Invalidate();
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      using (SolidBrush backgroundBrush = new SolidBrush(BackColor))
        e.Graphics.FillRectangle(backgroundBrush, ClientRectangle);
      // The filled width is proportional to the value: at 45 on a 300 pixel wide bar it is 135
      // pixels; at 0 nothing is drawn, which also avoids building a gradient brush over an empty
      // rectangle.
      int width = (int)(ClientSize.Width * (currentValue / 100.0));
      if (width > 0)
      {
        using (System.Drawing.Drawing2D.LinearGradientBrush indicatorBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
          new Rectangle(0, 0, Math.Max(1, width), Height),
          Color.FromArgb(242, 86, 16),
          Color.FromArgb(255, 151, 49),
          System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
          e.Graphics.FillRectangle(indicatorBrush, 0, 0, width, Height);
      }
    }
  }
  internal static class EmbeddedSuitePackage
  {
    /// <summary>
    /// Version the embedded suite must carry; installs and checks compare against it.
    /// </summary>
    internal static readonly Version RequiredVersion = new Version(4, 10, 0, 0);

    internal static Version ReadVersion(string path)
    {
      if (!File.Exists(path)) return null;
      Version version;
      return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version) ? version : null;
    }

    internal static bool NeedsInstall(Version installed)
    {
      return installed == null || installed < RequiredVersion;
    }

    private static string Hash(Stream stream)
    {
      using (SHA256 sha = SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(stream));
    }

    internal static string HashFile(string path)
    {
      using (Stream stream = File.OpenRead(path)) return Hash(stream);
    }

    internal static bool InstallTo(string destination)
    {
      destination = Path.GetFullPath(destination);
      if (!NeedsInstall(ReadVersion(destination))) return false;

      string directory = Path.GetDirectoryName(destination);
      Directory.CreateDirectory(directory);
      // The random staging name in the destination folder keeps concurrent runs apart, and
      // CreateNew refuses to overwrite any existing file.
      string staging = Path.Combine(directory, "MIDETROSuite-staging-" + Guid.NewGuid().ToString("N") + ".exe");
      string expected;
      try
      {
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("MIDETROSuite.exe"))
        {
          if (payload == null) throw new InvalidOperationException("Suíte ausente no instalador.");
          expected = Hash(payload);
          // The stream is rewound after hashing so the copy starts from the first byte.
          payload.Position = 0;
          using (FileStream output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            payload.CopyTo(output);
        }
        // The staged file must report exactly the required version and hash the same as the
        // embedded resource before it may replace anything.
        if (ReadVersion(staging) != RequiredVersion || HashFile(staging) != expected)
          throw new InvalidOperationException("A suíte incorporada não corresponde à versão 4.10.0 esperada.");
        // The destination is checked again just before replacing it, in case a suitable version
        // appeared there while staging ran.
        if (!NeedsInstall(ReadVersion(destination))) return false;
        if (File.Exists(destination))
        {
          string backup = destination + ".backup-" + Guid.NewGuid().ToString("N");
          // File.Replace swaps the staged file in and keeps the previous executable under a unique
          // backup name; with no existing file the staged file is simply moved.
          File.Replace(staging, destination, backup);
        }
        else File.Move(staging, destination);
        return true;
      }
      finally
      {
        // After a successful Replace or Move the staging file no longer exists, so this only
        // removes it when an earlier step threw.
        if (File.Exists(staging)) File.Delete(staging);
      }
    }

    internal static string CreateTestDirectory()
    {
      // Test folders live in InstallerTests beside the running executable, each named with the
      // fixed prefix and a 32-character GUID.
      string root = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "InstallerTests");
      string directory = Path.Combine(root, "MIDETRO-Installer-Test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(directory);
      return directory;
    }

    internal static void RemoveTestDirectory(string path)
    {
      string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "InstallerTests"));
      string safeRoot = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string target = Path.GetFullPath(path);
      // Deletion proceeds only for a direct child of the InstallerTests root whose name is the
      // prefix plus exactly 32 characters, the length of a GUID in "N" format; any other path
      // throws before the recursive delete.
      if (!target.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase) ||
          Path.GetDirectoryName(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar != safeRoot ||
          !Path.GetFileName(target).StartsWith("MIDETRO-Installer-Test-", StringComparison.Ordinal) ||
          Path.GetFileName(target).Length != "MIDETRO-Installer-Test-".Length + 32)
        throw new InvalidOperationException("Unexpected test cleanup target.");
      Directory.Delete(target, true);
    }

    internal static void Require(bool result, string message)
    {
      if (!result) throw new InvalidOperationException("INSTALLER SELF-TEST: " + message);
    }

    internal static void Verify(string reference)
    {
      string directory = CreateTestDirectory();
      try
      {
        // The destination folder name contains spaces so the install is exercised with such a
        // path.
        string destination = Path.Combine(directory, "path with spaces", "RalreVexGpuTestSuite.exe");
        Require(InstallTo(destination), "Fresh isolated installation");
        Require(ReadVersion(destination) == RequiredVersion, "Embedded payload version 4.10.0");
        if (!String.IsNullOrEmpty(reference))
          Require(HashFile(destination) == HashFile(reference), "Embedded payload equals released suite byte-for-byte");
        // A second install over the same version must report no work.
        Require(!InstallTo(destination), "Same version not overwritten");
        Require(NeedsInstall(new Version(4, 9, 1, 0)) && !NeedsInstall(new Version(4, 10, 1, 0)), "Upgrade older, never downgrade newer");

        // Exercise the update path in isolation without touching a real installation.
        File.Copy(Application.ExecutablePath, destination, true);
        // Because the running installer's own executable was copied over the destination, the next
        // InstallTo passes only if that file's version reads as older than 4.10.0 or cannot be
        // read.
        string oldHash = HashFile(destination);
        string preservedReport = Path.Combine(Path.GetDirectoryName(destination), "existing-report.html");
        File.WriteAllText(preservedReport, "existing report fixture");
        Require(InstallTo(destination), "Upgrade isolated older file");
        string[] backups = Directory.GetFiles(Path.GetDirectoryName(destination), "RalreVexGpuTestSuite.exe.backup-*");
        // Exactly one backup must exist and match the replaced file byte for byte.
        Require(backups.Length == 1 && HashFile(backups[0]) == oldHash, "Previous executable preserved byte-for-byte");
        Require(File.ReadAllText(preservedReport) == "existing report fixture", "Existing report untouched");
        Require(Directory.GetFiles(Path.GetDirectoryName(destination), "MIDETROSuite-staging-*").Length == 0, "No staging file left behind");
        using (Stream readme = Assembly.GetExecutingAssembly().GetManifestResourceStream("MIDETROReadme.txt"))
        using (StreamReader reader = new StreamReader(readme))
        {
          string text = reader.ReadToEnd();
          // The embedded readme must name version 4.10.0 and the update endpoint path.
          Require(text.Contains("4.10.0") && text.Contains("/wp-json/midetro-lab/v1/test-suite/latest"), "Payload readme describes update-enabled suite");
        }
        Require(InstallerLegalTerms.LoadFullText().Contains("O aplicativo consulta periodicamente o site MIDETRO LAB"), "Updated terms embedded");
      }
      finally { RemoveTestDirectory(directory); }
      // Printed only when every check passed; any failed Require throws, cleanup still runs, and
      // Main prints the message and returns 1.
      Console.WriteLine("PAYLOAD OK | suite 4.10.0 | exact release bytes | isolated install/upgrade | previous backup | no downgrade | reports preserved | current readme/terms");
    }
  }
  /// <summary>
  /// How a component is installed: copied from the payload embedded in this installer, or by a setup
  /// program downloaded in a zip archive and run silently.
  /// </summary>
  internal enum InstallKind
  {
    EmbeddedPayload,
    DownloadedSetup
  }
  internal static class Program
  {
    /// <summary>
    /// "--self-test [reference.exe]" verifies the payload and exits 0, or prints why not and exits 1.
    /// With no arguments the installer window opens.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
      // The reference executable path is optional; without it the byte-for-byte comparison with a
      // released suite is skipped.
      if (args.Length > 0 && args[0] == "--self-test")
      {
        try
        {
          EmbeddedSuitePackage.Verify(args.Length > 1 ? args[1] : null);
          return 0;
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex.Message);
          return 1;
        }
      }
      Application.EnableVisualStyles();
      Application.Run(new InstallerForm());
      return 0;
    }
  }
}
