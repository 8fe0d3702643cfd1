/*
 * Builds a window that lists two installable components and installs the selected ones on a
 * thread-pool thread. One component is unpacked from an embedded package and the other is fetched
 * as a zip archive. The constructor fills Items and Rows in parallel, so index i names the same
 * component in both. ShowStatus reads an item's installed state into its row and decides whether
 * the row stays selectable. InstallClicked collects the selected indexes and hands each to
 * InstallRow, which sends every control change through OnUi so the worker thread never touches
 * controls directly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace EvvaTix
{
  /// <summary>
  /// The installer window: a row per component with its status, the progress bar, INSTALAR and TERMOS.
  /// </summary>
  internal sealed class InstallerForm : Form
  {
    /// <summary>
    /// Colours for normal text, dimmed text, highlights and completed status, shared by the rows,
    /// the status label and the buttons.
    /// </summary>
    private static readonly Color Primary = Color.FromArgb(235, 235, 235);
    private static readonly Color Muted = Color.FromArgb(145, 145, 145);
    private static readonly Color Accent = Color.FromArgb(242, 86, 16);
    private static readonly Color Done = Color.FromArgb(255, 151, 49);
    /// <summary>
    /// Items and Rows are parallel arrays of equal length; both are internal so callers can drive
    /// InstallRow by index without clicking.
    /// </summary>
    internal readonly InstallItem[] Items;
    internal readonly ComponentRow[] Rows;
    private readonly AccentProgressBar progress = new AccentProgressBar();
    private readonly Label status = new Label();
    private readonly FlatButton install;

    public InstallerForm()
    {
      // The first component's default path is under Program Files and the second's under the
      // 32-bit Program Files folder.
      string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
      this.Items = new InstallItem[]
      {
        new InstallItem
        {
          // Download settings come from the application configuration; a missing
          // AfterburnerMinimumBytes converts to 0, which lets any size pass, and a missing hash
          // makes that hash check pass (see Differs).
          Key = "suite",
          Name = "RALREVEX GPU TEST SUITE",
          Detail = "Suíte de testes de GPU da MIDETRO LAB, versão 4.10",
          EstimatedMb = 60,
          Kind = InstallKind.EmbeddedPayload,
          RequiredVersion = EmbeddedSuitePackage.RequiredVersion,
          InstalledPath = Path.Combine(programFiles, "MIDETRO LAB", "RalreVexGpuTestSuite.exe")
        },
        new InstallItem
        {
          Key = "afterburner",
          Name = "MSI AFTERBURNER",
          Detail = "Monitoramento da GPU, com o RivaTuner Statistics Server",
          EstimatedMb = 55,
          Kind = InstallKind.DownloadedSetup,
          InstalledPath = Path.Combine(programFilesX86, "MSI Afterburner", "MSIAfterburner.exe"),
          AdditionalPath = Path.Combine(programFilesX86, "RivaTuner Statistics Server", "RTSS.exe"),
          DownloadUrl = ConfigurationManager.AppSettings["AfterburnerDownloadUrl"],
          Sha256 = ConfigurationManager.AppSettings["AfterburnerSha256"],
          MinimumBytes = Convert.ToInt64(ConfigurationManager.AppSettings["AfterburnerMinimumBytes"]),
          CacheFile = Path.Combine(Path.GetTempPath(), "MSIAfterburnerSetup.zip")
        }
      };
      this.Text = "MIDETRO LAB - Instalador";
      this.BackColor = Color.FromArgb(20, 20, 20);
      this.FormBorderStyle = FormBorderStyle.FixedSingle;
      this.MaximizeBox = false;
      // Each row is 40 pixels tall, and the extra 120 holds the margins, progress bar, status text
      // and buttons; with two items the client height is 80 + 120 = 200.
      this.ClientSize = new Size(1000, 40 * this.Items.Length + 120);
      RoundedPanel panel = new RoundedPanel();
      panel.BackColor = Color.FromArgb(28, 28, 28);
      panel.SetBounds(20, 20, 960, 40 * this.Items.Length);
      this.Rows = new ComponentRow[this.Items.Length];
      for (int i = 0; i < this.Items.Length; i++)
      {
        // Rows are placed relative to the panel, so row i sits at y = 40 * i inside it.
        this.Rows[i] = new ComponentRow(this.Items[i], panel.BackColor, Primary, Muted);
        this.Rows[i].SetBounds(0, 40 * i, 960, 40);
        panel.Controls.Add(this.Rows[i]);
      }
      this.Controls.Add(panel);
      // Everything below the panel is laid out from its bottom edge, so adding items moves the
      // progress bar, status and buttons down.
      int top = panel.Bottom + 20;
      this.progress.SetBounds(20, top, 960, 8);
      this.Controls.Add(this.progress);
      this.status.Text = "Selecione os componentes e clique em INSTALAR.";
      this.status.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
      this.status.ForeColor = Muted;
      this.status.SetBounds(20, top + 28, 620, 44);
      this.Controls.Add(this.status);
      this.AddButton("TERMOS", 660, top + 26, Color.FromArgb(36, 36, 36), delegate { MessageBox.Show(this, InstallerLegalTerms.LoadFullText(), "TERMOS DE USO"); });
      // The INSTALAR button is kept in a field so InstallClicked can disable it and the worker can
      // re-enable it.
      this.install = this.AddButton("INSTALAR", 830, top + 26, Accent, this.InstallClicked);
    }

    /// <summary>
    /// Creates a flat 150 by 36 button at the given position, adds it to the form and wires the
    /// click handler before returning it.
    /// </summary>
    private FlatButton AddButton(string text, int x, int y, Color background, EventHandler click)
    {
      FlatButton button = new FlatButton();
      button.Text = text;
      button.Font = new Font("Bahnschrift SemiBold", 9.0f, FontStyle.Regular);
      button.ForeColor = Color.White;
      button.BackColor = background;
      button.FlatStyle = FlatStyle.Flat;
      button.FlatAppearance.BorderColor = Color.FromArgb(43, 43, 43);
      button.Cursor = Cursors.Hand;
      button.SetBounds(x, y, 150, 36);
      button.Click += click;
      this.Controls.Add(button);
      return button;
    }

    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      // Runs once the window first appears: a complete component is locked, and anything else is
      // preselected and left selectable.
      for (int i = 0; i < this.Items.Length; i++) this.Rows[i].SelectionEnabled = !this.ShowStatus(i);
    }

    private static bool IsComplete(InstallItem item)
    {
      // Complete needs both the version check and the additional file; either one missing leaves
      // the row selectable.
      return item.IsInstalled() && item.HasOptionalFiles();
    }

    /// <summary>
    /// Shows the row's status and selects it unless it is complete, which it returns.
    /// </summary>
    private bool ShowStatus(int index)
    {
      InstallItem item = this.Items[index];
      ComponentRow row = this.Rows[index];
      bool complete = IsComplete(item);
      // Order matters: missing required files wins first, then complete, then files present with a
      // failing version check (showing that version), and otherwise only the additional file is
      // missing.
      if (!item.HasRequiredFiles()) row.SetStatus("NÃO INSTALADO", Muted);
      else if (complete) row.SetStatus("INSTALADO " + item.GetInstalledVersionText(), Done);
      else if (!item.IsInstalled()) row.SetStatus("VERSÃO " + item.GetInstalledVersionText(), Primary);
      else row.SetStatus("INCOMPLETO", Primary);
      // Every incomplete row is selected, so a later INSTALAR click retries or upgrades it.
      row.Selected = !complete;
      return complete;
    }

    private void OnUi(MethodInvoker action)
    {
      // Invoke blocks the worker until the action has run on the UI thread, so status updates
      // appear in the order they were issued.
      if (this.InvokeRequired) this.Invoke(action);
      else action();
    }

    private void InstallClicked(object sender, EventArgs e)
    {
      // The button and all selections are disabled before the worker starts, so a second click or
      // a selection change can't alter work in progress.
      this.install.Enabled = false;
      foreach (ComponentRow row in this.Rows) row.SelectionEnabled = false;
      // The selected indexes are captured on the UI thread before the work is queued.
      int[] selected = Enumerable.Range(0, this.Rows.Length).Where(i => this.Rows[i].Selected).ToArray();
      // The installs run off the UI thread so that the window keeps painting.
      ThreadPool.QueueUserWorkItem(delegate
      {
        // Items install one after another; InstallRow catches its own exceptions, so one failure
        // doesn't stop the rest.
        foreach (int index in selected) this.InstallRow(index);
        this.OnUi(delegate
        {
          this.progress.Value = 100;
          // Selectability is recomputed from each item's new state, so components that just became
          // complete are locked.
          for (int i = 0; i < this.Items.Length; i++) this.Rows[i].SelectionEnabled = !IsComplete(this.Items[i]);
          this.install.Enabled = true;
          SystemSounds.Asterisk.Play();
        });
      });
    }

    /// <summary>
    /// Installs one row's item and shows its new status, or "FALHOU" and the reason.
    /// </summary>
    internal void InstallRow(int index)
    {
      InstallItem item = this.Items[index];
      ComponentRow row = this.Rows[index];
      try
      {
        // The bar resets for each item and advances only while a download runs.
        this.OnUi(delegate { row.SetStatus("INSTALANDO", Accent); this.progress.Value = 0; });
        // For the embedded package, false means nothing was written because the same or a newer
        // version is present; this goes to the status line, not to a failure.
        if (item.Kind == InstallKind.DownloadedSetup) this.DownloadAndRun(item, row);
        else if (!EmbeddedSuitePackage.InstallTo(item.InstalledPath))
          this.OnUi(delegate { this.status.Text = item.Name + ": a mesma versão ou uma mais nova já está instalada."; });
        // The row's final text comes from ShowStatus re-reading the installed files, not from the
        // step's own result.
        this.OnUi(delegate { this.ShowStatus(index); });
      }
      catch (Exception ex)
      {
        // Any exception, including a refused download, a missing .exe entry or a nonzero setup
        // exit code, marks the row FALHOU and shows the message.
        this.OnUi(delegate { row.SetStatus("FALHOU", Accent); this.status.Text = item.Name + ": " + ex.Message; });
      }
    }

    /// <summary>
    /// Downloads the item's zip archive, refuses it when it is too short or its hash differs, then
    /// runs the setup program it holds silently.
    /// </summary>
    private void DownloadAndRun(InstallItem item, ComponentRow row)
    {
      this.OnUi(delegate { row.SetStatus("BAIXANDO", Accent); });
      // A blocking read keeps DownloadWebClient's time limits, which asynchronous requests ignore.
      using (DownloadWebClient client = new DownloadWebClient())
      using (Stream download = client.OpenRead(item.DownloadUrl))
      using (FileStream cache = File.Create(item.CacheFile))
      {
        // Without a Content-Length header the total is 0, so the bar stays at 0 while bytes are
        // still written.
        long total = Convert.ToInt64(client.ResponseHeaders["Content-Length"]);
        byte[] buffer = new byte[81920];
        int read;
        while ((read = download.Read(buffer, 0, buffer.Length)) > 0)
        {
          cache.Write(buffer, 0, read);
          // Progress is measured from the cache file's length; for example, 500,000 bytes written
          // of a 2,000,000-byte total gives 25.
          int percent = total > 0 ? (int)(cache.Length * 100 / total) : 0;
          this.OnUi(delegate { this.progress.Value = percent; });
        }
      }
      // The checks run in order and the first failure decides the message: size, then SHA-256,
      // then SHA-512.
      string refusal = new FileInfo(item.CacheFile).Length < item.MinimumBytes ? "o arquivo baixado é menor que o esperado."
        : Differs(SHA256.Create(), item.Sha256, item.CacheFile) ? "o SHA-256 do arquivo baixado não confere."
        : Differs(SHA512.Create(), item.Sha512, item.CacheFile) ? "o SHA-512 do arquivo baixado não confere." : null;
      if (refusal != null)
      {
        // The refused file is deleted before throwing, so nothing from it is extracted or run.
        File.Delete(item.CacheFile);
        throw new InvalidDataException(refusal);
      }
      string setup;
      using (ZipArchive archive = ZipFile.OpenRead(item.CacheFile))
      {
        // First throws when no entry ends in .exe; only the first match is used, and it is
        // extracted next to the cache file, overwriting any earlier copy.
        ZipArchiveEntry entry = archive.Entries.First(e => e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        setup = Path.Combine(Path.GetDirectoryName(item.CacheFile), entry.Name);
        entry.ExtractToFile(setup, true);
      }
      this.OnUi(delegate { row.SetStatus("INSTALANDO", Accent); });
      // The setup runs with /S and the worker waits for it; a nonzero exit code becomes this row's
      // failure.
      using (Process process = Process.Start(setup, "/S"))
      {
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("o instalador terminou com o código " + process.ExitCode + ".");
      }
    }

    /// <summary>
    /// An empty expected hash never differs. The file's hash is compared as hex in any case.
    /// </summary>
    private static bool Differs(HashAlgorithm algorithm, string expected, string path)
    {
      if (string.IsNullOrEmpty(expected)) return false;
      // The algorithm is disposed here, so each call needs a fresh instance.
      using (algorithm)
      using (Stream stream = File.OpenRead(path))
        return !string.Equals(BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase);
    }
  }
}
