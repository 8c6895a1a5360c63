/*
 * Shows the launcher's main window. It asks LauncherService for a snapshot of catalog, game and
 * Workshop status, renders it as labels, a progress bar and a list of pending items, and turns
 * button clicks into Steam links, memory setup or a diagnostics package. The latest snapshot is
 * kept in state, which the click handlers read, so handlers that need it return early before the
 * first refresh succeeds. Each refresh cancels the previous one through a shared
 * CancellationTokenSource, and closing the form cancels the one in flight. Every external open
 * goes through SafeOpen, so a failure becomes a logged message box.
 */
using System.Diagnostics;

namespace EvleTor.Windows;

public class Form1 : Form
{
    private readonly LauncherService service = new();
    private readonly System.ComponentModel.IContainer components = new System.ComponentModel.Container();
    /// <summary>
    /// Most recent snapshot from InspectAsync; null until the first refresh succeeds, and left
    /// unchanged when a refresh fails.
    /// </summary>
    private LauncherState? state;
    /// <summary>
    /// Token source of the latest refresh; it is cancelled when another refresh starts or the form
    /// closes.
    /// </summary>
    private CancellationTokenSource? refreshCancellation;

    private Label lblOverall = null!;
    private Label lblCatalog = null!;
    private Label lblGame = null!;
    private Label lblServer = null!;
    private Label lblMods = null!;
    private Label lblMessage = null!;
    private ProgressBar progressMods = null!;
    private ProgressBar progressBusy = null!;
    private ListBox listMissing = null!;
    private Button btnRefresh = null!;
    private Button btnCopyServer = null!;
    private Button btnDownloads = null!;
    private Button btnOpenPending = null!;
    private Button btnMemory = null!;
    private Button btnDiagnostics = null!;
    private Button btnWebsite = null!;
    private Button btnPlay = null!;

    public Form1()
    {
        InitializeComponent();
        // The first check runs once the window is visible, so the busy bar and message can be seen
        // while it waits.
        Shown += async (_, _) => await RefreshStateAsync();
        FormClosed += (_, _) => refreshCancellation?.Cancel();
    }

    private async Task RefreshStateAsync()
    {
        // Cancelling before replacing lets an older inspection that honours its token stop with
        // OperationCanceledException instead of overwriting state with stale results.
        refreshCancellation?.Cancel();
        refreshCancellation = new CancellationTokenSource();
        SetBusy(true, "Consultando catálogo oficial e verificando a Steam...");
        try
        {
            state = await service.InspectAsync(refreshCancellation.Token);
            RenderState(state);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run shows nothing, and the finally block still clears the busy
            // indicator.
            return;
        }
        catch (Exception ex)
        {
            // Other failures are logged in full and shown in red. The message stays in lblMessage
            // so the finally block displays it again.
            service.Log("Falha na verificação: " + ex);
            lblOverall.Text = "Falha na verificação";
            lblOverall.ForeColor = Color.FromArgb(220, 70, 70);
            lblMessage.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Rossilândia Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Passing lblMessage.Text back keeps whatever RenderState or the error path wrote,
            // since SetBusy always overwrites the message.
            SetBusy(false, lblMessage.Text);
        }
    }

    /// <summary>
    /// A workshop counts as installed only when its Status is exactly "Instalado"; every other
    /// status is listed as pending. Play is enabled only when nothing is pending and the game
    /// directory was found.
    /// </summary>
    private void RenderState(LauncherState current)
    {
        int installed = current.Workshops.Count(item => item.Status == "Instalado");
        List<WorkshopState> pending = current.Workshops.Where(item => item.Status != "Instalado").ToList();
        lblCatalog.Text = $"Catálogo: v{current.Catalog.CatalogVersion} / {current.Catalog.Channel}" + (current.UsedCache ? " (cache offline)" : " (online)");
        lblGame.Text = current.GameDirectory == null ? "Jogo: não localizado" : "Jogo: Project Zomboid localizado";
        lblServer.Text = "Servidor: play.server.example:16261";
        lblMods.Text = $"Mods: {installed}/{current.Workshops.Count} Workshops · {current.Manifest.Content.ExpectedModIdCount} Mod IDs";
        // Maximum is kept at least 1 and Value is clamped to it. For example, 0 workshops gives
        // Maximum 1 and Value 0, so Value always stays within the bar's range.
        progressMods.Maximum = Math.Max(1, current.Workshops.Count);
        progressMods.Value = Math.Min(installed, progressMods.Maximum);

        listMissing.Items.Clear();
        // Each entry is "id — status", and listMissing_DoubleClick relies on this em dash to
        // recover the id.
        foreach (WorkshopState item in pending)
            listMissing.Items.Add(item.Id + " — " + item.Status);

        if (pending.Count == 0 && current.GameDirectory != null)
        {
            lblOverall.Text = "Pronto para jogar";
            lblOverall.ForeColor = Color.FromArgb(40, 170, 100);
            lblMessage.Text = "Catálogo, jogo e conteúdo local estão coerentes.";
            btnPlay.Enabled = true;
        }
        else
        {
            // This branch is reached either because items are pending or because the game was not
            // found; the pending count decides which text is shown.
            lblOverall.Text = pending.Count == 0 ? "Instale o Project Zomboid" : $"{pending.Count} Workshop(s) pendente(s)";
            lblOverall.ForeColor = Color.FromArgb(235, 165, 45);
            lblMessage.Text = pending.Count == 0 ? "O jogo não foi localizado nas bibliotecas Steam." : "Abra um item pendente na Steam, inscreva-se e aguarde o download terminar.";
            btnPlay.Enabled = false;
        }

        btnOpenPending.Enabled = pending.Count > 0;
        // Memory setup needs a located game directory.
        btnMemory.Enabled = current.GameDirectory != null;
        Text = "Rossilândia Launcher " + Application.ProductVersion;
    }

