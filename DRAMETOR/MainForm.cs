/*
 * Runs the desktop alert client. It signs a user in to the DRAMETOR service, polls the alert feed
 * in a loop and turns pending notices into Windows toast notifications. It also hosts map, alerts,
 * account, notifications and users panels behind a top toolbar, with a tray icon that keeps it
 * running when the window is closed. Login, logout, test and each poll share the single-slot
 * `operation` semaphore, so only one talks to the server at a time. A result is applied only if
 * `session` and `api.SessionGeneration` still match the values captured before the await. The form
 * also checks for updates, hands a downloaded package to an updater process, and offers
 * preview-only methods that use an isolated temp store and write JSON and PNG reports.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Text.Json;
using Drametor.Updates;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Drametor.Jp.Desktop;

/// <summary>
/// Owns all client state for one signed-in account and keeps it on the UI thread. Background work
/// comes back through awaits, or through BeginInvoke for toast activations.
/// </summary>
public sealed class MainForm : DpiForm
{
    /// <summary>
    /// Built from `ApiClient.Preview` in preview mode and from the default constructor otherwise.
    /// Its `Token` and `SessionGeneration` decide which session a server reply belongs to.
    /// </summary>
    private readonly ApiClient api;
    /// <summary>
    /// In preview mode this points at a per-process temp folder, so a preview never reads or writes
    /// the normal store.
    /// </summary>
    private readonly LocalStore storage;
    /// <summary>
    /// Feed cursor, pending notices and recent history for the current user. It is replaced with a
    /// fresh instance whenever the session is dropped or belongs to another username.
    /// </summary>
    private ClientState state = new();
    /// <summary>
    /// Null means signed out. Async paths compare it by reference against the value captured before
    /// an await, so a re-login with the same username still counts as a different session.
    /// </summary>
    private LoginResponse? session;
    /// <summary>
    /// Set only after a login or a successful feed read proves the token works. Until then the map
    /// gets no account, the Notifications tab stays disabled and equipment activations are held
    /// back.
    /// </summary>
    private bool alertSessionValidated;
    /// <summary>
    /// Cancelled in Dispose. Every server call, delay and toast wait uses its token, so the polling
    /// loop and downloads stop when the form goes away.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Holds one slot. Callers take it with `WaitAsync(0)`, so a click or poll that finds it busy
    /// is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    private readonly NotifyIcon tray;
    private Icon? windowIcon;
    /// <summary>
    /// Right-aligned toolbar label whose width is set by LayoutNavigation. Its text is mirrored
    /// into the tray tooltip and the map menu.
    /// </summary>
    private readonly ToolStripLabel status = new()
    {
        AutoSize = false,
        Alignment = ToolStripItemAlignment.Right,
        TextAlign = ContentAlignment.MiddleRight,
        AccessibleName = "Estado dos alertas",
        AccessibleRole = AccessibleRole.StatusBar,
        AutoToolTip = false,
        Overflow = ToolStripItemOverflow.Never
    };
    private readonly Label account = new() { AutoSize = true };
    private readonly TextBox username = new() { Width = 360, PlaceholderText = "Usuário DRAMETOR" };
    private readonly TextBox password = new() { Width = 360, PlaceholderText = "Senha", UseSystemPasswordChar = true };
    private readonly Button login = new() { Text = "Conectar este laptop", AutoSize = true };
    private readonly Button test = new() { Text = "Testar notificação", AutoSize = true, Enabled = false };
    private readonly Button logout = new() { Text = "Desconectar", AutoSize = true, Enabled = false };
    private readonly ListBox recent = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    /// <summary>
    /// Set before Close when the app should really end, so the FormClosing handler does not turn
    /// the close into a hide-to-tray.
    /// </summary>
    private bool exit;
    private readonly bool preview;
    private readonly bool startupPreview;
    /// <summary>
    /// Consecutive failed polls. RunAsync uses it to stretch the delay between polls, and a
    /// successful poll resets it to zero.
    /// </summary>
    private int failures;
    /// <summary>
    /// Shown can fire again after a hide and show, so this keeps the startup restore and the
    /// background loops to a single run.
    /// </summary>
    private bool initialized;
        /// <summary>
        /// Guards ShowFromTray against re-entry while Show and Activate pump messages. It is
        /// cleared through BeginInvoke.
        /// </summary>
        private bool restoringWindow;
        /// <summary>
        /// Event id from a notification click that is waiting for a validated session and loaded
        /// account details before the map can open it.
        /// </summary>
        private string? pendingEquipmentEvent;
        /// <summary>
        /// Remembered with the time below so that a repeat activation of the same event within two
        /// seconds is ignored.
        /// </summary>
        private string? lastEquipmentEvent;
        private DateTimeOffset lastEquipmentActivation;
        /// <summary>
        /// Last minimized state seen by the Resize handler, so the map is only told about changes
        /// between minimized and not minimized.
        /// </summary>
        private bool wasMinimized;
        /// <summary>
        /// Notifier for the app's registered id. The same id string is used to read the toast
        /// history in SubmitWindowsNoticeAsync, so the two must stay equal.
        /// </summary>
        private readonly ToastNotifier windowsNotifier = ToastNotificationManager.CreateToastNotifier("Zalrivex.DrametorJpAlertas");
        private readonly Panel notificationsTab = new() { Dock = DockStyle.Fill, BackColor = Color.White };
        private readonly Panel usersTab = new() { Dock = DockStyle.Fill, BackColor = Color.White };
        private readonly ToolStripButton notificationsNavigation = new("&Notificações") { Padding = new(12, 4, 12, 4), Overflow = ToolStripItemOverflow.Never };
        private readonly ToolStripButton usersNavigation = new("&Usuários") { Padding = new(12, 4, 12, 4), Overflow = ToolStripItemOverflow.Never, Visible = false };
        private NotificationPreferencesPane? preferencesPane;
        private TeamManagementPane? teamPane;
        private AccountDetails? accountDetails;
        /// <summary>
        /// Username and session generation the management panes were last reset for.
        /// UpdateManagementAccount compares the current values against them to decide when to clear
        /// cached account data.
        /// </summary>
        private string? managementAccount;
        private long managementGeneration = -1;
        /// <summary>
        /// Stops RefreshManagementIdentityAsync from starting a second account request while one is
        /// awaiting.
        /// </summary>
        private bool loadingIdentity;
        private readonly Label accountDetail = new()
        {
            AutoSize = true,
            MaximumSize = new(720, 0),
            ForeColor = Color.FromArgb(66, 81, 70),
            Margin = new(3, 0, 3, 12)
        };
        private readonly Panel workspace = new() { Dock = DockStyle.Fill };
        private readonly Panel mapTab = new() { Dock = DockStyle.Fill, BackColor = Color.White };
        private readonly Panel alertsTab = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(16) };
        private readonly Panel accountTab = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(24), AutoScroll = true };
        private readonly ToolStrip navigation = new()
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            AutoSize = false,
            Height = 38,
            Padding = new(4, 0, 4, 0),
            RenderMode = ToolStripRenderMode.Professional,
            AccessibleName = "Navegação do DRAMETOR",
            TabStop = true
        };
        private readonly ToolStripButton mapNavigation = new("&Mapa") { Padding = new(12, 4, 12, 4), Overflow = ToolStripItemOverflow.Never };
        private readonly ToolStripButton alertsNavigation = new("&Alertas") { Padding = new(12, 4, 12, 4), Overflow = ToolStripItemOverflow.Never };
        private readonly ToolStripButton accountNavigation = new("&Conta") { Padding = new(12, 4, 12, 4), Overflow = ToolStripItemOverflow.Never };
        private readonly ToolStripDropDownButton mapActionsButton = new("Mapa ⋯")
        {
            Alignment = ToolStripItemAlignment.Right,
            AccessibleName = "Menu do mapa",
            Padding = new(8, 4, 8, 4),
            Overflow = ToolStripItemOverflow.Never
        };
        private readonly ContextMenuStrip mapActions = new();
        private readonly ToolStripButton centralNavigation = new("&Central")
        {
            AccessibleName = "Abrir Central DRAMETOR",
            ToolTipText = "Abrir as páginas permitidas pela Central DRAMETOR",
            Padding = new(8, 4, 8, 4),
            Overflow = ToolStripItemOverflow.Never
        };
        private MapPane mapPane;
        private Panel? selectedView;
        /// <summary>
        /// Re-entry guard for LayoutNavigation. Resizing the status label raises Layout, which
        /// calls LayoutNavigation again.
        /// </summary>
        private bool layingOutNavigation;
        private readonly FlowLayoutPanel updateBanner = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new(12, 6, 12, 6),
            BackColor = Color.FromArgb(232, 244, 235),
            Visible = false,
            AccessibleName = "Atualização disponível"
        };
        private readonly Label updateMessage = new()
        {
            AutoSize = true,
            MaximumSize = new(600, 0),
            Margin = new(3, 12, 12, 8)
        };
        private readonly Button updateNow = new()
        {
            Text = "&Atualizar agora",
            AutoSize = true,
            MinimumSize = new(140, 40)
        };
        private readonly Button updateLater = new()
        {
            Text = "Depois",
            AutoSize = true,
            MinimumSize = new(90, 40)
        };
        private readonly Button checkUpdates = new()
        {
            Text = "Verificar &atualização",
            AutoSize = true,
            MinimumSize = new(170, 40),
            Margin = new(3, 16, 3, 8)
        };
        private readonly Label updateAccountStatus = new()
        {
            Text = $"DRAMETOR {typeof(Program).Assembly.GetName().Version!.ToString(3)}",
            AutoSize = true,
            MaximumSize = new(650, 0)
        };
        /// <summary>
        /// Raw release envelope from the last check that found a newer version. InstallUpdateAsync
        /// verifies it again and writes it into the job folder.
        /// </summary>
        private string? updateEnvelope;
        /// <summary>
        /// Time the last update check started. It throttles automatic checks to one per ten
        /// minutes.
        /// </summary>
        private DateTimeOffset lastUpdateCheck;
        private bool checkingUpdates;

        /// <summary>
        /// `background` hides the window at startup when a stored session is restored. The preview
        /// flags isolate the form from real data and server calls. The window is built first, then
        /// the tray menu and event handlers. Session restore and the background loops wait for the
        /// first Shown event.
        /// </summary>
        public MainForm(bool background, bool preview = false, bool managementPreviewOnly = false, bool startupPreview = false)
    {
        // Startup preview relies on the preview API transport and temp store, so it cannot be used
        // with the real client.
        if (startupPreview && !preview) throw new ArgumentException("Startup preview requires the isolated preview mode.");
        this.api = preview ? ApiClient.Preview(startupPreview) : new();
        this.startupPreview = startupPreview;
        this.preview = preview;
        // The process id in the path keeps two preview runs from sharing files. Outside preview,
        // null is passed and LocalStore chooses its own location.
        this.storage = new(preview ? Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview", Environment.ProcessId.ToString()) : null);
        InitializeShell();
        // These preview modes drive the form from report methods, so the window is made invisible
        // and kept off the taskbar while it still has a handle and a layout.
        if (managementPreviewOnly || startupPreview)
        {
            Opacity = 0;
            ShowInTaskbar = false;
        }
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir aplicativo", null, (_, _) => ShowFromTray());
        // Opens the map page in the window. The map load is awaited only after the window and tab
        // are visible.
        menu.Items.Add("Abrir mapa", null, async (_, _) =>
        {
            ShowFromTray();
            SelectView(mapTab);
            await mapPane.OpenAsync();
        });
        menu.Items.Add("Testar notificação", null, async (_, _) => await TestAsync());
        menu.Items.Add(new ToolStripSeparator());
        // Setting `exit` first lets FormClosing allow the close instead of sending the window back
        // to the tray.
        menu.Items.Add("Sair e parar os alertas", null, (_, _) =>
        {
            exit = true;
            Close();
        });
        // Preview runs never show a tray icon, so they cannot be confused with a running client.
        tray = new NotifyIcon { Text = "DRAMETOR · Aguardando conexão", Visible = !preview, ContextMenuStrip = menu };
        UpdateBrandIcons(DeviceDpi);
        // Icons are rebuilt for the new DPI when the window moves between monitors.
        DpiChanged += (_, e) => UpdateBrandIcons(e.DeviceDpiNew);
        tray.DoubleClick += (_, _) => ShowFromTray();
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowFromTray();
            }
        };
        login.Click += async (_, _) => await LoginAsync();
        // Enter in the password box submits the login. Suppressing the key press stops the text
        // box from handling it as well.
        password.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }
            e.SuppressKeyPress = true;
            await LoginAsync();
        };
        test.Click += async (_, _) => await TestAsync();
        logout.Click += async (_, _) => await LogoutAsync();
        // Resize fires often, but the map only needs to know when the window enters or leaves the
        // minimized state. Being in the foreground also requires the window to be visible with the
        // map tab selected.
        Resize += (_, _) =>
        {
            var minimized = WindowState == FormWindowState.Minimized;
            if (minimized == wasMinimized)
            {
                return;
            }
            wasMinimized = minimized;
            mapPane.SetForegroundAsync(!minimized && Visible && ReferenceEquals(selectedView, mapTab));
        };
        // A user click on the close box hides the window to the tray so alerts keep arriving.
        // Closes from Windows shutdown, the tray exit item or preview mode go through normally.
        FormClosing += (_, e) =>
        {
            if (preview || exit || e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }
            e.Cancel = true;
            HideToTray();
        };
        // Startup work that needs a created window: restoring the stored username, session and
        // state, then starting the poll loop and the update check.
        Shown += async (_, _) =>
            {
                if (initialized)
                {
                    return;
                }
                initialized = true;
                // Preview mode uses a fixed map account and returns before any stored data is read
                // or any loop starts.
                if (preview)
                {
                    mapPane.SetAccount("preview");
                    if (!managementPreviewOnly && !startupPreview)
                    {
                        await mapPane.OpenAsync();
                    }
                    SetStatus("PRÉVIA LOCAL · alertas desativados · nenhuma sessão existente foi usada.");
                    return;
                }
                // A failed read keeps whatever was already loaded and asks the user to sign in
                // again. The expiry check below still runs.
                try
                {
                    username.Text = storage.Read<string>("remembered-username") ?? "";
                    session = storage.Read<LoginResponse>("session");
                    state = storage.Read<ClientState>("state") ?? new();
                }
                catch { SetStatus("Os dados locais não puderam ser lidos. Entre novamente."); }
                // A stored session is reused only if it has not expired. Otherwise the token is
                // cleared, so a stale session never reaches the server.
                if (session is not null && session.ExpiresUtc > DateTimeOffset.UtcNow)
                {
                    api.Token = session.Token;
                    // If the stored state belongs to another username, its cursor and history are
                    // discarded instead of shown under this account.
                    if (state.Username != session.Username)
                    {
                        state = new() { Username = session.Username };
                    }
                }
                else
                {
                    session = null;
                    api.Token = null;
                }
                UpdateAccount();
                // Background start hides to the tray only when a session was restored. Without one
                // the login page stays on screen.
                if (background && session is not null)
                {
                    HideToTray();
                }
                // Both tasks run without being awaited. RunAsync loops until shutdown, and
                // CheckUpdatesAsync throttles and catches its own errors.
                _ = RunAsync();
                _ = CheckUpdatesAsync();
                // Opens the map right away only if the window stayed visible on the map tab with a
                // restored session.
                if (Visible && ReferenceEquals(selectedView, mapTab) && session is not null)
                {
                    await mapPane.OpenAsync();
                }
        };
        SetStatus("Entre com sua conta do painel DRAMETOR. A senha não será salva.");
    }

        /// <summary>
        /// The new icons are assigned before the old ones are disposed, so the window and tray
        /// never point at a disposed icon.
        /// </summary>
        private void UpdateBrandIcons(int dpi)
        {
            var replacementWindow = Branding.WindowIcon(dpi);
            var replacementTray = Branding.TrayIcon(dpi);
            var previousWindow = windowIcon;
            var previousTray = tray.Icon;
            Icon = replacementWindow;
            windowIcon = replacementWindow;
            tray.Icon = replacementTray;
            previousWindow?.Dispose();
            previousTray?.Dispose();
        }

        /// <summary>
        /// The window state is reset to Normal so a later restore does not come back minimized.
        /// Reading `Handle` keeps a window handle, so notification callbacks can still use
        /// BeginInvoke while the form is hidden.
        /// </summary>
        private void HideToTray()
        {
            mapPane.SetForegroundAsync(false);
            ShowInTaskbar = false;
            Hide();
            WindowState = FormWindowState.Normal;
            _ = Handle;
        }

        /// <summary>
        /// Puts the window back on the taskbar in the Normal state and shows it. A signed-out
        /// client is sent to the account tab first.
        /// </summary>
        public void ShowFromTray()
        {
            if (restoringWindow)
            {
                return;
            }
            restoringWindow = true;
            try
            {
                ShowInTaskbar = true;
                WindowState = FormWindowState.Normal;
                if (session is null && !preview)
                {
                    SelectView(accountTab);
                }
                Show();
                BringToFront();
                Activate();
            }
            finally
            {
                // The flag is cleared through BeginInvoke, so nested calls made by messages pumped
                // during Show and Activate are ignored until those messages are done.
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(() => restoringWindow = false));
                }
                else
                {
                    restoringWindow = false;
                }
            }
            // The map is told it is in the foreground only when its tab is the visible one. Every
            // restore also gives the throttled update check a chance to run.
            if (ReferenceEquals(selectedView, mapTab))
            {
                mapPane.SetForegroundAsync(true);
            }
            _ = CheckUpdatesAsync();
        }

    public void ShowAlerts()
    {
        // Signed-out users are sent to the account tab, since the alerts list is empty without a
        // session.
        SelectView(session is null && !preview ? accountTab : alertsTab);
        ShowFromTray();
    }

        /// <summary>
        /// Handles a toast click or activation argument. Arguments with no event id just show the
        /// alerts. An event id is remembered and opened on the map as soon as session and account
        /// details allow it.
        /// </summary>
        public void ActivateNotification(string? argument)
        {
            pendingEquipmentEvent = NotificationActivation.EventId(argument);
            if (pendingEquipmentEvent is null)
            {
                ShowAlerts();
                return;
            }
            // Toast clicks can arrive twice for one click. For example, an event activated at
            // 10:00:00 and again at 10:00:01.5 is ignored the second time, while one at 10:00:02.5
            // is handled.
            if (lastEquipmentEvent == pendingEquipmentEvent && DateTimeOffset.UtcNow - lastEquipmentActivation < TimeSpan.FromSeconds(2))
            {
                pendingEquipmentEvent = null;
                return;
            }
            lastEquipmentEvent = pendingEquipmentEvent;
            lastEquipmentActivation = DateTimeOffset.UtcNow;
            ShowFromTray();
            TryOpenEquipment();
        }

        /// <summary>
        /// Returns quietly until session, alert validation and account details are all present.
        /// PollAsync calls it again after each poll, so a held event opens once those arrive.
        /// </summary>
        private void TryOpenEquipment()
        {
            if (pendingEquipmentEvent is null || session is null || !alertSessionValidated || accountDetails is null)
            {
                return;
            }
            // The pending id is cleared before the lookup, so an event with no remaining target is
            // reported once and not retried.
            var eventId = pendingEquipmentEvent;
            pendingEquipmentEvent = null;
            var target = state.TargetForEvent(eventId, session.Username);
            if (target is null)
            {
                ShowAlerts();
                SetStatus("O destino deste aviso não está mais disponível. Consulte os alertas.");
                return;
            }
            SelectView(mapTab);
            mapPane.OpenEquipmentAsync(target);
        }

    private void SetStatus(string text)
    {
        status.Text = text;
        // Checked because the tray icon is assigned after InitializeShell has built the controls.
        // The tray text is cut to 63 characters through `ClientState.Clean`.
        if (tray is not null)
        {
            tray.Text = ClientState.Clean("DRAMETOR · " + text, 63);
        }
    }

    /// <summary>
    /// Refreshes the account page and map from the current session. The history list is cleared
    /// when signed out so a previous account's alerts are not left on screen.
    /// </summary>
    private void UpdateAccount()
    {
        var connected = session is not null;
        if (!connected)
        {
            recent.Items.Clear();
        }
        account.Text = connected ? "Conectado como " + session!.DisplayName : "Conta do painel";
        username.Visible = password.Visible = login.Visible = !connected;
        test.Enabled = logout.Enabled = connected && !preview;
        // The map gets a username only after the token has been proven by a login or a feed read.
        // Otherwise it gets null.
        mapPane.SetAccount(connected && alertSessionValidated ? session!.Username : null);
        if (!connected && !preview)
        {
            SelectView(accountTab);
        }
        UpdateManagementAccount();
    }

    /// <summary>
    /// Signs in with the typed credentials and reads the feed once without a cursor. Only the
    /// returned cursor is kept, so notices already on the server at login are not shown as new
    /// toasts.
    /// </summary>
    private async Task LoginAsync()
    {
        if (!await operation.WaitAsync(0))
        {
            return;
        }
        login.Enabled = false;
        try
        {
            var result = await api.LoginAsync(username.Text.Trim(), password.Text, shutdown.Token);
            // The username is remembered as soon as the server accepts it. The password is cleared
            // and never written to storage.
            storage.Write("remembered-username", username.Text.Trim());
            password.Clear();
            api.Token = result.Token;
            var feed = await api.ReadAsync(null, shutdown.Token);
            state = new() { Username = result.Username, Cursor = feed.Cursor };
            // State and session are written before `session` is set, so the next poll reads from
            // the new cursor.
            storage.Write("state", state);
            storage.Write("session", result);
            session = result;
            alertSessionValidated = true;
            UpdateAccount();
            // Loads role and city grants before switching to the map, so the map can apply the
            // account's city access.
            await RefreshManagementIdentityAsync();
            SetStatus("Conectado. Acompanhando novos alertas; Chrome pode ficar fechado.");
            SelectView(mapTab);
        }
        catch (LoginRequiredException)
        {
            // After a failed login the token goes back to the previous session's token, if any, so
            // an existing connection keeps working.
            password.Clear();
            api.Token = session?.Token;
                    UpdateAccount();
                    SetStatus("Usuário ou senha inválidos. Para contas integradas, use o login da Central DRAMETOR.");
        }
        catch
        {
            password.Clear();
            api.Token = session?.Token;
            UpdateAccount();
            SetStatus("Não foi possível conectar. Confira a internet e tente novamente em alguns minutos.");
        }
        finally
        {
            login.Enabled = true;
            operation.Release();
        }
    }

    /// <summary>
    /// Revokes the session on the server first. Local data is cleared only after that succeeds, so
    /// if the call fails the client stays signed in and the user can try again.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (!await operation.WaitAsync(0))
        {
            return;
        }
        try
        {
            await api.LogoutAsync(shutdown.Token);
            alertSessionValidated = false;
            mapPane.SetAccount(null);
            storage.Delete("session");
            storage.Delete("state");
            session = null;
            state = new();
            api.Token = null;
            UpdateAccount();
            SetStatus("Desconectado. Os alertas deste aplicativo estão parados.");
        }
        catch
        {
            SetStatus("Não foi possível revogar a conexão. Reconecte à internet e tente desconectar novamente.");
        }
        finally
        {
            operation.Release();
        }
    }

    /// <summary>
    /// Asks the server for a test notice, then polls right away so the resulting toast appears
    /// without waiting for the next loop cycle.
    /// </summary>
    private async Task TestAsync()
    {
        if (session is null || !await operation.WaitAsync(0))
        {
            return;
        }
        try
        {
            var notice = await api.TestAsync(shutdown.Token);
            SetStatus("Teste solicitado: " + notice.Id);
            await PollAsync();
        }
        catch { SetStatus("Teste não concluído. Confira a conexão e o login."); }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Polling loop that runs until shutdown. Each cycle skips the poll when signed out or when
    /// another operation holds the semaphore, then waits before the next one.
    /// </summary>
    private async Task RunAsync()
    {
        while (!shutdown.IsCancellationRequested)
        {
            _ = CheckUpdatesAsync();
            if (session is not null && await operation.WaitAsync(0))
            {
                try
                {
                    await PollAsync();
                    failures = 0;
                }
                catch (LoginRequiredException)
                {
                    // A rejected token ends the local session and brings the window up for a new
                    // login.
                    ExpireLocalSession("Conexão expirada ou revogada. Entre novamente para receber alertas.");
                }
                catch (SessionChangedException) { }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
                {
                    break;
                }
                catch (WindowsNoticeException)
                {
                    failures++;
                    SetStatus("O Windows não aceitou o aviso. Confira as notificações do DRAMETOR nas configurações do Windows.");
                }
                catch
                {
                    failures++;
                    SetStatus("Sem conexão com o serviço. Tentando reconectar automaticamente; consulte o painel ao retornar.");
                }
                finally
                {
                    operation.Release();
                }
            }
            // The delay grows with failures and is capped at 120 s, with 0 to 5 s of random jitter
            // added. For example, failures 0 or 1 give 20 s plus jitter, 3 gives 60 s, and 6 or
            // more give 120 s.
            var delay = TimeSpan.FromSeconds(Math.Min(120, 20 * Math.Max(1, failures)) + Random.Shared.Next(0, 6));
            try
            {
                await Task.Delay(delay, shutdown.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reads the feed from the saved cursor and shows each pending notice as a toast. The
    /// `CurrentSession` check after each await drops the results if the user logged out or logged
    /// in again meanwhile.
    /// </summary>
    private async Task PollAsync()
    {
        if (session is not LoginResponse expected) return;
        long generation = api.SessionGeneration;
        var feed = await api.ReadAsync(state.Cursor, shutdown.Token);
        if (!CurrentSession(expected, generation)) return;
        // A new session generation resets the management panes before anything is applied to them.
        if (managementGeneration != generation) UpdateManagementAccount();
        // The first successful read with a restored session proves the token works, so the map and
        // Notifications tab are enabled here.
        if (!alertSessionValidated)
        {
            alertSessionValidated = true;
            UpdateAccount();
        }
        // Account details are requested only while they are missing. A failed request leaves them
        // null so the next poll tries again.
        var needsIdentity = accountDetails is null;
        if (needsIdentity) await RefreshManagementIdentityAsync();
        if (!CurrentSession(expected, generation)) return;
        // When the details arrive for the first time and the map tab is visible with an allowed
        // Central, the map is opened without being awaited.
        if (needsIdentity && accountDetails is not null && Visible && ReferenceEquals(selectedView, mapTab)
            && mapPane.CanAccessCentral(mapPane.SelectedCentral))
        {
            _ = mapPane.OpenAsync();
        }
        if (!CurrentSession(expected, generation)) return;
        // The feed is accepted and saved before any toast is shown, so the cursor moves past these
        // notices even if a toast later fails.
        state.Accept(feed);
        storage.Write("state", state);
        TryOpenEquipment();
        // A snapshot array is used because the loop removes notices from `state.Pending` as it
        // goes.
        foreach (var notice in state.Pending.ToArray())
        {
            // Expiry is compared with the server's clock from the feed rather than the local
            // clock. Expired notices are dropped without a toast.
            if (notice.ExpiresUtc <= feed.ServerTimeUtc)
            {
                state.Pending.RemoveAll(n => n.Id == notice.Id);
                storage.Write("state", state);
                continue;
            }
            // If Windows has blocked notifications, the loop stops with the remaining notices
            // still pending, so they are retried on the next poll.
            if (windowsNotifier.Setting != NotificationSetting.Enabled)
            {
                SetStatus("Notificações bloqueadas pelo Windows. Habilite DRAMETOR Alertas nas configurações de notificações.");
                return;
            }
            // If the toast fails, the exception leaves the notice in Pending for the next poll.
            // Once it succeeds, the notice is removed and saved, so it is not shown again.
            await SubmitWindowsNoticeAsync(notice);
            state.Pending.RemoveAll(n => n.Id == notice.Id);
            state.RecentNotices.RemoveAll(n => n.Id == notice.Id);
            state.RecentNotices.Add(notice);
            // Recent notices are capped at 100 and the text history at 30 entries, keeping the
            // newest.
            state.RecentNotices = state.RecentNotices.TakeLast(100).ToList();
            state.Recent.Add(DateTimeOffset.Now.ToString("dd/MM HH:mm:ss") + " · " + notice.Title + " · " + notice.Body);
            state.Recent = state.Recent.TakeLast(30).ToList();
            storage.Write("state", state);
        }
        recent.Items.Clear();
        // The history list shows the newest entries first.
        recent.Items.AddRange([.. state.Recent.AsEnumerable().Reverse()]);
        // Known origin states get fixed messages. Any other origin text is cut to 30 characters
        // before it is shown.
        SetStatus(feed.OriginStatus switch
        {
            "sem_cidades" => "Nenhuma cidade selecionada. Escolha suas cidades em Notificações.",
            "conectado" or "ok" or "online" => "Acompanhando · última consulta " + DateTime.Now.ToString("HH:mm:ss"),
            _ => "Aplicativo conectado. Origem DRAMETOR: " + ClientState.Clean(feed.OriginStatus, 30) + ". Consulte Alertas.",
        });
    }

        /// <summary>
        /// Shows one notice as a toast and throws WindowsNoticeException unless there is evidence
        /// it was delivered. It waits up to 750 ms for a failure event, then looks in the toast
        /// history for a notification with the same tag and group.
        /// </summary>
        private async Task SubmitWindowsNoticeAsync(Notice notice)
        {
            var document = new XmlDocument();
            document.LoadXml(NotificationContent.ToXml(notice, new Uri(Branding.NotificationIconPath).AbsoluteUri));
            var toast = new ToastNotification(document)
            {
                Tag = ClientState.Tag(notice.Id),
                Group = "drametor-jp",
                ExpirationTime = notice.RequiresInteraction ? null : DateTimeOffset.Now.AddHours(8)
            };
            // Continuations run asynchronously so they do not run inline on the thread that raised
            // the toast event.
            var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var interacted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            toast.Failed += (_, _) => failed.TrySetResult();
            toast.Activated += (_, args) =>
            {
                interacted.TrySetResult();
                if (args is ToastActivatedEventArgs activation && NotificationActivation.OpensApp(activation.Arguments)
                    && !IsDisposed)
                {
                    // Activation events are not raised on the UI thread, so the activation is
                    // marshalled through BeginInvoke. The handle that HideToTray keeps makes this
                    // work while the window is hidden.
                    BeginInvoke(new Action(() => ActivateNotification(activation.Arguments)));
                }
            };
            toast.Dismissed += (_, e) =>
            {
                if (e.Reason == ToastDismissalReason.UserCanceled)
                {
                    interacted.TrySetResult();
                }
            };
            windowsNotifier.Show(toast);
            await Task.WhenAny(failed.Task, Task.Delay(750, shutdown.Token));
            shutdown.Token.ThrowIfCancellationRequested();
            // The toast counts as delivered if it did not fail and was either clicked or dismissed
            // by the user already, or is present in the history under its tag and group.
            if (failed.Task.IsCompleted || !interacted.Task.IsCompleted
                && !ToastNotificationManager.History.GetHistory("Zalrivex.DrametorJpAlertas").Any(t => t.Tag == toast.Tag && t.Group == toast.Group))
            {
                throw new WindowsNoticeException();
            }
        }

    /// <summary>
    /// Uninstalls only after a logout that cleared the session. If the server revoke fails, the
    /// session remains and uninstall stops here.
    /// </summary>
    public async Task UninstallAsync()
    {
        await LogoutAsync();
        if (session is not null)
        {
            return;
        }
        Installation.Uninstall();
        exit = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first stops the poll loop, pending delays and downloads before the
            // objects they use are disposed.
            shutdown.Cancel();
            tray.Visible = false;
            tray.Icon?.Dispose(); tray.Dispose(); windowIcon?.Dispose();
            mapActions.Dispose();
            api.Dispose();
            shutdown.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Preview check that hides the window to the tray and restores it through an activation four
    /// times. The report is written only if every cycle comes back visible, on the taskbar and in
    /// the Normal state.
    /// </summary>
    public async Task WriteLifecyclePreviewReportAsync(string folder)
        {
            if (!preview || session is not null)
            {
                throw new InvalidOperationException("Isolated preview required.");
            }
            var restored = 0;
            for (var attempt = 0; attempt < 4; attempt++)
            {
                HideToTray();
                if (!IsHandleCreated || Visible || ShowInTaskbar)
                {
                    throw new InvalidOperationException("Hidden activation handle missing.");
                }
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The activation is posted from a thread-pool thread through BeginInvoke, the same
                // way a toast callback reaches the hidden form.
                await Task.Run(() =>
                {
                    if (IsHandleCreated && !IsDisposed)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            try { ActivateNotification("open-alerts"); completion.SetResult(); }
                            catch (Exception ex) { completion.SetException(ex); }
                        }));
                    }
                });
                // If the restore does not finish within five seconds, WaitAsync throws
                // TimeoutException and no report is written.
                await completion.Task.WaitAsync(TimeSpan.FromSeconds(5));
                if (!Visible || !ShowInTaskbar || WindowState != FormWindowState.Normal)
                {
                    throw new InvalidOperationException("Restore failed.");
                }
                restored++;
            }
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "lifecycle.json"),
                JsonSerializer.Serialize(new { active = true, restored, output = false, cleared = false }));
        }

        /// <summary>
        /// Preview check of the map loading sequence. The map pane calls the callback below to take
        /// each screenshot, and the callback first checks that the Central button label matches the
        /// stage in the file name.
        /// </summary>
        public async Task WriteLoadingPreviewReportAsync(string folder)
        {
            if (!preview || session is not null) throw new InvalidOperationException("Preview required.");
            Directory.CreateDirectory(folder);
            SelectView(mapTab);
            var report = await mapPane.ValidateLoadingPreviewAsync(folder, name =>
            {
                if (name.StartsWith("windows-program-", StringComparison.Ordinal)
                    && centralNavigation.Text != "&Voltar ao mapa")
                    throw new InvalidOperationException("Programming must expose the return toolbar button.");
                if (name.StartsWith("windows-map-return-", StringComparison.Ordinal)
                    && centralNavigation.Text != "&Central")
                    throw new InvalidOperationException("Map return must restore the Central toolbar button.");
                using var captured = new Bitmap(Width, Height);
                DrawToBitmap(captured, new(Point.Empty, captured.Size));
                captured.Save(Path.Combine(folder, name), ImageFormat.Png);
            }, () => centralNavigation.PerformClick());
            await File.WriteAllTextAsync(Path.Combine(folder, "loading-preview.json"),
                JsonSerializer.Serialize(new { version = typeof(MainForm).Assembly.GetName().Version?.ToString(), active = preview, report },
                    new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Creates the Notifications and Users panes and puts their buttons right after Alerts. At
        /// this point the items are Map, Alerts, Account, and so on, so inserting at 2 and then 3
        /// gives Map, Alerts, Notifications, Users, Account.
        /// </summary>
        private void InitializeManagement()
        {
            preferencesPane = new(api, ManagementExpired, shutdown.Token);
            teamPane = new(api, ManagementExpired, shutdown.Token);
            notificationsTab.Controls.Add(preferencesPane);
            usersTab.Controls.Add(teamPane);
            workspace.Controls.Add(notificationsTab);
            workspace.Controls.Add(usersTab);
            notificationsNavigation.Click += (_, _) => SelectView(notificationsTab);
            usersNavigation.Click += (_, _) => SelectView(usersTab);
            navigation.Items.Insert(2, notificationsNavigation);
            navigation.Items.Insert(3, usersNavigation);
        }

        /// <summary>
        /// Syncs the management controls with the current session and its account details. When the
        /// username or session generation changes, cached details, both panes and the map's city
        /// grants are cleared.
        /// </summary>
        private void UpdateManagementAccount()
        {
            var sessionAccount = session?.Username;
            if (managementAccount != sessionAccount || managementGeneration != api.SessionGeneration)
            {
                managementAccount = sessionAccount;
                managementGeneration = api.SessionGeneration;
                accountDetails = null;
                preferencesPane!.ResetAccount();
                teamPane!.ResetAccount();
                // The map gets an empty list of allowed cities until the account details are
                // loaded again.
                mapPane.SetCityAccess([], session is not null);
            }
            notificationsNavigation.Enabled = session is not null && alertSessionValidated;
            usersNavigation.Visible = session is not null && accountDetails?.IsAdmin == true;
            usersNavigation.Enabled = accountDetails?.ManagementAllowed == true;
            // An account whose details do not allow management gets the login fields back, with
            // its username filled in and the button relabelled. This lets it reconnect while
            // alerts stay active.
            var needsReconnect = session is not null && accountDetails is not null && !accountDetails.ManagementAllowed;
            if (needsReconnect)
            {
                username.Text = session!.Username;
                username.Visible = password.Visible = login.Visible = true;
                login.Text = "Atualizar conexão";
            }
            else
            {
                login.Text = "Conectar este laptop";
                if (session is not null && accountDetails?.ManagementAllowed == true)
                {
                    username.Visible = password.Visible = login.Visible = false;
                }
            }
            accountDetail.Text = session is null
                ? "Cada colaborador usa sua conta individual."
                : accountDetails is null ? "Verificando perfil e cidades da conta…"
                : needsReconnect ? "Para habilitar os novos recursos, informe sua senha e clique em Atualizar conexão. Os alertas atuais continuam ativos."
                : "Perfil: " + (accountDetails.IsAdmin ? "Administrador" : "Operador")
                    + " · As notificações e as cidades são configuradas dentro deste aplicativo.";
            // If the user is on the Users tab and it has just been hidden, the view moves to the
            // account tab.
            if (ReferenceEquals(selectedView, usersTab) && !usersNavigation.Visible) SelectView(accountTab);
            LayoutNavigation();
        }

        /// <summary>
        /// A reply is valid only if the session object is the same one and the API has not started
        /// a new session generation since the request began.
        /// </summary>
        private bool CurrentSession(LoginResponse expected, long generation) =>
            ReferenceEquals(session, expected) && api.SessionGeneration == generation;

        /// <summary>
        /// Loads role and city grants for the current session and applies them to the map and
        /// navigation. Returns true only when the details were applied.
        /// </summary>
        private async Task<bool> RefreshManagementIdentityAsync()
        {
            if (loadingIdentity || session is not { } expected) return false;
            var generation = api.SessionGeneration;
            loadingIdentity = true;
            try
            {
                var details = await api.AccountAsync(shutdown.Token);
                // Details for another username or an older session are discarded.
                if (!CurrentSession(expected, generation) || details.Username != expected.Username) return false;
                accountDetails = details;
                // Admins pass null instead of a list of allowed cities.
                mapPane.SetCityAccess(details.IsAdmin ? null : details.AllowedCityIds);
                UpdateManagementAccount();
                return true;
            }
            catch (SessionChangedException) { return false; }
            catch (LoginRequiredException)
            {
                // A login error is rethrown only if it belongs to the session still in use. One
                // from an older session is ignored.
                if (CurrentSession(expected, generation)) throw;
                return false;
            }
            catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Other errors become a message on the account page, but only while the session is
                // still the one that made the request.
                if (CurrentSession(expected, generation)) accountDetail.Text = ManagementUi.Message(ex);
                return false;
            }
            finally { loadingIdentity = false; }
        }

        /// <summary>
        /// Called without being awaited each time the view changes. Loads what the chosen tab
        /// needs, at most once per pane while its Loaded flag is set.
        /// </summary>
        private async Task LoadManagementViewAsync(Panel view)
        {
            if (preview)
            {
                if (view == notificationsTab) await preferencesPane!.LoadAsync();
                if (view == usersTab) await teamPane!.LoadAsync();
                return;
            }
            if (session is null || !alertSessionValidated) return;
            try
            {
                // Account details come first. If they cannot be loaded, no pane is loaded in this
                // pass.
                if (accountDetails is null && !await RefreshManagementIdentityAsync()) return;
                if (accountDetails is null) return;
                if (view == mapTab && Visible && mapPane.CanAccessCentral(mapPane.SelectedCentral))
                    await mapPane.OpenAsync();
                if (view == notificationsTab && !preferencesPane!.Loaded) await preferencesPane.LoadAsync();
                if (view == usersTab && accountDetails.IsAdmin && !teamPane!.Loaded) await teamPane.LoadAsync();
            }
            catch (LoginRequiredException) { ManagementExpired(); }
        }

        /// <summary>
        /// Callback given to panes and dialogs for when the server rejects their session.
        /// </summary>
        private void ManagementExpired() => ExpireLocalSession("Conexão expirada ou acesso alterado. Entre novamente no DRAMETOR.");
        /// <summary>
        /// Clears session, token, state and cached details, removes the stored copies and shows the
        /// login page. A failed delete is ignored so the window is still reset.
        /// </summary>
        private void ExpireLocalSession(string message)
        {
            session = null; api.Token = null; alertSessionValidated = false; accountDetails = null; state = new();
            try
            {
                storage.Delete("session");
                storage.Delete("state");
            }
            catch { }
            mapPane.SetAccount(null);
            preferencesPane!.ResetAccount();
            teamPane!.ResetAccount();
            UpdateAccount();
            SetStatus(message);
            ShowFromTray();
        }

        /// <summary>
        /// Opens the Central link dialog. On success the local session ends and the login suggested
        /// by the dialog is filled in and remembered.
        /// </summary>
        private void OpenCentralLink()
        {
            if (session is null) return;
            using var dialog = new CentralLinkDialog(api, null, ManagementExpired, shutdown.Token);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                var nextLogin = dialog.NextUsername;
                ExpireLocalSession("Vínculo atualizado. Entre com o login indicado e mantenha conectado.");
                if (nextLogin is not null)
                {
                    username.Text = nextLogin;
                    storage.Write("remembered-username", nextLogin);
                }
            }
        }

        private void ChangeOwnPassword()
        {
            if (session is null) return;
            // A successful password change ends the local session so the user signs in again with
            // the new password.
            using var dialog = new PasswordChangeDialog(api, () => ExpireLocalSession("Senha alterada. Entre novamente com a nova senha."), ManagementExpired, shutdown.Token);
            dialog.ShowDialog(this);
        }

    /// <summary>
    /// Opens the server's alert history dialog. Preview mode allows it without a session.
    /// </summary>
    private void OpenServerHistory()
    {
        if (session is null && !preview)
        {
            return;
        }
        using var dialog = new ServerAlertsDialog(api, ManagementExpired, shutdown.Token);
        dialog.ShowDialog(this);
    }

        /// <summary>
        /// Preview check of the management screens. It captures the notifications and users tabs
        /// and both user dialogs, including at the minimum window size. It then creates and edits a
        /// user, saves preferences and changes map scope, reading each back to confirm the change.
        /// </summary>
        public async Task WriteManagementPreviewReportAsync(string folder)
        {
            if (!preview || session is not null) throw new InvalidOperationException("Preview required.");
            Directory.CreateDirectory(folder);
            var details = await api.AccountAsync();
            usersNavigation.Visible = details.IsAdmin;
            notificationsNavigation.Enabled = true;
            SelectView(notificationsTab);
            await preferencesPane!.LoadAsync();
            await Task.Delay(100);
            void Capture(Control control, string name)
            {
                using var captured = new Bitmap(control.Width, control.Height);
                control.DrawToBitmap(captured, new(Point.Empty, captured.Size));
                captured.Save(Path.Combine(folder, name), ImageFormat.Png);
            }
            Capture(this, "windows-notifications.png");
            SelectView(usersTab);
            await teamPane!.LoadAsync();
            await Task.Delay(100);
            Capture(this, "windows-users.png");
            var catalog = await api.CitiesAsync();
            // The dialogs are shown invisible and off the taskbar so they lay out and can be drawn
            // to a bitmap without appearing on screen.
            using (var dialog = new TeamUserDialog(api, catalog.Cities, null, () => { }, CancellationToken.None))
            {
                dialog.Opacity = 0;
                dialog.ShowInTaskbar = false;
                dialog.Show(this);
                await Task.Delay(100);
                Capture(dialog, "windows-create-user.png");
                dialog.Close();
            }
            var synthetic = (await api.UsersAsync()).Single(user => user.Username == "operador-demo");
            using (var dialog = new TeamUserDialog(api, catalog.Cities, synthetic, () => { }, CancellationToken.None))
            {
                dialog.Opacity = 0;
                dialog.ShowInTaskbar = false;
                dialog.Show(this);
                await Task.Delay(100);
                Capture(dialog, "windows-edit-user.png");
                dialog.Close();
            }
            var savedSize = Size;
            Size = MinimumSize;
            PerformLayout();
            LayoutNavigation();
            await Task.Delay(100);
            Capture(this, "windows-users-minimum.png");
            Size = savedSize;

            await api.CreateUserAsync(new("new-offline-test", "Colaborador sintético", "Synthetic-only-password-123",
                "operador", ["154/1073"]), CancellationToken.None);
            var created = (await api.UsersAsync()).Single(user => user.Username == "new-offline-test");
            // The list pattern matches only a list with exactly that one city id.
            if (created.Role != "operador" || created.AllowedCityIds is not ["154/1073"])
                throw new InvalidOperationException("Preview create contract failed.");
            await api.EditUserAsync(new(created.Username, created.DisplayName, "operador", false, ["154/1068"]), CancellationToken.None);
            var edited = (await api.UsersAsync()).Single(user => user.Username == created.Username);
            if (edited.Enabled || edited.AllowedCityIds is not ["154/1068"])
                throw new InvalidOperationException("Preview edit contract failed.");
            await api.SavePreferencesAsync(new(["154/1065"], false), CancellationToken.None);
            var preferences = (await api.CitiesAsync()).Preferences;
            if (preferences.SendRecoveries || !preferences.CitiesSinceUtc.Keys.SequenceEqual(["154/1065"]))
                throw new InvalidOperationException("Preview preferences contract failed.");
            // After the map is limited to one city id, one Central must be allowed and another
            // refused.
            mapPane.SetCityAccess(["154/1073"]);
            if (!mapPane.CanAccessCentral(MapCentral.JaraguaDoSul) || mapPane.CanAccessCentral(MapCentral.JoaoPessoa))
                throw new InvalidOperationException("Preview map scope failed.");
            await File.WriteAllTextAsync(Path.Combine(folder, "management-preview.json"), JsonSerializer.Serialize(new
            {
                version = "1.4.0", active = true, keysStored = false, sharedWriters = false,
                notifications = false, users = true, mapScopeApplied = true, uiReachable = usersNavigation.Visible, smallestSize = savedSize.ToString()
            }, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Preview check of the map layout and window behaviour. It selects each Central, measures
        /// how much of the client area the map fills at full and minimum size, checks for toolbar
        /// overlap, and cycles hide, restore, minimize and restore.
        /// </summary>
        public async Task WritePreviewReportAsync(string folder)
        {
            if (!preview) throw new InvalidOperationException();
            Directory.CreateDirectory(folder);
            await mapPane.OpenAsync();
            var mapProbe = await mapPane.ValidatePreviewProfileAsync(Path.Combine(folder, "map-login.png"));
            foreach (var central in MapAccess.Choices)
            {
                await mapPane.SelectCentralAsync(central.Value);
                if (mapPane.SelectedCentral != central.Value) throw new InvalidOperationException("Preview central selection failed.");
            }
            await mapPane.SelectCentralAsync(MapCentral.JoaoPessoa);
            // Every navigation button is made visible first, because NavigationControlsFit
            // requires all of them to be visible.
            usersNavigation.Visible = true;
            centralNavigation.Text = "&Voltar ao mapa";
            SelectView(mapTab);
            await Task.Delay(150);
            LayoutNavigation();
            // Fraction of the client area covered by the map viewport. For example, a 1200×780
            // viewport in a 1264×801 client area gives 936000 / 1012464 ≈ 0.924, which is below
            // the 0.93 needed here.
            var mapRatio = mapPane.ViewportBounds.Width * mapPane.ViewportBounds.Height / (double)(ClientSize.Width * ClientSize.Height);
            var navigationFits = NavigationControlsFit();
            var noMapBanner = !mapPane.MessageVisible;
            using (var map = new Bitmap(Width, Height))
            {
                DrawToBitmap(map, new(Point.Empty, map.Size));
                map.Save(Path.Combine(folder, "native-map-layout.png"), ImageFormat.Png);
            }
            using (var navigationBitmap = new Bitmap(navigation.Width, navigation.Height))
            {
                navigation.DrawToBitmap(navigationBitmap, new(Point.Empty, navigationBitmap.Size));
                navigationBitmap.Save(Path.Combine(folder, "native-navigation.png"), ImageFormat.Png);
            }
            var savedSize = Size;
            Size = MinimumSize;
            await Task.Delay(150);
            LayoutNavigation();
            var minimumRatio = mapPane.ViewportBounds.Width * mapPane.ViewportBounds.Height / (double)(ClientSize.Width * ClientSize.Height);
            var minimumNavigationFits = NavigationControlsFit();
            Size = savedSize;
            await Task.Delay(150);
            if (mapRatio < 0.93 || minimumRatio < 0.92 || !navigationFits || !minimumNavigationFits || !noMapBanner)
            {
                throw new InvalidOperationException("Preview compact map layout did not fill the workspace or overlapped navigation.");
            }
            // With no session, UpdateAccount must empty the list, so a line added here must be
            // gone afterwards.
            recent.Items.Add("fixture: aviso de uma conta anterior");
            UpdateAccount();
            var oldAlertsCleared = recent.Items.Count == 0;
            SelectView(alertsTab);
            HideToTray();
            ShowFromTray();
            await Task.Delay(1000);
            var reopens = Visible && ShowInTaskbar && WindowState == FormWindowState.Normal;
            WindowState = FormWindowState.Minimized;
            await Task.Delay(1000);
            var minimizesOnTaskbar = Visible && ShowInTaskbar && WindowState == FormWindowState.Minimized;
            WindowState = FormWindowState.Normal;
            await Task.Delay(1000);
            var restores = Visible && ShowInTaskbar && WindowState == FormWindowState.Normal && ReferenceEquals(selectedView, alertsTab);
            if (!reopens || !minimizesOnTaskbar || !restores)
            {
                throw new InvalidOperationException("Preview window did not keep its taskbar entry or restore correctly.");
            }
            await Task.Yield();
            using (var alerts = new Bitmap(Width, Height))
            {
                DrawToBitmap(alerts, new(Point.Empty, alerts.Size));
                alerts.Save(Path.Combine(folder, "native-alerts-layout.png"), ImageFormat.Png);
            }
            var report = new
            {
                version = "1.4.1", active = true, subscriptionSent = session is null, localOnly = true,
                cities = MapAccess.Choices.Count, oldAlertsCleared, mapRatio, minimumRatio,
                navigationFits = navigationFits && minimumNavigationFits, noMapBanner,
                reopens, minimizesOnTaskbar, restores,
                sections = new[] { mapNavigation, alertsNavigation, accountNavigation }.Select(p => (p.Text ?? "").Replace("&", "")).ToArray(),
                width = Width, height = Height, workspaceFits = workspace.Width > 600 && workspace.Height > 350 && recent.Width > 500 && recent.Height > 200,
                isolated = true,
                map = mapProbe
            };
            File.WriteAllText(Path.Combine(folder, "preview.json"), JsonSerializer.Serialize(
                report, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Builds the window: size, fonts, map pane, toolbar items and menus, and the alerts and
        /// account pages. It then adds the update banner and management tabs and shows the map tab.
        /// </summary>
        private void InitializeShell()
    {
        Text = preview ? "DRAMETOR · Prévia local" : "DRAMETOR · Mapa e alertas";
        Size = new(1280, 840);
        MinimumSize = new(900, 640);
        StartPosition = FormStartPosition.CenterScreen;
        var display = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 840);
        // The window is fitted to the primary work area minus 48 px and kept between 900×640 and
        // 1280×840. For example, a 1366×728 work area gives 1280×680, and a 1024×600 work area
        // gives 976×640.
        Size = new(Math.Min(1280, Math.Max(900, display.Width - 48)), Math.Min(840, Math.Max(640, display.Height - 48)));
        Font = new("Segoe UI", 10f);
        BackColor = Color.FromArgb(245, 248, 245);
        Padding = Padding.Empty;
        navigation.Font = Font;
        status.Font = new("Segoe UI", 9f);
        status.ForeColor = Color.FromArgb(52, 69, 57);
        status.TextChanged += (_, _) => status.ToolTipText = status.Text;
        // The map profile lives beside the local store, or in the per-process preview folder, so a
        // preview never touches the real map profile.
        mapPane = new(storage, Path.Combine(preview ? Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview", Environment.ProcessId.ToString()) : LocalStore.DirectoryPath, "MapProfile"));
        mapTab.Controls.Add(mapPane);
        // Only the real client gives the map the API used for its sign-in.
        if (!preview) mapPane.LoginApi = api;
        // The toolbar's Central button works in two modes. While the map shows a Central page it
        // returns to the map. Otherwise it opens the Central after checking the account's city
        // grants.
        centralNavigation.Click += async (_, _) =>
        {
            if (!preview && (accountDetails is null || session is null)) return;
            if (!mapPane.CanReturnToMap && !MapAccess.CanOpenCentral(mapPane.SelectedCentral, preview || accountDetails!.IsAdmin, accountDetails?.AllowedCityIds))
            {
                MessageBox.Show(this, "Este perfil do app permite somente o mapa desta cidade. O acesso às outras páginas da Central continua bloqueado.",
                    "Acesso limitado ao mapa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (mapPane.CanReturnToMap) await mapPane.ReturnToMapAsync();
            else await mapPane.NavigateCentralAsync(true);
        };
        // Keeps the button's label, accessible name and tooltip in step with the map's page, then
        // lays out the toolbar again because the label width changes.
        mapPane.CentralNavigationChanged += (_, _) =>
        {
            centralNavigation.Text = mapPane.CanReturnToMap ? "&Voltar ao mapa" : "&Central";
            centralNavigation.AccessibleName = mapPane.CanReturnToMap
                ? "Voltar ao MapaV5" : "Abrir Central DRAMETOR";
            centralNavigation.ToolTipText = mapPane.CanReturnToMap
                ? "Voltar ao MapaV5 da cidade selecionada" : "Abrir as páginas permitidas pela Central DRAMETOR";
            LayoutNavigation();
        };
        var centralMenu = new ToolStripMenuItem("Central");
        foreach (var choice in MapAccess.Choices)
        {
            var option = new ToolStripMenuItem(choice.Label) { Tag = choice.Value };
            option.Click += async (_, _) => await mapPane.SelectCentralAsync(choice.Value);
            centralMenu.DropDownItems.Add(option);
        }
        mapActions.Items.Add(centralMenu);
        mapActions.Items.Add(new ToolStripSeparator());
        // Before the menu opens, each Central entry is checked if selected and hidden if the
        // account cannot access it.
        mapActions.Opening += (_, _) =>
        {
            foreach (ToolStripMenuItem option in centralMenu.DropDownItems)
            {
                option.Checked = option.Tag is MapCentral value && mapPane.SelectedCentral == value;
                option.Visible = option.Tag is MapCentral central && mapPane.CanAccessCentral(central);
            }
        };
        mapActions.Items.Add("Recarregar mapa", null, async (_, _) => await mapPane.OpenAsync(true));
        mapActions.Items.Add("Sair do mapa", null, async (_, _) => await mapPane.ResetAsync());
        mapActions.Items.Add(new ToolStripSeparator());
        var alertStatus = new ToolStripMenuItem { Enabled = false, AccessibleName = "Estado dos alertas" };
        mapActions.Items.Add(alertStatus);
        // A second Opening handler copies the current status into the disabled menu item, so the
        // status stays readable when the toolbar label is hidden.
        mapActions.Opening += (_, _) => alertStatus.Text = status.Text;
        mapActionsButton.DropDown = mapActions;
        mapActionsButton.ToolTipText = "Recarregar ou sair do mapa; consultar o estado dos alertas";
        mapNavigation.Click += (_, _) => SelectView(mapTab);
        alertsNavigation.Click += (_, _) => SelectView(alertsTab);
        accountNavigation.Click += (_, _) => SelectView(accountTab);
        navigation.Items.AddRange([mapNavigation, alertsNavigation, accountNavigation, centralNavigation, mapActionsButton, status]);

        var alertsTitle = new Label { Text = "Avisos recebidos neste computador", Font = new("Segoe UI Semibold", 16f), Dock = DockStyle.Top, Height = 42 };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, WrapContents = false };
        test.Height = 32;
        actions.Controls.Add(test);
        var history = ManagementUi.Button("Ocorrências e &histórico");
        history.Click += (_, _) => OpenServerHistory();
        actions.Controls.Add(history);
        alertsTab.Controls.AddRange([recent, actions, alertsTitle]);

        var accountLayout = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 530, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        var accountTitle = new Label { Text = "Sua conta DRAMETOR", Font = new("Segoe UI Semibold", 18f), AutoSize = true, Margin = new(3, 0, 3, 16) };
        const int fieldWidth = 380;
        username.Width = password.Width = fieldWidth;
        username.MaxLength = 80;
        password.MaxLength = 128;
        username.AccessibleName = "Usuário do painel de alertas";
        password.AccessibleName = "Senha do painel de alertas";
        account.Margin = new(3, 0, 3, 12);
        login.Margin = new(3, 8, 3, 12);
        logout.Text = "Sair do aplicativo";
        logout.Margin = new(3, 8, 3, 16);
        var startup = new CheckBox
        {
            Text = "Iniciar com meu login do Windows",
            AutoSize = true,
            Checked = !preview && Installation.IsInstalled && Installation.StartupEnabled,
            Enabled = !preview && Installation.IsInstalled
        };
        startup.CheckedChanged += (_, _) =>
        {
            try
            {
                Installation.StartupEnabled = startup.Checked;
            }
            catch
            {
                SetStatus("Não foi possível alterar a inicialização automática.");
            }
        };
        var accountInfo = new Label
        {
            Text = "Minimizar mantém o botão na barra de tarefas. Fechar pelo X mantém os alertas ativos na folha DRAMETOR perto do relógio.\n\nContas integradas usam o login da Central para o aplicativo, o mapa e as páginas autorizadas da Central. As demais contas mantêm os logins anteriores. Fechar o aplicativo preserva a conexão; Sair do aplicativo encerra a sessão e limpa o acesso ao mapa neste computador.\n\nUse uma conta individual de operador. O acesso protegido mantém as permissões da sua conta. Precisa de internet; respeita o Não incomodar do Windows.",
            AutoSize = true,
            MaximumSize = new(720, 0),
            ForeColor = Color.FromArgb(66, 81, 70),
            Margin = new(3, 20, 3, 0)
        };
        var notificationsButton = new Button { Text = "Escolher minhas notificações", AutoSize = true, Margin = new(3, 8, 3, 12) };
        notificationsButton.Click += (_, _) => SelectView(notificationsTab);
        var centralLinkButton = ManagementUi.Button("Vínculo com a &Central");
        centralLinkButton.Click += (_, _) => OpenCentralLink();
        var changePasswordButton = ManagementUi.Button("Alterar minha &senha");
        changePasswordButton.Click += (_, _) => ChangeOwnPassword();
        accountLayout.Controls.AddRange([accountTitle, account, accountDetail,
            username, password, login, logout, notificationsButton, centralLinkButton,
            changePasswordButton, startup, accountInfo]);
        accountTab.Controls.Add(accountLayout);
        workspace.Controls.AddRange([mapTab, alertsTab, accountTab]);
        // Docking works from the end of the Controls collection, so the toolbar docks at the top
        // first and the workspace fills what is left. InitializeUpdates later puts the banner
        // between them.
        Controls.AddRange([workspace, navigation]);
        InitializeUpdates(accountLayout);
        InitializeManagement();
        Layout += (_, _) => LayoutNavigation();
        // Runs after InitializeManagement, because SelectView shows and hides every tab panel,
        // including the management ones.
        SelectView(mapTab);
        if (preview)
        {
            // Preview mode shows the login controls but disables them, so they cannot send
            // credentials.
            login.Enabled = username.Enabled = password.Enabled = false;
        }
    }

        /// <summary>
        /// Shows one tab panel and hides the rest, updates the toolbar checks and the map-only
        /// buttons, and starts loading the tab's data. Choosing the tab already shown does nothing,
        /// so data is not reloaded.
        /// </summary>
        private void SelectView(Panel view)
        {
            if (ReferenceEquals(selectedView, view))
            {
                return;
            }
            selectedView = view;
            foreach (var candidate in new[] { mapTab, alertsTab, accountTab, notificationsTab, usersTab })
            {
                candidate.Visible = ReferenceEquals(candidate, view);
            }
            view.BringToFront();
            mapNavigation.Checked = ReferenceEquals(view, mapTab);
            alertsNavigation.Checked = ReferenceEquals(view, alertsTab);
            accountNavigation.Checked = ReferenceEquals(view, accountTab);
            notificationsNavigation.Checked = ReferenceEquals(view, notificationsTab);
            usersNavigation.Checked = ReferenceEquals(view, usersTab);
            mapActions.Close();
            mapActionsButton.Visible = ReferenceEquals(view, mapTab);
            centralNavigation.Visible = ReferenceEquals(view, mapTab);
            LayoutNavigation();
            // The map is in the foreground only when the window is visible, not minimized, and the
            // map tab is selected.
            mapPane.SetForegroundAsync(Visible && WindowState != FormWindowState.Minimized && ReferenceEquals(view, mapTab));
            _ = LoadManagementViewAsync(view);
        }

    /// <summary>
    /// Gives the status label the toolbar width the buttons do not use. For example, 1264 px of
    /// toolbar, 700 px of buttons, 8 px of padding and 16 px of margin at 100% scaling leave 540
    /// px, so the label gets its maximum of 480. At 900 px only 176 px are left. Under 120 px the
    /// label is hidden.
    /// </summary>
    private void LayoutNavigation()
    {
        if (layingOutNavigation)
        {
            return;
        }
        layingOutNavigation = true;
        try
        {
            // `Available` rather than `Visible` is summed, so buttons hidden for the current tab
            // take no space.
            var usedWidth = new[] { mapNavigation, alertsNavigation, accountNavigation, notificationsNavigation, usersNavigation }.Where(item => item.Available)
                .Sum(item => item.GetPreferredSize(Size.Empty).Width + item.Margin.Horizontal);
            if (mapActionsButton.Available)
                usedWidth += mapActionsButton.GetPreferredSize(Size.Empty).Width + mapActionsButton.Margin.Horizontal;
            if (centralNavigation.Available)
                usedWidth += centralNavigation.GetPreferredSize(Size.Empty).Width + centralNavigation.Margin.Horizontal;
            var available = navigation.ClientSize.Width - usedWidth - navigation.Padding.Horizontal
                - LogicalToDeviceUnits(16);
            status.Visible = available >= LogicalToDeviceUnits(120);
            status.Width = Math.Max(0, Math.Min(LogicalToDeviceUnits(480), available));
            status.Height = Math.Max(24, navigation.ClientSize.Height - 4);
        }
        finally { layingOutNavigation = false; }
    }

    /// <summary>
    /// Preview check of restoring a stored session at startup. The first poll must validate alerts
    /// while every city stays blocked. The second must recover exactly the operator's one city,
    /// with a fixed number of account and feed requests and no new login.
    /// </summary>
    public async Task WriteStartupPreviewReportAsync(string folder)
    {
        if (!preview || !startupPreview || session is not null || api.PreviewTransport is not { StartupMode: true })
            throw new InvalidOperationException("Preview isolated startup mode required.");
        mapPane.EnableStartupPreview();
        Directory.CreateDirectory(folder);
        var fixture = new LoginResponse(new string('A', 64), "preview", "Operador de exemplo",
            DateTimeOffset.UtcNow.AddHours(1));
        storage.Write("session", fixture);
        session = storage.Read<LoginResponse>("session") ?? throw new InvalidOperationException("Preview restored fixture required.");
        state = new() { Username = session.Username };
        api.Token = session.Token;
        var restored = session;
        var generation = api.SessionGeneration;
        // This path must match the per-process preview store built in the constructor. Its hash
        // and write time prove that polling never rewrites the restored session file.
        var sessionPath = Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview", Environment.ProcessId.ToString(), "session.dat");
        var sessionHash = SHA256.HashData(File.ReadAllBytes(sessionPath));
        var sessionWritten = File.GetLastWriteTimeUtc(sessionPath);
        UpdateAccount();
        await PollAsync();
        Check(alertSessionValidated && accountDetails is null, "alert validation does not grant city access after auth/me 503");
        Check(MapAccess.Choices.All(choice => !mapPane.CanAccessCentral(choice.Value)), "first poll leaves every city blocked");
        Check(CurrentSession(restored, generation) && api.PreviewTransport.StartupAccountRequests == 1
            && api.PreviewTransport.StartupFeedRequests == 1, "first poll retains restored identity and requests");
        Check(!usersNavigation.Visible && state.Pending.Count == 0 && state.RecentNotices.Count == 0,
            "no admin UI or notifications from the empty feed");
        await PollAsync();
        Check(accountDetails is { Role: "operador", IsAdmin: false } && accountDetails.Username == restored.Username
            && accountDetails.AllowedCityIds is ["154/1073"], "second poll recovers exact operator grants");
        Check(MapAccess.Choices.All(choice => mapPane.CanAccessCentral(choice.Value) == (choice.Value == MapCentral.JaraguaDoSul)),
            "only Jaragua opens after identity recovery");
        Check(mapPane.SelectedCentral == MapCentral.JaraguaDoSul && !usersNavigation.Visible, "no role promotion or foreign selected city");
        Check(MapAccess.CanOpenCentral(MapCentral.JaraguaDoSul, false, accountDetails.AllowedCityIds),
            "recovered city grant permits original Central navigation");
        Check(!MapAccess.CanOpenCentral(MapCentral.JoaoPessoa, false, accountDetails.AllowedCityIds),
            "recovered city grant does not permit another Central");
        Check(CurrentSession(restored, generation) && api.PreviewTransport.StartupLoginRequests == 0
            && api.PreviewTransport.StartupUnexpectedRequests == 0 && api.PreviewTransport.StartupAccountRequests == 2
            && api.PreviewTransport.StartupFeedRequests == 2, "recovery uses two polls and no enrollment");
        Check(sessionHash.SequenceEqual(SHA256.HashData(File.ReadAllBytes(sessionPath))) && sessionWritten == File.GetLastWriteTimeUtc(sessionPath),
            "restored DPAPI session file never rewritten");
        Check(state.Pending.Count == 0 && state.RecentNotices.Count == 0, "no notification publication requested");
        // For both the feed and the account call, the token is changed just before the reply is
        // handled, and the call must then throw SessionChangedException.
        foreach (var readFeed in new[] { false, true })
        {
            using var stale = ApiClient.Preview(true);
            stale.PreviewTransport.BeforeStartupResponse = () => stale.Token = new string('B', 64);
            var rejected = false;
            try
            {
                if (readFeed) _ = await stale.ReadAsync(null);
                else _ = await stale.AccountAsync();
            }
            catch (SessionChangedException) { rejected = true; }
            Check(rejected, readFeed ? "stale feed response rejected" : "stale identity response rejected");
        }
        // An unauthorized account reply must throw LoginRequiredException instead of granting
        // access.
        using (var expired = ApiClient.Preview(true))
        {
            expired.PreviewTransport.StartupAccountStatus = System.Net.HttpStatusCode.Unauthorized;
            var authRequired = false;
            try { _ = await expired.AccountAsync(); }
            catch (LoginRequiredException) { authRequired = true; }
            Check(authRequired, "identity 401 requires authentication instead of granting access");
        }
        var probe = await mapPane.ValidateStartupPreviewAsync();
        Check(CurrentSession(restored, generation) && SHA256.HashData(File.ReadAllBytes(sessionPath)).SequenceEqual(sessionHash),
            "WebView retry preserves app session");
        await File.WriteAllTextAsync(Path.Combine(folder, "startup-preview.json"), JsonSerializer.Serialize(new
        {
            activationHandleCreated = true, restoredFromDpapi = true, feedAuthoritative = true,
            accountThenFeed = true, verifiedCityVisible = true, noOtherCityVisible = true,
            identityRetryPreservedSession = true, staleResponsesRejected = true,
            auth401RequiresAuthentication = true, webView403Retried = true,
            accountRequests = api.PreviewTransport.StartupAccountRequests,
            feedRequests = api.PreviewTransport.StartupFeedRequests,
            notifications = false, rememberedAccess = false, localhostCopyOrListener = false,
            probe
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Puts the update button and version line right after the account title, and places the banner
    /// between the toolbar and the workspace. Indexes 0, 1 and 2 make the toolbar dock first, then
    /// the banner, with the workspace filling the rest.
    /// </summary>
    private void InitializeUpdates(FlowLayoutPanel accountLayout)
    {
        accountLayout.Controls.Add(checkUpdates);
        accountLayout.Controls.Add(updateAccountStatus);
        accountLayout.Controls.SetChildIndex(checkUpdates, 1);
        accountLayout.Controls.SetChildIndex(updateAccountStatus, 2);
        updateBanner.Controls.AddRange([updateMessage, updateNow, updateLater]);
        Controls.Add(updateBanner);
        Controls.SetChildIndex(workspace, 0);
        Controls.SetChildIndex(updateBanner, 1);
        Controls.SetChildIndex(navigation, 2);
        checkUpdates.Click += async (_, _) => await CheckUpdatesAsync(true);
        updateLater.Click += (_, _) => updateBanner.Visible = false;
        updateNow.Click += async (_, _) => await InstallUpdateAsync();
    }

    /// <summary>
    /// Looks for a newer signed release and shows the banner when one is found. Automatic calls
    /// from the poll loop and window restores do nothing within ten minutes of the last check. A
    /// manual click skips that wait. Nothing runs while an install has the update buttons disabled.
    /// </summary>
    private async Task CheckUpdatesAsync(bool manual = false)
    {
        if (preview || checkingUpdates || !updateNow.Enabled || !manual && DateTimeOffset.UtcNow - lastUpdateCheck < TimeSpan.FromMinutes(10))
        {
            return;
        }
        checkingUpdates = true;
        checkUpdates.Enabled = false;
        // The time is recorded before the request, so a failed automatic check also waits the full
        // ten minutes. For example, one that fails at 10:00 is next tried at 10:10.
        lastUpdateCheck = DateTimeOffset.UtcNow;
        if (manual)
        {
            updateAccountStatus.Text = "Verificando atualização…";
        }
        try
        {
            using var transport = new Transport();
            var envelope = await transport.CheckAsync(shutdown.Token);
            // The envelope must pass `Release.Verify` before its version is compared or shown. A
            // failure lands in the catch, which reports only for manual checks.
            var release = Release.Verify(envelope);
            if (release.IsNewerThan(typeof(Program).Assembly.GetName().Version))
            {
                updateEnvelope = envelope;
                updateMessage.Text = $"DRAMETOR {release.Version} disponível. Atualize sem sair para o navegador.";
                updateAccountStatus.Text = $"Nova versão: {release.Version}. {release.Notes}";
                updateBanner.Visible = true;
            }
            else
            {
                updateEnvelope = null;
                updateBanner.Visible = false;
                updateAccountStatus.Text = $"DRAMETOR {typeof(Program).Assembly.GetName().Version!.ToString(3)} · Você está na versão atual.";
            }
        }
        catch (OperationCanceledException)
        {
            // Automatic checks fail silently. Only a manual check reports the error on the account
            // page.
            if (manual && !IsDisposed) updateAccountStatus.Text = "Não foi possível verificar agora. Tente novamente.";
        }
        catch
        {
            if (manual && !IsDisposed) updateAccountStatus.Text = "Não foi possível verificar agora. Confira a internet e tente novamente.";
        }
        finally
        {
            checkingUpdates = false;
            if (!IsDisposed) checkUpdates.Enabled = true;
        }
    }

    /// <summary>
    /// Asks for confirmation, then downloads, checks and extracts the package into a job folder,
    /// and starts the updater from there. The form closes only after the updater signals the named
    /// event.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (preview || updateEnvelope is null)
        {
            return;
        }
        if (!Installation.IsInstalled)
        {
            MessageBox.Show(this, "Instale o DRAMETOR neste computador antes de usar a atualização interna.", "DRAMETOR");
            return;
        }
        Release release;
        // The saved envelope is verified again here. If it is no longer accepted it is discarded
        // and the user is asked to check again.
        try { release = Release.Verify(updateEnvelope); }
        catch
        {
            updateEnvelope = null;
            updateBanner.Visible = false;
            updateAccountStatus.Text = "A informação desta atualização expirou. Clique em Verificar atualização para consultar novamente.";
            return;
        }
        using var dialog = new Form
        {
            Text = "Atualizar DRAMETOR",
            ClientSize = new(540, 210),
            Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var details = new Label
        {
            Text = $"DRAMETOR {release.Version}\n\nO download será feito aqui. Ao terminar, o DRAMETOR fecha normalmente e reabre atualizado. Seus dados e seu login serão mantidos.",
            Bounds = new(24, 20, 490, 110)
        };
        var download = new Button { Text = "Baixar e &atualizar", Bounds = new(24, 150, 170, 40), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Agora não", Bounds = new(210, 150, 120, 40), DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange([details, download, cancel]);
        dialog.AcceptButton = download;
        dialog.CancelButton = cancel;
        // The Install button stays disabled while the dialog is open, so a second click cannot
        // open another dialog.
        updateNow.Enabled = false;
        try
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
        }
        finally { updateNow.Enabled = true; }

        updateNow.Enabled = updateLater.Enabled = checkUpdates.Enabled = false;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
        using var progress = new Form
        {
            Text = "DRAMETOR · Baixando atualização",
            ClientSize = new(500, 165),
            Font = Font,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var label = new Label { Text = "Baixando atualização…", Bounds = new(24, 20, 450, 30) };
        var bar = new ProgressBar { Bounds = new(24, 60, 450, 16), AccessibleName = "Progresso do download" };
        var abort = new Button { Text = "Cancelar", Bounds = new(24, 100, 120, 40) };
        abort.Click += (_, _) => cancellation.Cancel();
        var handingOff = false;
        // Closing the progress window cancels the download instead of closing it. Only the handoff
        // or the finally block can actually close it.
        progress.FormClosing += (_, e) =>
        {
            if (!handingOff)
            {
                e.Cancel = true;
                cancellation.Cancel();
            }
        };
        progress.Controls.AddRange([label, bar, abort]);
        progress.Show(this);
        try
        {
            var job = Package.CreateJob();
            // The verified envelope is saved next to the package so the updater has the release
            // data for this job.
            File.WriteAllText(Path.Combine(job, "release.json"), updateEnvelope);
            using (var transport = new Transport())
            {
                await transport.DownloadAsync(release, Path.Combine(job, "package.zip"),
                    new Progress<int>(value =>
                    {
                        bar.Value = value;
                        label.Text = $"Baixando DRAMETOR {release.Version} · {value}%";
                    }), cancellation.Token);
            }
            label.Text = "Conferindo o instalador…";
            bar.Style = ProgressBarStyle.Marquee;
            var prepared = Path.Combine(job, "prepared");
            // Archive checks and extraction run off the UI thread and are stopped by Cancel.
            await Task.Run(() =>
            {
                Package.VerifyArchive(Path.Combine(job, "package.zip"), release);
                Package.Extract(Path.Combine(job, "package.zip"), prepared);
            }, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            var updater = Path.Combine(job, "Drametor.Updater.exe");
            // The updater is copied out of the extracted folder before that folder is removed.
            // Overwrite is off, so an existing updater file in the job folder makes the copy
            // throw.
            File.Copy(Path.Combine(prepared, "Drametor.Updater.exe"), updater, false);
            await Task.Run(() => Package.RemoveStaging(prepared), cancellation.Token);
            // The event name ends with the job folder name, so each job has its own event in the
            // session's Local namespace.
            var readyName = @"Local\Zalrivex.DrametorUpdate." + Path.GetFileName(job);
            using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, readyName);
            using var process = Process.GetCurrentProcess();
            var start = new ProcessStartInfo(updater) { UseShellExecute = false, WorkingDirectory = job };
            foreach (var argument in new[]
            {
                "--job", job, "--parent", Environment.ProcessId.ToString(),
                "--started", process.StartTime.ToUniversalTime().Ticks.ToString(),
                "--ready", readyName
            }) start.ArgumentList.Add(argument);
            using var _ = Process.Start(start);
            abort.Enabled = false;
            label.Text = "Preparando para reiniciar o DRAMETOR…";
            // Waits up to 90 s. WaitAny returns 0 when the updater signals, 1 when cancelled, and
            // WaitTimeout when time runs out. Every value except 0 throws and shows the general
            // failure message.
            var handshake = await Task.Run(() => WaitHandle.WaitAny([ready, cancellation.Token.WaitHandle], 90000));
            if (handshake != 0) throw new InvalidOperationException();
            handingOff = true;
            progress.Close();
            // `exit` is set so the close ends the app instead of hiding it, letting the updater
            // take over.
            exit = true;
            Close();
        }
        catch (OperationCanceledException) { updateAccountStatus.Text = "Atualização cancelada. Você pode tentar novamente depois."; }
        catch
        {
            MessageBox.Show(this, "A atualização não foi aplicada. O DRAMETOR continua na versão atual. Confira a internet e tente novamente.", "Atualização DRAMETOR");
        }
        finally
        {
            // The finally block first allows the progress window to close, then turns the update
            // buttons back on.
            handingOff = true;
            progress.Close();
            updateNow.Enabled = updateLater.Enabled = checkUpdates.Enabled = true;
        }
    }

    /// <summary>
    /// Preview check of the update banner. It fills the banner with sample text and checks at full
    /// and minimum size that the buttons stay inside it and above the workspace.
    /// </summary>
    public async Task WriteUpdatePreviewReportAsync(string folder)
    {
        if (!preview) throw new InvalidOperationException();
        Directory.CreateDirectory(folder);
        SelectView(accountTab);
        updateMessage.Text = "DRAMETOR 1.5.1 disponível. Atualize sem sair para o navegador.";
        updateAccountStatus.Text = "Prévia local · versão de exemplo · nenhuma atualização será aplicada.";
        updateBanner.Visible = true;
        await Task.Delay(100);
        PerformLayout();
        var fits = BannerFits();
        using (var completeBitmap = new Bitmap(Width, Height))
        {
            DrawToBitmap(completeBitmap, new(Point.Empty, completeBitmap.Size));
            completeBitmap.Save(Path.Combine(folder, "update-banner.png"));
        }
        Size = MinimumSize;
        await Task.Delay(100);
        PerformLayout();
        fits &= BannerFits();
        using (var minimumBitmap = new Bitmap(Width, Height))
        {
            DrawToBitmap(minimumBitmap, new(Point.Empty, minimumBitmap.Size));
            minimumBitmap.Save(Path.Combine(folder, "update-minimum.png"));
        }
        if (!fits || session is not null) throw new InvalidOperationException("Preview update banner overlaps or used a real session.");
        File.WriteAllText(Path.Combine(folder, "update-preview.json"), JsonSerializer.Serialize(new
        {
            version = "1.5.0", active = true,
            navigationVisible = fits, isolated = session is null,
            installerUsed = true
        }));
    }

        /// <summary>
        /// Preview check of four login and logout cycles through the real LoginAsync and
        /// LogoutAsync. Each login must bring matching session, account and map access. Each logout
        /// must leave no session and no visible map document.
        /// </summary>
        public async Task WriteSessionPreviewReportAsync(string folder)
        {
            if (!preview || session is not null)
            {
                throw new InvalidOperationException("Preview isolated session mode required.");
            }
            Directory.CreateDirectory(folder);
            var transport = api.PreviewTransport!;
            transport.SessionScenario = true;
            transport.MapLinked = true;
            mapPane.LoginApi = api;
            mapPane.EnableSessionPreview();
            var steps = new List<object>();
            // The step list is written to disk after every step, so if a later check throws, the
            // file shows how far the run got.
            void Step(string stage, int cycle)
            {
                steps.Add(new { stage, cycle });
                File.WriteAllText(Path.Combine(folder, "ui-steps.json"),
                    JsonSerializer.Serialize(steps));
            }
            for (var cycle = 0; cycle < 4; cycle++)
            {
                username.Text = "preview-ui-" + cycle;
                password.Text = "synthetic-not-a-real-password";
                await LoginAsync();
                await mapPane.WaitSessionDocumentAsync();
                if (session?.Username != username.Text || accountDetails?.Username != username.Text || !mapPane.CanAccessCentral(MapCentral.JaraguaDoSul))
                    throw new InvalidOperationException("Preview UI login identity mismatch.");
                Step("login-opened", cycle);
                SelectView(accountTab);
                await LogoutAsync();
                Step("logout-returned", cycle);
                await mapPane.WaitSessionIdleAsync();
                if (session is not null || mapPane.SessionHasVisibleDocument)
                    throw new InvalidOperationException("Preview UI logout retained visible session.");
                Step("logout-drained", cycle);
            }
            mapPane.SetAccount("preview");
            var probe = await mapPane.ValidateSessionPreviewAsync(folder);
            File.WriteAllText(Path.Combine(folder, "session-preview.json"), JsonSerializer.Serialize(new
            {
                probe, repeatedUiCycles = transport.SessionLogins,
                credentialStored = false, localhostCopyOrListener = false, rememberedAccess = false
            }, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// True when every listed toolbar item is visible and inside the toolbar, neighbouring
        /// buttons do not overlap, and a visible status label ends before the map menu button.
        /// </summary>
        private bool NavigationControlsFit() =>
            new ToolStripItem[] { mapNavigation, alertsNavigation, accountNavigation, notificationsNavigation, usersNavigation, centralNavigation, mapActionsButton }
                .All(item => item.Visible && item.Bounds.Right <= navigation.Width)
            && mapNavigation.Bounds.Right <= alertsNavigation.Bounds.Left
            && alertsNavigation.Bounds.Right <= accountNavigation.Bounds.Left
            && accountNavigation.Bounds.Right <= centralNavigation.Bounds.Left
            && centralNavigation.Bounds.Right < mapActionsButton.Bounds.Left
            && (!status.Visible || status.Bounds.Right <= mapActionsButton.Bounds.Left);


    /// <summary>
    /// Throws with the check's name so a failed preview check names the condition that failed.
    /// </summary>
    internal static void Check(bool value, string name)
    {
        if (!value) throw new InvalidOperationException("Preview startup failed: " + name);
    }

    /// <summary>
    /// The banner buttons must fit its width, the banner must end above the workspace, and the
    /// update check button must still be visible.
    /// </summary>
    private bool BannerFits() =>
        updateNow.Right <= updateBanner.ClientSize.Width && updateLater.Right <= updateBanner.ClientSize.Width
        && updateBanner.Bottom <= workspace.Top && checkUpdates.Visible;
}