    /// <summary>
    /// Only Refresh is disabled while busy, so the other buttons stay clickable and act on the
    /// previous state.
    /// </summary>
    private void SetBusy(bool busy, string message)
    {
        progressBusy.Visible = busy;
        btnRefresh.Enabled = !busy;
        lblMessage.Text = message;
        UseWaitCursor = busy;
    }

    private async void btnRefresh_Click(object sender, EventArgs e) => await RefreshStateAsync();
    private void btnCopyServer_Click(object sender, EventArgs e)
    {
        Clipboard.SetText("play.server.example:16261");
        lblMessage.Text = "Endereço copiado.";
    }
    private void btnDownloads_Click(object sender, EventArgs e) => SafeOpen("steam://open/downloads");
    private void btnOpenPending_Click(object sender, EventArgs e)
    {
        // Takes the first non-installed item in the order of state.Workshops, which is also the
        // first row of listMissing.
        string? pending = state?.Workshops.FirstOrDefault(item => item.Status != "Instalado")?.Id;
        if (pending != null) SafeOpen("steam://url/CommunityFilePage/" + pending);
    }
    private void listMissing_DoubleClick(object sender, EventArgs e)
    {
        // Ignores double-clicks when nothing is selected.
        if (listMissing.SelectedItem is not string raw) return;
        // Splits on the em dash written by RenderState; for example, an item "123 — X" yields
        // "123".
        string id = raw.Split('—')[0].Trim();
        SafeOpen("steam://url/CommunityFilePage/" + id);
    }
    private void btnMemory_Click(object sender, EventArgs e)
    {
        if (state == null) return;
        // Only a Yes answer continues to ConfigureMemory.
        if (MessageBox.Show(this, "O launcher criará um backup e configurará o limite de memória Java do Project Zomboid para 8 GB. Continuar?", "Configurar memória", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // Errors are logged and shown but never change state or the buttons.
            string result = service.ConfigureMemory(state.Manifest, state.GameDirectory);
            lblMessage.Text = result;
            MessageBox.Show(this, result, "Memória Java", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            service.Log("Memória: " + ex);
            MessageBox.Show(this, ex.Message, "Memória Java", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    private void btnDiagnostics_Click(object sender, EventArgs e)
    {
        // Yes includes logs, No builds the package without them, and Cancel stops. State may still
        // be null here and is passed as-is.
        DialogResult includeLogs = MessageBox.Show(this, "Incluir até 2.000 linhas dos logs do Project Zomboid? Saves, senhas, cookies e arquivos arbitrários não são incluídos.", "Dados do diagnóstico", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (includeLogs == DialogResult.Cancel) return;
        try
        {
            string package = service.BuildDiagnostics(state, includeLogs == DialogResult.Yes);
            MessageBox.Show(this, "Diagnóstico criado para sua revisão:\n\n" + package + "\n\nNenhum arquivo foi enviado automaticamente.", "Diagnóstico", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Opens Explorer with the new package selected.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{package}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Diagnóstico", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    private void btnPlay_Click(object sender, EventArgs e)
    {
        // Enabled is checked again so the connect link opens only in the ready state computed by
        // RenderState.
        if (state == null || !btnPlay.Enabled) return;
        SafeOpen("steam://connect/play.server.example:16261");
    }
    private void btnWebsite_Click(object sender, EventArgs e) => SafeOpen("https://downloads.example/");

    /// <summary>
    /// Routes every link through the service and turns any failure into a log line plus a dialog,
    /// rather than an unhandled exception.
    /// </summary>
    private void SafeOpen(string uri)
    {
        try
        {
            service.OpenUri(uri);
        }
        catch (Exception ex)
        {
            service.Log("OpenUri: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Não foi possível abrir", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the container only on explicit disposal, not from a finalizer.
        if (disposing) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the whole layout in code with fixed pixel positions on a 960x680 client area, and DPI
    /// scaling and anchors let it grow. The labels and buttons declared null! are all assigned
    /// here.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(960, 680);
        MinimumSize = new Size(900, 650);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 24, 34);
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Segoe UI", 10F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "Rossilândia Launcher";

        var title = new Label
        {
            Text = "ROSSILÂNDIA",
            Font = new Font("Segoe UI Semibold", 25F, FontStyle.Bold),
            ForeColor = Color.FromArgb(235, 184, 61),
            AutoSize = true,
            Location = new Point(28, 22)
        };
        var subtitle = new Label
        {
            Text = "Launcher oficial · Project Zomboid",
            Font = new Font("Segoe UI", 11F),
            ForeColor = Color.FromArgb(170, 180, 195),
            AutoSize = true,
            Location = new Point(32, 70)
        };
        lblOverall = new Label
        {
            Text = "Iniciando verificação...",
            Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(32, 112)
        };

        var statusPanel = new Panel { Location = new Point(28, 160), Size = new Size(904, 174), BackColor = Color.FromArgb(27, 36, 49), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        lblCatalog = StatusLabel("Catálogo: aguardando", 18);
        lblGame = StatusLabel("Jogo: aguardando", 50);
        lblServer = StatusLabel("Servidor: aguardando", 82);
        lblMods = StatusLabel("Mods: aguardando", 114);
        progressMods = new ProgressBar { Location = new Point(18, 146), Size = new Size(868, 12), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        statusPanel.Controls.AddRange(new Control[] { lblCatalog, lblGame, lblServer, lblMods, progressMods });

        var missingTitle = new Label
        {
            Text = "Workshops pendentes",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            Location = new Point(32, 354)
        };
        listMissing = new ListBox { Location = new Point(32, 382), Size = new Size(566, 176), BackColor = Color.FromArgb(12, 18, 27), ForeColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom | AnchorStyles.Right };
        listMissing.DoubleClick += listMissing_DoubleClick;

        var buttonPanel = new FlowLayoutPanel { Location = new Point(620, 382), Size = new Size(312, 176), FlowDirection = FlowDirection.TopDown, WrapContents = false, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnRefresh = ActionButton("Verificar novamente", btnRefresh_Click);
        btnOpenPending = ActionButton("Abrir primeiro pendente", btnOpenPending_Click);
        btnDownloads = ActionButton("Downloads da Steam", btnDownloads_Click);
        btnMemory = ActionButton("Configurar memória: 8 GB", btnMemory_Click);
        buttonPanel.Controls.AddRange(new Control[] { btnRefresh, btnOpenPending, btnDownloads, btnMemory });

        lblMessage = new Label { Text = "Preparando...", Location = new Point(32, 574), Size = new Size(900, 42), ForeColor = Color.FromArgb(190, 200, 215), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
        progressBusy = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25, Location = new Point(32, 618), Size = new Size(900, 6), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };

        btnCopyServer = FooterButton("Copiar servidor", btnCopyServer_Click, 32);
        btnDiagnostics = FooterButton("Gerar diagnóstico", btnDiagnostics_Click, 172);
        btnWebsite = FooterButton("Downloads", btnWebsite_Click, 332);
        btnPlay = FooterButton("JOGAR", btnPlay_Click, 752); btnPlay.Size = new Size(180, 38); btnPlay.BackColor = Color.FromArgb(204, 142, 31);
        btnPlay.ForeColor = Color.FromArgb(18, 24, 34);
        btnPlay.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
        btnPlay.Enabled = false;

        Controls.AddRange(new Control[] { title, subtitle, lblOverall, statusPanel, missingTitle, listMissing, buttonPanel, lblMessage, progressBusy, btnCopyServer, btnDiagnostics, btnWebsite, btnPlay });
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Status rows sit 32 pixels apart inside statusPanel (tops 18, 50, 82 and 114) and stretch
    /// with its width.
    /// </summary>
    private static Label StatusLabel(string text, int top) => new()
    {
        Text = text,
        Location = new Point(18, top),
        Size = new Size(868, 26),
        ForeColor = Color.FromArgb(225, 230, 238),
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
    };

    /// <summary>
    /// Buttons stack vertically in the TopDown panel, and the 8-pixel bottom margin separates them.
    /// </summary>
    private static Button ActionButton(string text, EventHandler handler)
    {
        var button = new Button
        {
            Text = text,
            Size = new Size(300, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(42, 55, 72),
            ForeColor = Color.WhiteSmoke,
            Margin = new Padding(0, 0, 0, 8)
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(70, 85, 104);
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Footer buttons share a fixed top of 634 and stay pinned bottom-left when the window resizes;
    /// left sets their column.
    /// </summary>
    private static Button FooterButton(string text, EventHandler handler, int left)
    {
        var button = new Button
        {
            Text = text,
            Location = new Point(left, 634),
            Size = new Size(128, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(34, 45, 60),
            ForeColor = Color.WhiteSmoke,
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom
        };
        button.Click += handler;
        return button;
    }
}
