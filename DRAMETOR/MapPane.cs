/*
 * Embeds a map browser and a secondary Central browser (WebView2) in a WinForms control. Each
 * browser profile is tied to the signed-in account and limited to the cities that account may
 * open. Public entry points update shared state, bump a generation counter that voids older async
 * work, then call OpenAsync. OpenAsync runs under a one-slot semaphore together with resets,
 * profile clearing, browser retirement and access renewal. The map and Central browsers are kept
 * and swapped rather than reloaded, and navigation handlers filter every page, move Central links
 * from the map into the second browser and renew gateway access with bounded retries. A loading
 * band with a timer shows progress or a retry button, and the preview methods drive these same
 * paths against synthetic responses.
 */
using System.Security.Cryptography;
using System.Text;
using Drametor.Navigation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Drametor.Jp.Desktop;

public sealed partial class MapPane : UserControl
{
    /// <summary>
    /// Holds the "map-central" selection, the "map-owner" marker and diagnostics. Any read, write
    /// or delete here can throw, so every caller wraps it in try/catch or lets OpenAsync's catch
    /// report it.
    /// </summary>
    private readonly LocalStore storage;
    /// <summary>
    /// Root of per-account folders: equipe windows use a subfolder under "equipe". The preview
    /// entry points refuse to run unless this resolves under the temp preview root.
    /// </summary>
    private readonly string profileFolder;
    /// <summary>
    /// Strip docked at the top of the control. ShowLoading makes it visible with the marquee,
    /// ShowLoadingProblem turns it into a message with a retry button, and HideLoading removes it.
    /// </summary>
    private readonly System.Windows.Forms.Panel loadingBand = new()
    {
        Dock = DockStyle.Top,
        Height = 44,
        Visible = false,
        BackColor = Color.FromArgb(232, 241, 234),
        Padding = new Padding(12, 4, 12, 4),
        AccessibleName = "Carregamento da página"
    };
    private readonly System.Windows.Forms.Label loadingText = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true,
        ForeColor = Color.FromArgb(38, 79, 49),
        AccessibleRole = AccessibleRole.StaticText
    };
    private readonly System.Windows.Forms.ProgressBar loadingProgress = new()
    {
        Dock = DockStyle.Bottom,
        Height = 3,
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 30,
        AccessibleName = "Carregando"
    };
    private readonly System.Windows.Forms.Button loadingRetry = new()
    {
        Dock = DockStyle.Right,
        Width = 156,
        Text = "Tentar novamente",
        Visible = false,
        AccessibleName = "Tentar carregar a página novamente"
    };
    /// <summary>
    /// Restarted by every ShowLoading. If neither HideLoading nor ShowLoadingProblem stops it
    /// within 30 seconds, its tick turns the band into the slow-connection problem with retry.
    /// </summary>
    private readonly System.Windows.Forms.Timer loadingTimer = new() { Interval = 30_000 };

    /// <summary>
    /// When null, OpenAsync skips the native access handoff and navigates straight to the start
    /// URL, and gateway login recovery is not attempted.
    /// </summary>
    internal ApiClient? LoginApi;
    /// <summary>
    /// The page currently shown: either mapBrowser or centralBrowser as picked by
    /// SelectBrowserPage, or null after disposal. IsActivePage compares event sources against this.
    /// </summary>
    private WebView2? browser;
    /// <summary>
    /// Full-surface label for status and errors. It sits on the same surface as the browsers, so
    /// ShowMessage must bring it to the front, and OpenAsync hides it once a browser is revealed.
    /// </summary>
    private readonly System.Windows.Forms.Label message = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Padding = new Padding(24),
        Text = "Conecte sua conta em Conta e cidades para abrir o mapa."
    };
    private readonly System.Windows.Forms.Panel surface = new() { Dock = DockStyle.Fill };
    private EquipeOccurrenceWindow? equipeWindow;
    /// <summary>
    /// One slot, so OpenAsync, ResetAsync, ClearSignedOutProfileAsync, RetireBrowsersWhenIdleAsync
    /// and RenewAccessAsync never clear a profile or dispose a browser in the middle of another's
    /// navigation setup.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);
    private string? account;
    /// <summary>
    /// Account whose profile ownership was last confirmed in the current browsers. Setting it to
    /// null makes the next OpenAsync reread the owner marker, possibly clear the profile, and
    /// navigate again.
    /// </summary>
    private string? readyAccount;
    /// <summary>
    /// Bumped by every change of account, city, page or visibility. Async work captures it and
    /// abandons itself through Current once it has moved on.
    /// </summary>
    private long generation;
    private bool closing;
    /// <summary>
    /// Forces the next ownership check in OpenAsync to wipe the whole profile even if the stored
    /// owner matches. It is set on sign-out, on reset and when a marker delete had failed.
    /// </summary>
    private bool requireClear;
    /// <summary>
    /// Records that deleting "map-owner" failed at sign-out. OpenAsync retries the delete before
    /// using the profile.
    /// </summary>
    private bool ownerStoreBlocked;
    private string previewFailure = "none";
    private string previewStage = "not-started";
    /// <summary>
    /// One-shot equipment focus, consumed by the next OpenAsync either through the handoff URL
    /// fragment or through a direct navigation.
    /// </summary>
    private EquipmentTarget? equipmentTarget;
    /// <summary>
    /// Null grants every Central; an empty array grants none.
    /// </summary>
    private string[]? allowedCities;
    /// <summary>
    /// Navigation that the loading band currently tracks; cleared by HideLoading.
    /// </summary>
    private ulong? loadingNavigationId;
    private readonly List<string> previewAccessCompletions = [];
    private readonly List<string> previewDocumentPaths = [];
    /// <summary>
    /// Browsers that have already navigated once. A browser not in this set is navigated when
    /// OpenAsync reveals it; one that is in it is only shown.
    /// </summary>
    private readonly HashSet<WebView2> openedPages = [];
    /// <summary>
    /// Last navigation seen per browser core: its id, whether it is still pending, and whether it
    /// failed. NavigationCompleted ignores any completion whose id is not the one stored here.
    /// </summary>
    private readonly Dictionary<CoreWebView2, PageNavigation> pageNavigations = [];
    /// <summary>
    /// Programming document the Central browser is about to request. WebResourceRequested sets the
    /// map's Referer on that single request and then drops the entry.
    /// </summary>
    private readonly Dictionary<CoreWebView2, ProgrammingContinuation> programmingContinuations = new();
    /// <summary>
    /// Per-core access renewal state. It is created by a handoff or a document navigation and
    /// removed when access is confirmed, given up or disposed.
    /// </summary>
    private readonly Dictionary<CoreWebView2, AccessRecovery> accessRecoveries = new();
    /// <summary>
    /// When true, browsers configured afterwards get the synthetic response handler, and renewal
    /// delays shrink to 30 ms.
    /// </summary>
    private bool loadingPreview;
    private int previewResponses;
    private int previewDocuments;
    private int previewHandoffs;
    private int previewProgrammingOriginChecks;
    private bool previewResponseFailure;
    /// <summary>
    /// previewHandoffDenials, previewProgramDenials and previewProgramChallenges are budgets: the
    /// synthetic handler forces one refusal per unit and decrements until zero.
    /// </summary>
    private int previewHandoffDenials;
    private int previewProgramDenials;
    private int previewProgramChallenges;
    private int previewInitializationFailures;
    private int previewInitializationErrors;
    private int previewCanceledResponses;
    private WebView2? mapBrowser;
    private WebView2? centralBrowser;
    /// <summary>
    /// While set, every navigation is cancelled, IsActivePage is false and SuspendPageAsync will
    /// not resume. DisposeRetainedBrowsers clears it.
    /// </summary>
    private bool retirementRequested;
    /// <summary>
    /// Ensures at most one RetireBrowsersWhenIdleAsync is waiting on the semaphore at a time.
    /// </summary>
    private bool retirementQueued;
    /// <summary>
    /// True when the map browser itself has landed on a Central document rather than the map; feeds
    /// CanReturnToMap.
    /// </summary>
    private bool mapDocumentIsCentral;
    /// <summary>
    /// One-shot URL that the next OpenAsync loads in the Central browser in place of the Central
    /// start page.
    /// </summary>
    private string? centralDocumentTarget;

    public MapCentral SelectedCentral { get; private set; }
    public bool ShowingCentral { get; private set; }
    /// <summary>
    /// Raised by every SetCentralPage call, even when the value is unchanged. It is also raised
    /// when the map browser's document switches between map and Central, or when a map browser that
    /// was showing Central is disposed.
    /// </summary>
    public event EventHandler? CentralNavigationChanged;

    private void SetCentralPage(bool value)
    {
        ShowingCentral = value;
        CentralNavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Switching pages bumps the generation, so an OpenAsync still running for the other page
    /// abandons. A call for the page already shown keeps the generation and just reopens it. Both
    /// one-shot targets are cleared so a plain switch lands on the retained document or the page's
    /// default.
    /// </summary>
    public async Task NavigateCentralAsync(bool central)
    {
        if (closing || account is null || !CanAccessCentral(SelectedCentral))
        {
            return;
        }

        centralDocumentTarget = null;
        equipmentTarget = null;
        if (ShowingCentral != central)
        {
            generation++;
            HideLoading();
        }
        SetCentralPage(central);
        await OpenAsync();
    }

    /// <summary>
    /// Compares MapAccess.CityId of the central with the granted ids using ordinal equality, so ids
    /// must match exactly, including case.
    /// </summary>
    public bool CanAccessCentral(MapCentral central) =>
        allowedCities is null || allowedCities.Contains(MapAccess.CityId(central), StringComparer.Ordinal);

    /// <summary>
    /// The list is copied, so later changes to the caller's array do not affect access. If the
    /// selected Central is still granted, nothing else changes and the browsers stay. Otherwise
    /// loading stops, pending work is voided, both browsers are scheduled for disposal, and the
    /// first granted choice in MapAccess.Choices order becomes selected without being opened.
    /// </summary>
    public void SetCityAccess(string[]? ids, bool checking = false)
    {
        allowedCities = ids?.ToArray();
        if (CanAccessCentral(SelectedCentral))
        {
            return;
        }
        HideLoading();
        generation++;
        readyAccount = null;
        equipmentTarget = null;
        SetCentralPage(false);
        RequestBrowserRetirement();
        var allowed = MapAccess.Choices.FirstOrDefault(choice => CanAccessCentral(choice.Value));
        if (allowed is not null)
        {
            SelectedCentral = allowed.Value;
            return;
        }
        // Only reached when no choice is granted; the checking flag picks between the "still
        // verifying" and the "nothing available" wording.
        ShowMessage(checking
            ? "Verificando o perfil e as cidades da sua conta. Tentando conectar automaticamente…"
            : "Nenhuma Central está disponível para as cidades liberadas à sua conta. Procure o administrador.");
    }

    /// <summary>
    /// The target is rebuilt through EquipmentTarget.Create and dropped if that yields null. The
    /// Central is found by matching its port with the port listed for the target's city. The target
    /// is stored before opening so whichever OpenAsync runs next consumes it: the one inside
    /// SelectCentralAsync when the Central changes, or a direct one otherwise.
    /// </summary>
    public async Task OpenEquipmentAsync(EquipmentTarget target)
    {
        var valid = EquipmentTarget.Create(target.City, target.Category, target.DeviceId);
        if (valid is null || closing || account is null)
        {
            return;
        }
        var choice = MapAccess.Choices.FirstOrDefault(c =>
            c.Port == EquipmentTarget.Cities[valid.City]);
        if (choice is null || !CanAccessCentral(choice.Value))
        {
            return;
        }
        equipmentTarget = valid;
        SetCentralPage(false);
        if (SelectedCentral != choice.Value)
        {
            await SelectCentralAsync(choice.Value);
        }
        else
        {
            await OpenAsync();
        }
    }

    /// <summary>
    /// The selection is persisted before any state changes. If the write throws, the current
    /// Central and its browsers stay untouched. On success both browsers are retired because their
    /// documents belong to the previous Central, and readyAccount is cleared so profile ownership
    /// is checked again.
    /// </summary>
    public async Task SelectCentralAsync(MapCentral central)
    {
        if (closing || account is null || SelectedCentral == central || !CanAccessCentral(central))
        {
            return;
        }
        try
        {
            storage.Write("map-central", new MapSelection(account, central));
        }
        catch
        {
            ShowMessage("Não foi possível salvar a Central selecionada. Tente novamente.");
            return;
        }
        SelectedCentral = central;
        SetCentralPage(false);
        generation++;
        readyAccount = null;
        RequestBrowserRetirement();
        await OpenAsync();
    }

    public Rectangle ViewportBounds => surface.ClientRectangle;
    public bool MessageVisible => message.Visible;

    /// <summary>
    /// The message label starts inside the surface, so the control shows the sign-in prompt until a
    /// browser is revealed.
    /// </summary>
    public MapPane(LocalStore storage, string profileFolder)
    {
        this.storage = storage;
        this.profileFolder = profileFolder;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        surface.Controls.Add(message);
        Controls.Add(surface);
        InitializeLoading();
    }

    /// <summary>
    /// BringToFront places the label above any browser sharing the surface.
    /// </summary>
    private void ShowMessage(string text)
    {
        message.Text = text;
        message.Visible = true;
        message.BringToFront();
    }

    /// <summary>
    /// An ordinal comparison makes repeated calls with the same value a no-op. Every change closes
    /// the equipe window, stops loading, voids pending work and forces the map page. The saved
    /// Central is restored only if it was saved for this exact username and is a defined enum
    /// value; otherwise, or if the read throws, JoaoPessoa is used.
    /// </summary>
    public void SetAccount(string? value)
    {
        if (string.Equals(account, value, StringComparison.Ordinal))
        {
            return;
        }

        equipeWindow?.Close();
        equipeWindow = null;
        HideLoading();
        account = value;
        readyAccount = null;
        generation++;
        equipmentTarget = null;
        SetCentralPage(false);
        try
        {
            var selection = storage.Read<MapSelection>("map-central");
            SelectedCentral = selection is not null
                && selection.Username == value
                && Enum.IsDefined(typeof(MapCentral), selection.Central)
                ? selection.Central
                : MapCentral.JoaoPessoa;
        }
        catch
        {
            SelectedCentral = MapCentral.JoaoPessoa;
        }
        // Hiding is synchronous, so no document of the previous account stays visible while
        // disposal waits for the semaphore.
        HideRetainedBrowsers();
        // Sign-out path: requireClear is set whether or not the marker delete succeeds, and
        // ownerStoreBlocked records a failed delete so OpenAsync retries it.
        if (value is null)
        {
            requireClear = true;
            try
            {
                storage.Delete("map-owner");
                ownerStoreBlocked = false;
            }
            catch
            {
                ownerStoreBlocked = true;
            }
            ShowMessage("Conecte sua conta em Conta e cidades para abrir o mapa.");
            // Runs in the background; it waits for the semaphore, clears the profile only if still
            // signed out, and swallows its own errors.
            _ = ClearSignedOutProfileAsync();
        }
        else
        {
            // Sign-in path: the previous account's browsers are retired but nothing is opened
            // here; the caller must call OpenAsync.
            RequestBrowserRetirement();
            ShowMessage("Abrindo o acesso com sua conta DRAMETOR. A Central pode pedir seu próprio login se a conta ainda não estiver vinculada.");
        }
    }

    /// <summary>
    /// The generation and owner are captured before waiting on the semaphore, and after every await
    /// Current is checked, so a newer call, a sign-out or a city change makes this one return
    /// quietly. Inside the lock it disposes retired browsers, picks the page, creates a missing
    /// browser, works out a document target, confirms profile ownership, then does a native handoff
    /// or a plain navigation and reveals the page.
    /// </summary>
    public async Task OpenAsync(bool reload = false)
    {
        if (closing || account is null || !CanAccessCentral(SelectedCentral))
        {
            return;
        }

        var openGeneration = generation;
        var owner = account;
        // Shown before waiting on the semaphore when the page cannot just be revealed, so the band
        // appears even while earlier work still holds the lock.
        if (reload || browser is null || readyAccount != owner || equipmentTarget is not null)
        {
            ShowLoading();
        }

        await serial.WaitAsync();
        try
        {
            if (!Current(openGeneration, owner))
            {
                return;
            }
            // A retirement requested while other work held the lock is carried out here, so the
            // page chosen next starts from a new browser.
            if (retirementRequested)
            {
                DisposeRetainedBrowsers();
            }
            SelectBrowserPage();

            // Retries the marker delete that failed at sign-out. If it throws again, the catch
            // below reports an open failure.
            if (ownerStoreBlocked)
            {
                storage.Delete("map-owner");
                ownerStoreBlocked = false;
                requireClear = true;
            }

            ShowMessage("Abrindo mapa protegido…");
            previewStage = "create-control";
            // A browser is created only for a page that has none; a false result ends the open
            // without revealing anything.
            if (browser is null && !await InitializeBrowserAsync(openGeneration, owner))
            {
                return;
            }
            if (!Current(openGeneration, owner))
            {
                return;
            }
            var core = browser!.CoreWebView2;
            // Only the Central page uses a document target: the one set by
            // OpenCentralDocumentAsync or, on reload, the Central browser's current source if it
            // is a programming document. That lets the retry button reopen the same programming
            // page instead of the Central start page.
            var pageTarget = ShowingCentral
                ? centralDocumentTarget
                    ?? (reload && MapAccess.IsProgrammingDocument(core.Source, SelectedCentral)
                        ? core.Source
                        : null)
                : null;
            centralDocumentTarget = null;
            // Without a reload, a new browser or a target, the retained page is only revealed and
            // keeps its DOM state.
            var navigate = reload || !openedPages.Contains(browser) || pageTarget is not null;
            if (navigate)
            {
                ShowLoading();
            }

            // Ownership check. If the stored marker names another account, cannot be read, or
            // requireClear is set, all profile data is cleared before the marker is rewritten. If
            // clearing throws, the marker is left unwritten and the catch handles the failure, so
            // a marker never claims a profile that kept another account's data.
            if (!string.Equals(readyAccount, owner, StringComparison.Ordinal))
            {
                string? storedOwner;
                try
                {
                    storedOwner = storage.Read<MapOwner>("map-owner")?.Username;
                }
                catch
                {
                    storedOwner = null;
                }
                if (requireClear || !string.Equals(storedOwner, owner, StringComparison.Ordinal))
                {
                    await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
                }
                if (!Current(openGeneration, owner))
                {
                    return;
                }
                requireClear = false;
                storage.Write("map-owner", new MapOwner(owner));
                readyAccount = owner;
                // A profile that was just checked or cleared must load a new document, so
                // navigation is forced.
                navigate = true;
            }
            if (!Current(openGeneration, owner))
            {
                return;
            }

            // A handoff is used only when loading a default page or reloading. A recovery with
            // Handoff set is registered first, so a 401/403 or gateway login redirect during the
            // result leads to renewal. DocumentRenewed is true when a target exists, which gives
            // that document a single attempt after the handoff succeeds.
            var nativeHandoff = false;
            if (navigate && (pageTarget is null || reload) && LoginApi is not null)
            {
                accessRecoveries[core] = new(owner, SelectedCentral, openGeneration, DateTimeOffset.UtcNow, pageTarget, true)
                {
                    DocumentRenewed = pageTarget is not null
                };
                // The destination string tells the ticket issuer where to land: "localizar" for
                // equipment focus, "central" for the Central page, otherwise "mapa-v5".
                nativeHandoff = await SendNativeAccessAsync(
                    core, openGeneration, owner,
                    equipmentTarget is not null ? "localizar" : ShowingCentral ? "central" : "mapa-v5",
                    equipmentTarget);
                if (!Current(openGeneration, owner))
                {
                    return;
                }
                // The handoff URL already carried the equipment fragment, so the target is
                // consumed.
                if (nativeHandoff)
                {
                    equipmentTarget = null;
                }
            }
            // Without a handoff, focus is applied only when the target's city uses the selected
            // Central's port. If the map is already on MapaV5.aspx, only the fragment changes,
            // which the loading preview checks as a same-document move with no ticket or document
            // request; otherwise the gateway URL is loaded.
            if (!nativeHandoff && equipmentTarget is { } focus)
            {
                equipmentTarget = null;
                if (EquipmentTarget.Cities[focus.City]
                    == MapAccess.Choices.First(c => c.Value == SelectedCentral).Port)
                {
                    var onMap = MapAccess.AllowsNavigation(core.Source, SelectedCentral)
                        && Uri.TryCreate(core.Source, UriKind.Absolute, out var loaded)
                        && loaded.AbsolutePath.Equals("/DRAMETOR/MapaV5.aspx", StringComparison.OrdinalIgnoreCase);
                    core.Navigate(onMap
                        ? "https://drametor.zalrivex.com.br:"
                            + EquipmentTarget.Cities[focus.City]
                            + "/DRAMETOR/MapaV5.aspx"
                            + "#" + focus.Fragment
                        : focus.GatewayUrl);
                }
            }
            else if (navigate && !nativeHandoff)
            {
                // Stop cancels any load still running in this browser before the new one starts. A
                // programming target also registers a recovery without handoff and a Referer
                // continuation.
                core.Stop();
                if (pageTarget is not null)
                {
                    accessRecoveries[core] = new(owner, SelectedCentral, openGeneration, DateTimeOffset.UtcNow, pageTarget, false);
                    programmingContinuations[core] = new(pageTarget, owner, SelectedCentral, openGeneration);
                    core.Navigate(pageTarget);
                }
                else
                {
                    core.Navigate(ShowingCentral
                        ? MapAccess.CentralUrlFor(SelectedCentral)
                        : MapAccess.StartUrlFor(SelectedCentral));
                }
            }

            // Resume undoes a suspension from SuspendPageAsync. When nothing was navigated,
            // RestorePageLoading rebuilds the band from this page's last recorded navigation.
            browser.Visible = true;
            browser.BringToFront();
            core.Resume();
            message.Visible = false;
            openedPages.Add(browser);
            if (!navigate && !nativeHandoff)
            {
                RestorePageLoading(core);
            }
        }
        catch (Exception error)
        {
            // A stale failure only disposes the browser. A current one records a diagnostic,
            // forces an ownership recheck, disposes the browser and shows the HResult in hex.
            // ShowLoading comes before ShowLoadingProblem because the latter only acts on a
            // visible band.
            if (!Current(openGeneration, owner))
            {
                DisposeFailedBrowser();
                return;
            }
            previewFailure = $"{error.GetType().Name}:{error.HResult:X8}";
            RecordOpenFailure(error);
            readyAccount = null;
            DisposeFailedBrowser();
            ShowMessage("Não foi possível iniciar o mapa. Clique em Tentar novamente. Seus alertas continuam conectados. Código: 0x"
                + error.HResult.ToString("X8") + ".");
            ShowLoading();
            ShowLoadingProblem("O mapa não iniciou. Tente novamente sem sair da conta.");
        }
        finally
        {
            // Every early return inside the try passes through here, so the semaphore is always
            // released.
            serial.Release();
        }
    }

    /// <summary>
    /// For example, an open that captured generation 7 stops at its next check once
    /// SelectCentralAsync has moved the counter to 8, or once the account has changed.
    /// </summary>
    private bool Current(long openGeneration, string owner) =>
        !closing && generation == openGeneration && string.Equals(account, owner, StringComparison.Ordinal);

    private void DisposeFailedBrowser()
    {
        if (browser is not null)
        {
            DisposePage(browser);
        }
    }

    /// <summary>
    /// Best-effort write of the stage and HResult; a storage error is swallowed so it cannot
    /// replace the failure being reported.
    /// </summary>
    private void RecordOpenFailure(Exception error)
    {
        try { storage.Write("map-open-diagnostic", new { At = DateTimeOffset.UtcNow, Stage = previewStage, Result = $"0x{error.HResult:X8}" }); } catch { }
    }

    /// <summary>
    /// Turns off host objects, web messages, dev tools, default menus, browser shortcuts, autofill
    /// and the status bar, then wires every event handler. Each handler captures its own core, so
    /// it acts only for the browser it belongs to.
    /// </summary>
    private void Configure(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsStatusBarEnabled = false;
        // The filter covers document requests only, which are the ones the Referer rewrite below
        // needs to see.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document,
            CoreWebView2WebResourceRequestSourceKinds.All);
        // Acts only on the exact URL of this core's pending programming continuation, and removes
        // it on the first match so later requests are left alone. The map page is set as Referer
        // only if the work is still current, the same Central is still selected and granted, the
        // core is the Central browser, the method is GET, and MapAccess says that navigation from
        // the map would move to the Central browser.
        core.WebResourceRequested += (_, e) =>
        {
            if (!programmingContinuations.TryGetValue(core, out var pending)
                || !string.Equals(e.Request.Uri, pending.Destination, StringComparison.Ordinal))
            {
                return;
            }
            programmingContinuations.Remove(core);
            var launchOrigin = "https://drametor.zalrivex.com.br:"
                + MapAccess.Choices.First(choice => choice.Value == pending.City).Port
                + "/DRAMETOR/MapaV5.aspx";
            if (!retirementRequested
                && Current(pending.Generation, pending.Owner)
                && pending.City == SelectedCentral
                && CanAccessCentral(pending.City)
                && core == centralBrowser?.CoreWebView2
                && e.Request.Method == "GET"
                && MapAccess.RetainsMapForNavigation(launchOrigin, e.Request.Uri, pending.City))
            {
                e.Request.Headers.SetHeader("Referer", launchOrigin);
            }
        };
        core.SourceChanged += (_, _) => ObserveMapDocument(core);
        // The first check cancels anything outside the selected, granted Central or during
        // sign-out and retirement. The remaining steps run in order: a return to the retained map,
        // a Central document started in the map browser, a gateway login to renew, and finally
        // recording the navigation.
        core.NavigationStarting += (_, e) =>
        {
            e.Cancel = closing || retirementRequested || account is null
                || !CanAccessCentral(SelectedCentral) || !MapAccess.AllowsNavigation(e.Uri, SelectedCentral);
            if (!e.Cancel && TryReturnToRetainedMap(core, e.Uri))
            {
                e.Cancel = true;
            }
            // The map browser never leaves the map for a Central document. The navigation is
            // cancelled and posted with BeginInvoke, so it runs after this handler returns, and it
            // reopens the document in the Central browser only if generation, owner and city are
            // still those captured here.
            if (!e.Cancel && core == mapBrowser?.CoreWebView2
                && MapAccess.RetainsMapForNavigation(core.Source, e.Uri, SelectedCentral))
            {
                e.Cancel = true;
                var destination = e.Uri;
                var queuedGeneration = generation;
                var queuedOwner = account;
                var queuedCity = SelectedCentral;
                BeginInvoke(() =>
                {
                    if (queuedOwner is not null
                        && Current(queuedGeneration, queuedOwner)
                        && SelectedCentral == queuedCity)
                    {
                        _ = OpenCentralDocumentAsync(destination);
                    }
                });
            }
            // A gateway login redirect is cancelled and turned into a renewal; that path records
            // its own pending navigation.
            if (!e.Cancel && TryRecoverGatewayLogin(core, e))
            {
                return;
            }
            // The pending navigation is recorded for every browser, but the band shows it only for
            // the active page; a hidden page's state is replayed by RestorePageLoading when it is
            // revealed.
            if (!e.Cancel)
            {
                pageNavigations[core] = new PageNavigation(e.NavigationId, true, false);
                if (IsActivePage(core))
                {
                    ShowLoading(e.NavigationId);
                }
            }
        };
        core.NavigationCompleted += (_, e) =>
        {
            // Completions of navigations that a newer one has replaced are ignored.
            if (closing || !pageNavigations.TryGetValue(core, out var state) || state.Id != e.NavigationId)
            {
                return;
            }
            // Any completion ends the chance for a Referer rewrite on this core.
            programmingContinuations.Remove(core);
            if (HandleAccessCompletion(core, e))
            {
                return;
            }
            // Stores the outcome even for a hidden page, so switching back shows the failure or no
            // band.
            pageNavigations[core] = new PageNavigation(e.NavigationId, false, !e.IsSuccess);
            if (!IsActivePage(core))
            {
                return;
            }
            if (e.IsSuccess)
            {
                HideLoading();
            }
            else
            {
                ShowLoadingProblem("Não foi possível carregar a página. Confira sua conexão.");
            }
        };
        // about:blank frames pass; any other frame must be allowed for the selected Central, and
        // every frame is cancelled when signed out or retiring.
        core.FrameNavigationStarting += (_, e) =>
            e.Cancel = retirementRequested || account is null
                || (e.Uri != "about:blank" && !MapAccess.AllowsNavigation(e.Uri, SelectedCentral));
        // Handled is always true, so no separate browser window is ever created. Requests from an
        // inactive page are dropped. Equipe entries go to the single equipe window, other allowed
        // URLs open in this same browser, and map-to-Central links go to the Central browser.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (!IsActivePage(core))
            {
                return;
            }
            if (TryReturnToRetainedMap(core, e.Uri))
            {
                return;
            }
            if (account is not null
                && CanAccessCentral(SelectedCentral)
                && EquipeAccess.CanonicalEntry(e.Uri, SelectedCentral) is { } entry)
            {
                // An open equipe window is reused and only pointed at the new entry.
                if (equipeWindow is not null && !equipeWindow.IsDisposed)
                {
                    equipeWindow.Open(entry);
                    return;
                }
                // The folder name is the hex SHA-256 of the UTF-8 account name, always 64
                // characters, so each account gets its own equipe profile without its name
                // appearing in the path.
                var owner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)));
                equipeWindow = new EquipeOccurrenceWindow(
                    Path.Combine(profileFolder, "equipe", owner),
                    entry,
                    LoginApi);
                equipeWindow.Show(FindForm());
            }
            else if (account is not null && MapAccess.AllowsNavigation(e.Uri, SelectedCentral))
            {
                if (core == mapBrowser?.CoreWebView2
                    && MapAccess.RetainsMapForNavigation(core.Source, e.Uri, SelectedCentral))
                {
                    _ = OpenCentralDocumentAsync(e.Uri);
                    return;
                }
                core.Navigate(e.Uri);
            }
        };
        // Every permission prompt from page content is refused.
        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
        // A download passes only for the active page, signed in and allowed by
        // MapAccess.AllowsDownload. Handled false leaves the download to WebView2's own handling.
        core.DownloadStarting += (_, e) =>
        {
            e.Cancel = closing || account is null || !IsActivePage(core)
                || !CanAccessCentral(SelectedCentral)
                || !MapAccess.AllowsDownload(e.DownloadOperation.Uri, SelectedCentral);
            e.Handled = false;
            if (!e.Cancel)
            {
                HideLoading();
            }
        };
        // HTTP basic authentication prompts are always cancelled, and certificate errors cancel
        // the request instead of continuing.
        core.BasicAuthenticationRequested += (_, e) => e.Cancel = true;
        core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        // Registered only when preview mode was enabled before this browser was configured.
        if (loadingPreview)
        {
            ConfigureLoadingPreview(core);
        }
        // A hidden retained browser whose process failed is disposed and rebuilt on its next open.
        // For the active one, the browser is hidden and readyAccount cleared, so the next
        // OpenAsync checks ownership and navigates again.
        core.ProcessFailed += (_, _) =>
        {
            if (closing)
            {
                return;
            }
            var retainedPage = RetainedBrowsers().FirstOrDefault(page => page.CoreWebView2 == core);
            if (!IsActivePage(core))
            {
                if (retainedPage is not null)
                {
                    DisposePage(retainedPage);
                }
                return;
            }
            readyAccount = null;
            HideLoading();
            if (browser is not null)
            {
                browser.Visible = false;
            }
            ShowMessage("O mapa foi interrompido. Use Mapa ⋯ → Recarregar mapa. O acompanhamento de alertas continua.");
        };
    }

    /// <summary>
    /// The state is voided and the browsers hidden first. If deleting the owner marker fails, it
    /// stops with requireClear still set, so the next open wipes the profile anyway. Otherwise,
    /// under the semaphore, the profile is cleared through the first retained browser that has a
    /// core, both browsers are disposed, and a still signed-in account is reopened with a new
    /// browser.
    /// </summary>
    public async Task ResetAsync()
    {
        equipeWindow?.Close();
        equipeWindow = null;
        HideLoading();
        equipmentTarget = null;
        SetCentralPage(false);
        generation++;
        readyAccount = null;
        requireClear = true;
        HideRetainedBrowsers();
        try
        {
            storage.Delete("map-owner");
        }
        catch
        {
            ShowMessage("Não foi possível encerrar a sessão do mapa. Tente novamente.");
            return;
        }

        await serial.WaitAsync();
        try
        {
            var retained = RetainedBrowsers().FirstOrDefault(page => page.CoreWebView2 is not null)?.CoreWebView2;
            if (retained is not null)
            {
                await retained.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
            }
            DisposeRetainedBrowsers();
            ShowMessage("Sessão do mapa encerrada neste aplicativo. Seus alertas continuam conectados.");
        }
        catch
        {
            ShowMessage("Não foi possível limpar a sessão do mapa. O acesso ficará fechado até uma nova tentativa.");
        }
        finally
        {
            serial.Release();
        }

        // The reopen runs after the semaphore is released because OpenAsync takes it itself.
        if (account is not null && !closing)
        {
            await OpenAsync();
        }
    }

    /// <summary>
    /// Queued behind any running open. The profile is cleared only if the account is still null
    /// when this runs, so a quick sign-in does not lose its new session. Clearing errors are
    /// ignored.
    /// </summary>
    private async Task ClearSignedOutProfileAsync()
    {
        await serial.WaitAsync();
        try
        {
            if (!closing && account is null
                && RetainedBrowsers().FirstOrDefault(page => page.CoreWebView2 is not null)?.CoreWebView2
                    is { } core)
            {
                await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
            }
        }
        catch
        {
        }
        finally
        {
            // The nested finally releases the semaphore even if disposal throws; disposal happens
            // only if still signed out or a retirement is pending.
            try
            {
                if (account is null || retirementRequested)
                {
                    DisposeRetainedBrowsers();
                }
            }
            finally
            {
                serial.Release();
            }
        }
    }

    /// <summary>
    /// Hiding bumps the generation so an in-flight open stops, then hides and suspends each
    /// retained page one after another. Showing is just an OpenAsync, which resumes the page.
    /// </summary>
    public async Task SetForegroundAsync(bool visible)
    {
        if (visible)
        {
            await OpenAsync();
            return;
        }
        generation++;
        foreach (var page in RetainedBrowsers())
        {
            page.Visible = false;
            await SuspendPageAsync(page);
        }
    }

    /// <summary>
    /// closing is set first so Current, the loading helpers and every event handler stop acting
    /// during disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            closing = true;
            generation++;
            loadingTimer.Dispose();
            equipeWindow?.Close();
            DisposeRetainedBrowsers();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Snapshot of one navigation per core: its id, whether it is still running, and whether it
    /// failed.
    /// </summary>
    private sealed record PageNavigation(ulong Id, bool Pending, bool Failed);
    /// <summary>
    /// Programming URL plus the owner, Central and generation it was started for; the Referer
    /// rewrite checks all of these.
    /// </summary>
    private sealed record ProgrammingContinuation(
        string Destination, string Owner, MapCentral City, long Generation);
    private sealed record MapOwner(string Username);
    private sealed record MapSelection(string Username, MapCentral Central);
    /// <summary>
    /// A class rather than a record because its flags change during retries. Owner, City and
    /// Generation tie it to the open that created it. Started bounds the whole renewal to 75
    /// seconds. Document is a programming URL to resume after a handoff, and Handoff says whether
    /// the next completion is a handoff result. Retries counts renewals, with at most 3.
    /// </summary>
    private sealed class AccessRecovery(
        string owner, MapCentral city, long generation, DateTimeOffset started, string? document, bool handoff)
    {
        internal readonly string Owner = owner;
        internal readonly MapCentral City = city;
        internal readonly long Generation = generation;
        internal readonly DateTimeOffset Started = started;
        internal readonly string? Document = document;
        internal bool Handoff = handoff;
        internal bool DocumentRenewed;
        internal bool RetryPending;
        internal int Retries;
    }

    /// <summary>
    /// Runs only for the "preview" account with a profile under the temp preview root. It waits up
    /// to 15 seconds for the first document, checks the settings that Configure turns off, and sets
    /// a cookie. Switching to Central and back must keep the same map core, use a separate Central
    /// core, and keep the cookie. After an account switch and after a reset the cookie must be
    /// gone.
    /// </summary>
    public async Task<object> ValidatePreviewProfileAsync(string capture)
    {
        var alternateRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview")) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(profileFolder).StartsWith(alternateRoot, StringComparison.OrdinalIgnoreCase)
            || account != "preview")
        {
            throw new InvalidOperationException("Preview profile required. Stage=" + previewStage + "; failure=" + previewFailure);
        }
        if (browser?.CoreWebView2 is not { } core)
        {
            throw new InvalidOperationException("Preview profile required. Stage=" + previewStage + "; failure=" + previewFailure);
        }
        if (!MapAccess.AllowsNavigation(core.Source, SelectedCentral))
        {
            var initial = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void reached(object? sender, CoreWebView2NavigationCompletedEventArgs args) { initial.TrySetResult(); }
            core.NavigationCompleted += reached;
            try
            {
                // WhenAny with a delay acts as a timeout that does not throw; the source check
                // below decides.
                await Task.WhenAny(initial.Task, Task.Delay(15_000));
            }
            finally
            {
                core.NavigationCompleted -= reached;
            }
        }
        if (!MapAccess.AllowsNavigation(core.Source, SelectedCentral))
        {
            throw new InvalidOperationException("Preview protected map entry did not load.");
        }
        var settings = core.Settings;
        var secure =
            !settings.AreHostObjectsAllowed
            && !settings.IsWebMessageEnabled
            && !settings.IsPasswordAutosaveEnabled
            && !settings.IsGeneralAutofillEnabled
            && !settings.AreDevToolsEnabled;
        var cookie = core.CookieManager.CreateCookie("drametor-preview-fixture", "synthetic", "drametor-preview.invalid", "/");
        core.CookieManager.AddOrUpdateCookie(cookie);
        var before = await core.CookieManager.GetCookiesAsync("https://drametor-preview.invalid/");
        // Only browsers created after this point get the synthetic handler.
        loadingPreview = true;
        await NavigateCentralAsync(true);
        var centralCore = browser.CoreWebView2;
        await NavigateCentralAsync(false);
        if (!ReferenceEquals(browser.CoreWebView2, core) || ReferenceEquals(core, centralCore))
        {
            throw new InvalidOperationException("Preview retained map/Central check failed.");
        }
        if (!(await core.CookieManager.GetCookiesAsync("https://drametor-preview.invalid/")).Any(c => c.Name == "drametor-preview-fixture"))
        {
            throw new InvalidOperationException("Preview Central navigation cleared the session.");
        }
        // An account switch leaves readyAccount null, so this OpenAsync finds a marker naming
        // another account and clears the profile.
        SetAccount("preview-other");
        await OpenAsync();
        core = browser.CoreWebView2;
        var after = await core.CookieManager.GetCookiesAsync("https://drametor-preview.invalid/");
        core.CookieManager.AddOrUpdateCookie(cookie);
        await ResetAsync();
        core = browser.CoreWebView2;
        var afterLogout = await core.CookieManager.GetCookiesAsync("https://drametor-preview.invalid/");
        var isolation = before.Any(c => c.Name == "drametor-preview-fixture")
            && !after.Any(c => c.Name == "drametor-preview-fixture")
            && !afterLogout.Any(c => c.Name == "drametor-preview-fixture");
        if (!secure || !isolation)
        {
            throw new InvalidOperationException("Preview isolation check failed.");
        }
        var rendered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void renderedComplete(object? sender, CoreWebView2NavigationCompletedEventArgs args) { rendered.TrySetResult(); }
        core.NavigationCompleted += renderedComplete;
        try
        {
            await Task.WhenAny(rendered.Task, Task.Delay(8_000));
        }
        finally
        {
            core.NavigationCompleted -= renderedComplete;
        }
        // Waits up to 8 seconds for a further completion before capturing the page as PNG.
        using (var file = File.Create(capture))
        {
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
        }
        return new { Ok = true, core.Environment.BrowserVersionString, Secure = secure, MapProtection = true, Isolation = isolation, ClearedAfterLogout = afterLogout.Count == 0 };
    }

    /// <summary>
    /// Retry always reloads, which lets OpenAsync pick up a programming document from the Central
    /// browser.
    /// </summary>
    private void InitializeLoading()
    {
        loadingBand.Controls.Add(loadingText);
        loadingBand.Controls.Add(loadingRetry);
        loadingBand.Controls.Add(loadingProgress);
        Controls.Add(loadingBand);
        loadingTimer.Tick += (_, _) => ShowLoadingProblem(
            "O carregamento está demorando. Confira sua conexão.");
        loadingRetry.Click += async (_, _) => await OpenAsync(reload: true);
    }

    /// <summary>
    /// Does nothing while closing or signed out. Stop then Start restarts the 30-second countdown,
    /// so each new navigation gets a full interval.
    /// </summary>
    private void ShowLoading(ulong? navigationId = null)
    {
        if (closing || account is null)
        {
            return;
        }
        loadingNavigationId = navigationId;
        loadingText.Text = ShowingCentral ? "Carregando a Central…" : "Carregando o mapa…";
        loadingText.AccessibleName = loadingText.Text;
        loadingRetry.Visible = false;
        loadingProgress.Visible = true;
        loadingBand.Visible = true;
        loadingTimer.Stop();
        loadingTimer.Start();
    }

    /// <summary>
    /// The timer stops even when the band is hidden, but only a visible band turns into a problem;
    /// the marquee is replaced by the retry button.
    /// </summary>
    private void ShowLoadingProblem(string text)
    {
        if (closing)
        {
            return;
        }
        loadingTimer.Stop();
        if (account is null || !loadingBand.Visible)
        {
            return;
        }
        loadingText.Text = text;
        loadingText.AccessibleName = text;
        loadingRetry.Visible = true;
        loadingProgress.Visible = false;
    }

    private void HideLoading()
    {
        if (closing)
        {
            return;
        }
        loadingTimer.Stop();
        loadingNavigationId = null;
        loadingBand.Visible = false;
    }

    /// <summary>
    /// Must be called before any browser exists, because loadingPreview only affects browsers
    /// configured afterwards.
    /// </summary>
    public void EnableStartupPreview()
    {
        var alternateRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview"))
            + Path.DirectorySeparatorChar;
        if (account != "preview" || browser is not null
            || !Path.GetFullPath(profileFolder).StartsWith(alternateRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Preview isolated startup profile required.");
        }
        loadingPreview = true;
        previewInitializationFailures = 1;
    }

    /// <summary>
    /// Walks startup recovery: the first open must succeed after one recorded initialization error,
    /// and a persistent failure must leave no browser and show retry. Retry must keep a persistent
    /// cookie: readyAccount is null but the marker still names "preview" and requireClear is unset,
    /// so the profile is not cleared. City revocation and sign-out during a pending open must leave
    /// no browser and no band.
    /// </summary>
    public async Task<object> ValidateStartupPreviewAsync()
    {
        if (!loadingPreview || account != "preview")
        {
            throw new InvalidOperationException("Preview startup required.");
        }

        await WaitForPreviewAsync(() => previewResponses > 0 && !loadingBand.Visible);
        RequirePreview(previewInitializationErrors == 1,
            "transient lock recovered automatically");
        var core = browser!.CoreWebView2;
        var cookie = core.CookieManager.CreateCookie(
            "startup-fixture", "synthetic", "drametor-startup.invalid", "/");
        cookie.Expires = DateTime.UtcNow.AddDays(1);
        core.CookieManager.AddOrUpdateCookie(cookie);

        readyAccount = null;
        DisposeFailedBrowser();
        previewInitializationFailures = 3;
        await OpenAsync(reload: true);
        RequirePreview(previewInitializationFailures == 0 && browser is null
            && loadingBand.Visible && loadingRetry.Visible,
            "persistent lock stops after bounded attempts and offers retry");

        var errors = previewInitializationErrors;
        loadingRetry.PerformClick();
        await WaitForPreviewAsync(() => browser?.CoreWebView2 is not null && !loadingBand.Visible);
        RequirePreview(
            (await browser!.CoreWebView2.CookieManager.GetCookiesAsync(
                "https://drametor-startup.invalid/"))
                .Any(value => value.Name == "startup-fixture"),
            "retry preserves synthetic session without clearing profile");

        readyAccount = null;
        DisposeFailedBrowser();
        previewInitializationFailures = 1;
        var revoked = OpenAsync(reload: true);
        await Task.Delay(100);
        // Revocation bumps the generation, so the open started 100 ms earlier abandons at its next
        // Current check.
        SetCityAccess([], checking: false);
        await revoked;
        RequirePreview(browser is null && !loadingBand.Visible,
            "city revocation cancels pending initialization retry");
        // The grant is restored because with no granted Central every later OpenAsync would return
        // at once.
        SetCityAccess(["154/1073"], checking: false);

        previewInitializationFailures = 1;
        var signedOut = OpenAsync(reload: true);
        await Task.Delay(100);
        SetAccount(null);
        await signedOut;
        RequirePreview(browser is null && !loadingBand.Visible,
            "sign-out cancels pending initialization retry");

        RequirePreview(!previewResponseFailure, "all WebView resources intercepted");
        return new
        {
            Ok = true,
            RetryAttempted = errors == 4,
            TransientRecovered = true,
            PersistentBounded = true,
            RetryPreserved = true,
            CityRevokedBeforeOpen = false,
            SignedOutBeforeOpen = false
        };
    }

    /// <summary>
    /// Intercepts every request of this browser and answers it locally, holding a deferral so the
    /// async body can finish first. The programming path checks its request headers and consumes
    /// the challenge or denial budgets. Handoff POSTs are checked and redirected, and every other
    /// request gets a small HTML page.
    /// </summary>
    private void ConfigureLoadingPreview(CoreWebView2 core)
    {
        core.NavigationCompleted += (_, e) => previewAccessCompletions.Add(
            new Uri(core.Source).AbsolutePath + ":"
            + e.HttpStatusCode + ":"
            + e.IsSuccess);
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                if (e.ResourceContext == CoreWebView2WebResourceContext.Document)
                {
                    previewDocuments++;
                    previewDocumentPaths.Add(new Uri(e.Request.Uri).AbsolutePath);
                    // Each document is delayed 650 ms so the loading band stays up long enough to
                    // be observed and captured.
                    await Task.Delay(650);
                }
                if (new Uri(e.Request.Uri).AbsolutePath == "/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx")
                {
                    var expectedOrigin = "https://drametor.zalrivex.com.br:"
                        + MapAccess.Choices.First(c => c.Value == SelectedCentral).Port + "/DRAMETOR/MapaV5.aspx";
                    var referer = e.Request.Headers.Contains("Referer")
                        ? e.Request.Headers.GetHeader("Referer") : "";
                    var site = e.Request.Headers.Contains("Sec-Fetch-Site")
                        ? e.Request.Headers.GetHeader("Sec-Fetch-Site") : "";
                    // A non-GET request, a Referer other than the map page, or a same-site or
                    // cross-site fetch marks the run as failed and gets a 403.
                    if (e.Request.Method != "GET" || referer != expectedOrigin
                        || site == "same-site" || site == "cross-site")
                    {
                        previewResponseFailure = true;
                        e.Response = core.Environment.CreateWebResourceResponse(
                            new MemoryStream(), 403, "Synthetic origin denied", "Cache-Control: no-store");
                        return;
                    }
                    previewProgrammingOriginChecks++;
                    // A challenge redirects to the gateway login, which NavigationStarting turns
                    // into a renewal through TryRecoverGatewayLogin. It applies only to the
                    // Central browser.
                    if (previewProgramChallenges > 0 && centralBrowser?.CoreWebView2 == core)
                    {
                        previewProgramChallenges--;
                        e.Response = core.Environment.CreateWebResourceResponse(
                            new MemoryStream(),
                            302,
                            "Synthetic gateway challenge",
                            "Location: https://drametor.zalrivex.com.br:18444/_acesso/login"
                            + "?destino=central\r\nCache-Control: no-store");
                        return;
                    }
                    // A 403 drives HandleAccessCompletion into one document renewal.
                    if (previewProgramDenials > 0 && centralBrowser?.CoreWebView2 == core)
                    {
                        previewProgramDenials--;
                        e.Response = core.Environment.CreateWebResourceResponse(
                            new MemoryStream(), 403, "Synthetic expired document",
                            "Cache-Control: no-store");
                        return;
                    }
                }
                var path = new Uri(e.Request.Uri).AbsolutePath;
                if ((path == "/_acesso/central" || path == "/_acesso/app-session")
                    && e.Request.Method == "POST")
                {
                    using var reader = new StreamReader(e.Request.Content, Encoding.ASCII, false, 1024, true);
                    var body = await reader.ReadToEndAsync();
                    var transport = LoginApi?.PreviewTransport;
                    // The body must be "code=" plus 64 'A' characters with the handoff header, and
                    // the transport must be linked unless the path is app-session. Anything else
                    // throws and becomes a 500 with the failure flag set.
                    if (transport is null || (path != "/_acesso/app-session" && !transport.MapLinked)
                        || body != "code=" + new string('A', 64)
                        || e.Request.Headers.GetHeader("X-Drametor-Native-Handoff") != "1"
                        || transport.MapDestination is not ("mapa-v5" or "central"))
                    {
                        throw new InvalidOperationException("Invalid synthetic native handoff.");
                    }
                    if (previewHandoffDenials > 0)
                    {
                        previewHandoffDenials--;
                        e.Response = core.Environment.CreateWebResourceResponse(
                            new MemoryStream(), 403, "Synthetic mirror delay",
                            "Cache-Control: no-store");
                        return;
                    }
                    var origin = "https://drametor.zalrivex.com.br:"
                        + MapAccess.Choices.First(c => c.Value == SelectedCentral).Port;
                    // The 303 lands on Default.aspx for a Central handoff, otherwise MapaV5.aspx,
                    // both entry paths that HandleAccessCompletion accepts before resuming a
                    // document.
                    var destination = origin + (transport.MapDestination == "central"
                        ? "/DRAMETOR/Default.aspx" : "/DRAMETOR/MapaV5.aspx");
                    e.Response = core.Environment.CreateWebResourceResponse(
                        new MemoryStream(), 303, "See Other",
                        "Location: " + destination + "\r\nCache-Control: no-store");
                    previewHandoffs++;
                    previewResponses++;
                    return;
                }
                var html = "<!doctype html><html lang='pt-BR'><head><link rel='icon' href='data:,'></head>"
                    + "<body style='font:18px Segoe UI;padding:24px;background:#eef5ef'>"
                    + "<h2>Prévia local · página sintética</h2><p>Nenhuma conexão com a Central real.</p>"
                    + "<input id='fixture-state' value='initial'>"
                    + "<script>window.fixtureTicks=0;setInterval(()=>window.fixtureTicks++,50);</script></body></html>";
                // The programming page gets two buttons back to the map, one by in-page navigation
                // and one through window.open, so both the NavigationStarting and the
                // NewWindowRequested return paths are exercised.
                if (new Uri(e.Request.Uri).AbsolutePath == "/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx")
                {
                    html = html.Replace("</body>",
                        "<button id='fixture-return-map' onclick=\"location.href='/DRAMETOR/MapaV5.aspx'\">Voltar ao mapa</button>"
                        + "<button id='fixture-return-window' onclick=\"window.open('/DRAMETOR/MapaV5.aspx','_blank')\">Voltar em nova janela</button></body>");
                }
                e.Response = core.Environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(html)), 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                previewResponses++;
            }
            catch when (closing || !RetainedBrowsers().Any(page => page.CoreWebView2 == core))
            {
                // Reached when closing or when this browser is no longer retained; those errors
                // are counted as cancellations, not failures.
                previewCanceledResponses++;
            }
            catch
            {
                previewResponseFailure = true;
                e.Response = core.Environment.CreateWebResourceResponse(
                    new MemoryStream(), 500, "Synthetic fixture failure", "Cache-Control: no-store");
            }
            finally
            {
                // Completing the deferral can throw once the browser is gone; that counts as a
                // failure only if the browser is still retained.
                try
                {
                    deferral.Complete();
                }
                catch
                {
                    if (!closing && RetainedBrowsers().Any(page => page.CoreWebView2 == core))
                    {
                        previewResponseFailure = true;
                    }
                }
            }
        };
    }

    /// <summary>
    /// True on the Central page, and also when the map browser itself shows a Central document.
    /// </summary>
    public bool CanReturnToMap => ShowingCentral || mapDocumentIsCentral;

    /// <summary>
    /// Only a Central document of the selected, granted Central is accepted. It becomes a one-shot
    /// target, and OpenAsync loads it in the Central browser with the Referer continuation while
    /// the map browser keeps its document.
    /// </summary>
    private async Task OpenCentralDocumentAsync(string destination)
    {
        if (closing || account is null
            || !CanAccessCentral(SelectedCentral)
            || !MapAccess.IsCentralDocument(destination, SelectedCentral))
        {
            return;
        }
        equipmentTarget = null;
        generation++;
        HideLoading();
        centralDocumentTarget = destination;
        SetCentralPage(true);
        await OpenAsync();
    }

    /// <summary>
    /// Catches a navigation from the active Central browser back to the map while a retained map
    /// browser exists. It returns true so the caller cancels the navigation. The switch is posted
    /// and checks every condition again when it runs, so the retained map shows again without
    /// loading and the Central browser keeps its document.
    /// </summary>
    private bool TryReturnToRetainedMap(CoreWebView2 source, string destination)
    {
        if (closing || retirementRequested || account is null || !ShowingCentral
            || centralBrowser?.CoreWebView2 != source
            || !IsActivePage(source)
            || !CanAccessCentral(SelectedCentral)
            || mapBrowser?.CoreWebView2 is not { } retained
            || !MapAccess.ReturnsToRetainedMap(
                source.Source, destination, retained.Source, SelectedCentral))
        {
            return false;
        }
        var queuedGeneration = generation;
        var queuedOwner = account;
        var queuedCity = SelectedCentral;
        BeginInvoke(() =>
        {
            if (Current(queuedGeneration, queuedOwner)
                && SelectedCentral == queuedCity
                && CanAccessCentral(queuedCity)
                && IsActivePage(source)
                && mapBrowser?.CoreWebView2 == retained
                && MapAccess.ReturnsToRetainedMap(
                    source.Source, destination, retained.Source, queuedCity))
            {
                _ = NavigateCentralAsync(false);
            }
        });
        return true;
    }

    /// <summary>
    /// If the map browser had drifted onto a Central document, switching pages would not help, so
    /// the map page is reloaded. Otherwise the retained map is just shown.
    /// </summary>
    public async Task ReturnToMapAsync()
    {
        if (!mapDocumentIsCentral)
        {
            await NavigateCentralAsync(false);
            return;
        }
        if (closing || account is null || !CanAccessCentral(SelectedCentral))
        {
            return;
        }
        equipmentTarget = null;
        generation++;
        HideLoading();
        SetCentralPage(false);
        await OpenAsync(reload: true);
    }

    /// <summary>
    /// Watches only the live map browser and raises the event only when the value changes and that
    /// browser is active.
    /// </summary>
    private void ObserveMapDocument(CoreWebView2 core)
    {
        if (closing || retirementRequested || mapBrowser is not { IsDisposed: false } page
            || page.CoreWebView2 != core)
        {
            return;
        }
        var value = MapAccess.IsCentralDocument(core.Source, SelectedCentral);
        if (mapDocumentIsCentral == value)
        {
            return;
        }
        mapDocumentIsCentral = value;
        if (IsActivePage(core))
        {
            CentralNavigationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// At most two entries; Distinct drops a repeat if both fields hold the same instance.
    /// </summary>
    private WebView2[] RetainedBrowsers() =>
        new[] { mapBrowser, centralBrowser }.OfType<WebView2>().Distinct().ToArray();

    /// <summary>
    /// The page being left is hidden and suspended without awaiting; the new one may still be null
    /// if it has not been created.
    /// </summary>
    private void SelectBrowserPage()
    {
        var previous = browser;
        browser = ShowingCentral ? centralBrowser : mapBrowser;
        if (previous is not null && previous != browser)
        {
            previous.Visible = false;
            _ = SuspendPageAsync(previous);
        }
    }

    /// <summary>
    /// Suspension can finish after the page was brought back. If by then it is active and visible
    /// again, or is hidden with a renewal still running, it is resumed. Errors from a page disposed
    /// during the await are ignored.
    /// </summary>
    private async Task SuspendPageAsync(WebView2 page)
    {
        try
        {
            if (!page.IsDisposed && page.CoreWebView2 is { } core
                && await core.TrySuspendAsync()
                && !closing && IsActivePage(core)
                && (page.Visible
                    || (accessRecoveries.TryGetValue(core, out var state)
                        && RecoveryCurrent(core, state))))
            {
                core.Resume();
            }
        }
        catch
        {
        }
    }

    private void HideRetainedBrowsers()
    {
        foreach (var page in RetainedBrowsers())
        {
            page.Visible = false;
            // Stop cancels loads so a hidden page does not keep requesting for an account or city
            // that changed.
            page.CoreWebView2?.Stop();
            _ = SuspendPageAsync(page);
        }
    }

    /// <summary>
    /// Every reference to the page is cleared first; a map browser that was showing Central raises
    /// the event so the return action disappears. Per-core state is removed while the core is still
    /// reachable, and the page is detached from the surface unless that is already disposed.
    /// </summary>
    private void DisposePage(WebView2 page)
    {
        if (mapBrowser == page)
        {
            mapBrowser = null;
            var wasCentral = mapDocumentIsCentral;
            mapDocumentIsCentral = false;
            if (wasCentral && !closing)
            {
                CentralNavigationChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        if (centralBrowser == page)
        {
            centralBrowser = null;
        }
        if (browser == page)
        {
            browser = null;
        }
        openedPages.Remove(page);
        if (page.CoreWebView2 is { } core)
        {
            pageNavigations.Remove(core);
            programmingContinuations.Remove(core);
            accessRecoveries.Remove(core);
        }
        if (!surface.IsDisposed)
        {
            surface.Controls.Remove(page);
        }
        page.Dispose();
    }

    /// <summary>
    /// Clears the retirement flag afterwards, so navigation and IsActivePage work again for
    /// browsers created later.
    /// </summary>
    private void DisposeRetainedBrowsers()
    {
        centralDocumentTarget = null;
        foreach (var page in RetainedBrowsers())
        {
            DisposePage(page);
        }
        browser = null;
        retirementRequested = false;
    }

    /// <summary>
    /// The browsers are hidden at once, but disposal waits for the semaphore. A request made while
    /// one is queued is still covered, because the queued task checks the flag when it runs;
    /// OpenAsync also disposes if it gets the lock first.
    /// </summary>
    private void RequestBrowserRetirement()
    {
        retirementRequested = true;
        HideRetainedBrowsers();
        if (retirementQueued)
        {
            return;
        }
        retirementQueued = true;
        _ = RetireBrowsersWhenIdleAsync();
    }

    /// <summary>
    /// A disposal error is only written as a diagnostic. retirementQueued is cleared in finally so
    /// later requests can queue again.
    /// </summary>
    private async Task RetireBrowsersWhenIdleAsync()
    {
        await serial.WaitAsync();
        try
        {
            if (retirementRequested)
            {
                DisposeRetainedBrowsers();
            }
        }
        catch (Exception error)
        {
            RecordOpenFailure(error);
        }
        finally
        {
            retirementQueued = false;
            serial.Release();
        }
    }

    /// <summary>
    /// False during retirement, so late events from browsers about to be disposed cannot change the
    /// band or message.
    /// </summary>
    private bool IsActivePage(CoreWebView2 core) =>
        !retirementRequested && ReferenceEquals(browser?.CoreWebView2, core);

    /// <summary>
    /// Replays a swapped-in page's last navigation: pending shows the band, failed shows the
    /// problem with retry, and otherwise the band is hidden.
    /// </summary>
    private void RestorePageLoading(CoreWebView2 core)
    {
        if (pageNavigations.TryGetValue(core, out var state))
        {
            if (state.Pending)
            {
                ShowLoading(state.Id);
                return;
            }
            if (state.Failed)
            {
                ShowLoading(state.Id);
                ShowLoadingProblem("Não foi possível carregar a página. Confira sua conexão.");
                return;
            }
        }
        HideLoading();
    }

    internal void EnableSessionPreview()
    {
        var alternateRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview"))
            + Path.DirectorySeparatorChar;
        if (account != "preview" || browser is not null
            || !Path.GetFullPath(profileFolder).StartsWith(alternateRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Preview isolated session profile required.");
        }
        loadingPreview = true;
    }

    /// <summary>
    /// True while any retained browser is visible; the session preview requires false right after
    /// sign-out.
    /// </summary>
    internal bool SessionHasVisibleDocument => RetainedBrowsers().Any(page => page.Visible);

    /// <summary>
    /// Taking and at once releasing the semaphore returns once no serialized work is running, or
    /// throws after 15 seconds.
    /// </summary>
    internal async Task WaitSessionIdleAsync()
    {
        if (!await serial.WaitAsync(TimeSpan.FromSeconds(15)))
        {
            throw new TimeoutException();
        }
        serial.Release();
    }

    /// <summary>
    /// Waits up to 15 seconds for the open, then polls every 20 ms for up to 15 more until a
    /// browser has a core and the band is hidden.
    /// </summary>
    internal async Task WaitSessionDocumentAsync()
    {
        await OpenAsync().WaitAsync(TimeSpan.FromSeconds(15));
        var end = DateTime.UtcNow.AddSeconds(15);
        while (browser?.CoreWebView2 is null || loadingBand.Visible)
        {
            if (DateTime.UtcNow > end)
            {
                throw new InvalidOperationException("Preview UI session document timed out.");
            }
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Runs 20 sign-out and sign-in cycles with a new account name each time. A cookie is set
    /// before each switch, and every fourth cycle first opens Central so both browsers exist. After
    /// sign-out no document may be visible, and after each new open the cookie must be absent and
    /// only JaraguaDoSul may be granted. Each stage is logged to steps.json.
    /// </summary>
    public async Task<object> ValidateSessionPreviewAsync(string folder)
    {
        var alternateRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview"))
            + Path.DirectorySeparatorChar;
        if (account != "preview" || browser is not null
            || !Path.GetFullPath(profileFolder).StartsWith(alternateRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Preview isolated session profile required.");
        }
        loadingPreview = true;
        LoginApi = ApiClient.Preview(false);
        LoginApi.PreviewTransport.MapLinked = true;
        SetCityAccess(["154/1073"]);
        var steps = new List<object>();
        await OpenAsync().WaitAsync(TimeSpan.FromSeconds(15));
        await WaitPreviewAccountDocumentAsync(() =>
            browser?.CoreWebView2 is not null && !loadingBand.Visible);
        Snapshot("baseline", 0);
        for (var cycle = 1; cycle <= 20; cycle++)
        {
            var core = browser!.CoreWebView2;
            var cookie = core.CookieManager.CreateCookie(
                "previous-owner", "synthetic", "drametor-session.invalid", "/");
            core.CookieManager.AddOrUpdateCookie(cookie);

            if (cycle % 4 == 0)
            {
                await NavigateCentralAsync(true);
                await WaitPreviewAccountDocumentAsync(() => !loadingBand.Visible);
            }
            SetAccount(null);
            _ = SetForegroundAsync(false);
            SetCityAccess([]);
            if (SessionHasVisibleDocument)
            {
                throw new InvalidOperationException("Preview signed-out document remained visible.");
            }
            Snapshot("signed-out", cycle);

            SetAccount("preview-switch-" + cycle);
            // The checking flag only changes the message shown while no city is granted, before
            // the real grant is applied.
            SetCityAccess([], checking: true);
            SetCityAccess(["154/1073"]);
            Snapshot("new-account", cycle);
            try
            {
                await OpenAsync().WaitAsync(TimeSpan.FromSeconds(15));
                await WaitPreviewAccountDocumentAsync(() =>
                    browser?.CoreWebView2 is not null && !loadingBand.Visible);
            }
            catch
            {
                Snapshot("blocked", cycle);
                throw;
            }
            Snapshot("opened", cycle);
            if ((await browser!.CoreWebView2.CookieManager.GetCookiesAsync(
                    "https://drametor-session.invalid/")).Any(cookie =>
                        cookie.Name == "previous-owner"))
            {
                throw new InvalidOperationException("Preview previous account cookie leaked.");
            }
            if (MapAccess.Choices.Any(choice => CanAccessCentral(choice.Value)
                != (choice.Value == MapCentral.JaraguaDoSul)))
            {
                throw new InvalidOperationException("Preview account switch changed city grants.");
            }
        }

        SetAccount(null);
        await WaitSessionIdleAsync();
        await Task.Delay(750);
        if (previewResponseFailure)
        {
            throw new InvalidOperationException("Preview resource interception failed.");
        }
        return new
        {
            Ok = true,
            Cycles = 20,
            DocumentNavigated = !previewResponseFailure,
            Opened = true,
            ImmediatelySuspended = true,
            Stable = true,
            Isolated = true,
            Canceled = previewCanceledResponses,
            Leaked = false,
            Visible = false,
            Stages = steps
        };

        // Rewrites the whole steps.json on each call, so the file holds every stage so far even if
        // a later step throws. Available is 0 while serialized work holds the semaphore.
        void Snapshot(string stage, int cycle)
        {
            steps.Add(new
            {
                Stage = stage,
                Cycle = cycle,
                Available = serial.CurrentCount,
                Initialized = browser is not null,
                DocumentCreated = browser?.CoreWebView2 is not null,
                Loading = loadingBand.Visible,
                Failure = previewFailure,
                PreviewStage = previewStage
            });
            File.WriteAllText(
                Path.Combine(folder, "steps.json"),
                System.Text.Json.JsonSerializer.Serialize(
                    steps,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// JoaoPessoa skips the Central ticket and always uses the app gateway ticket; other Centrals
    /// use it only when the account is not linked. After each await the work and page are checked
    /// again. The returned URL must equal the expected origin and path, and the code must be
    /// exactly 64 hex characters, or InvalidDataException reaches the caller's catch.
    /// </summary>
    private async Task<bool> SendNativeAccessAsync(
        CoreWebView2 core, long openGeneration, string owner, string destination,
        EquipmentTarget? focus = null)
    {
        if (LoginApi is null || !Current(openGeneration, owner) || !IsActivePage(core))
        {
            return false;
        }
        var central = MapAccess.Choices.First(x => x.Value == SelectedCentral);
        var handoff = SelectedCentral == MapCentral.JoaoPessoa
            ? new ApiClient.CentralHandoff(false, null, null)
            : await LoginApi.CentralTicketAsync(central.Municipality, destination, CancellationToken.None);
        if (!Current(openGeneration, owner) || !IsActivePage(core))
        {
            return false;
        }
        var code = handoff.Code;
        var url = handoff.Url;
        if (!handoff.Linked)
        {
            var app = await LoginApi.AppGatewayTicketAsync(central.Municipality, destination, CancellationToken.None);
            code = app.Code;
            url = app.Url;
        }
        if (!Current(openGeneration, owner) || !IsActivePage(core))
        {
            return false;
        }
        // For example, a linked account posts to /_acesso/central and an unlinked one to
        // /_acesso/app-session on the Central's port.
        var expected = "https://drametor.zalrivex.com.br:" + central.Port
            + (handoff.Linked ? "/_acesso/central" : "/_acesso/app-session");
        if (url != expected
            || code is null
            || code.Length != 64
            || !code.All(char.IsAsciiHexDigit))
        {
            throw new InvalidDataException();
        }
        // The code goes as a form body with the handoff header; an equipment fragment is appended
        // to the URL so the landing page can focus it.
        var content = new MemoryStream(Encoding.ASCII.GetBytes("code=" + code));
        var request = core.Environment.CreateWebResourceRequest(
            expected + (focus is null ? "" : "#" + focus.Fragment), "POST", content,
            "Content-Type: application/x-www-form-urlencoded\r\n"
                + "X-Drametor-Native-Handoff: 1\r\n");
        // Resume first because a hidden page may be suspended, then Stop cancels any current load
        // before the POST navigation.
        core.Resume();
        core.Stop();
        core.NavigateWithWebResourceRequest(request);
        return true;
    }

    /// <summary>
    /// Besides being current, the dictionary must still hold this exact instance, so a recovery
    /// that was replaced or removed is treated as stale.
    /// </summary>
    private bool RecoveryCurrent(CoreWebView2 core, AccessRecovery state) =>
        !retirementRequested
        && Current(state.Generation, state.Owner)
        && state.City == SelectedCentral
        && CanAccessCentral(state.City)
        && IsActivePage(core)
        && accessRecoveries.TryGetValue(core, out var current)
        && ReferenceEquals(current, state);

    /// <summary>
    /// Handles only a navigation to /_acesso/login on the active page when a login client exists. A
    /// current recovery is reused, otherwise a new handoff recovery without a document is created.
    /// The navigation is cancelled, kept as pending, and a renewal is queued.
    /// </summary>
    private bool TryRecoverGatewayLogin(
        CoreWebView2 core, CoreWebView2NavigationStartingEventArgs e)
    {
        if (LoginApi is null || !IsActivePage(core) || account is null
            || !MapAccess.AllowsNavigation(e.Uri, SelectedCentral)
            || new Uri(e.Uri).AbsolutePath != "/_acesso/login")
        {
            return false;
        }
        if (!accessRecoveries.TryGetValue(core, out var state)
            || !RecoveryCurrent(core, state))
        {
            accessRecoveries[core] = state = new(
                account, SelectedCentral, generation, DateTimeOffset.UtcNow, null, true);
        }
        // A document being resumed is marked renewed, so a further denial after the renewal gives
        // up instead of looping.
        if (state.Document is not null)
        {
            state.DocumentRenewed = true;
        }
        e.Cancel = true;
        pageNavigations[core] = new(e.NavigationId, true, false);
        QueueAccessRenewal(core, state, e.NavigationId);
        return true;
    }

    /// <summary>
    /// Returns true when it has taken over the completion. While a retry is waiting, completions
    /// are swallowed, and a cancelled navigation falls through to normal handling.
    /// </summary>
    private bool HandleAccessCompletion(
        CoreWebView2 core, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!accessRecoveries.TryGetValue(core, out var state)
            || !RecoveryCurrent(core, state))
        {
            return false;
        }
        if (state.RetryPending)
        {
            return true;
        }
        if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            return false;
        }
        // Only 401 and 403 count as denial; other HTTP errors go on to normal failure handling.
        var denied = e.HttpStatusCode is 401 or 403;
        if (denied)
        {
            // Trace: a programming GET returns 403, so it becomes renewed and the next step a
            // handoff; the handoff lands, the document is requested again, and a second 403
            // finishes as denied.
            if (!state.Handoff && state.Document is not null)
            {
                if (state.DocumentRenewed)
                {
                    FinishAccessDenied(core, e.NavigationId);
                    return true;
                }
                state.DocumentRenewed = true;
                state.Handoff = true;
            }
            QueueAccessRenewal(core, state, e.NavigationId);
            return true;
        }
        // After a successful handoff with a document to resume, the landing path must be one of
        // the Central entry pages. Any other landing drops the recovery and is handled normally.
        if (e.IsSuccess && state.Handoff && state.Document is { } document)
        {
            var path = new Uri(core.Source).AbsolutePath;
            if (path is not ("/DRAMETOR/" or "/DRAMETOR/Default.aspx" or "/DRAMETOR/MapaV3.aspx" or "/DRAMETOR/MapaV5.aspx"))
            {
                accessRecoveries.Remove(core);
                return false;
            }
            // Only a programming document of the same Central may be resumed; anything else ends
            // as denied.
            if (!MapAccess.IsProgrammingDocument(document, state.City))
            {
                FinishAccessDenied(core, e.NavigationId);
                return true;
            }
            state.Handoff = false;
            programmingContinuations[core] = new(document, state.Owner, state.City, state.Generation);
            core.Navigate(document);
            return true;
        }
        // Access is confirmed. On success the browser is shown again, since renewal may have
        // hidden it behind the message.
        accessRecoveries.Remove(core);
        if (e.IsSuccess)
        {
            browser!.Visible = true;
            browser.BringToFront();
            message.Visible = false;
        }
        return false;
    }

    /// <summary>
    /// It gives up once three renewals have been used or 75 seconds have passed since Started. The
    /// preview check expects an initial handoff plus three renewals, which uses four denials: 50
    /// becomes 46. RetryPending makes HandleAccessCompletion swallow completions during the wait.
    /// </summary>
    private void QueueAccessRenewal(
        CoreWebView2 core, AccessRecovery state, ulong navigationId)
    {
        if (!RecoveryCurrent(core, state) || state.RetryPending)
        {
            return;
        }
        if (state.Retries >= 3
            || DateTimeOffset.UtcNow - state.Started >= TimeSpan.FromSeconds(75))
        {
            FinishAccessDenied(core, navigationId);
            return;
        }
        state.RetryPending = true;
        state.Retries++;
        pageNavigations[core] = new(navigationId, true, false);
        ShowLoading(navigationId);
        // The timer is stopped so the slow-connection tick cannot replace the renewing text while
        // the delay runs.
        loadingTimer.Stop();
        loadingText.Text = "Renovando o acesso à Central…";
        loadingText.AccessibleName = loadingText.Text;
        ShowMessage("Renovando o acesso com sua conta DRAMETOR…");
        _ = RenewAccessAsync(core, state, navigationId);
    }

    private async Task RenewAccessAsync(
        CoreWebView2 core, AccessRecovery state, ulong navigationId)
    {
        try
        {
            // The first retry waits 3 seconds and later ones 32 seconds, so three retries fit
            // inside the 75-second window; preview mode uses 30 ms.
            await Task.Delay(loadingPreview
                ? 30
                : state.Retries == 1 ? 3000 : 32000);
            await serial.WaitAsync();
            try
            {
                // The recovery is stale if it is no longer current or a newer navigation replaced
                // the one it was started for. Its own entry is then removed, and a navigation
                // still recorded under that id is marked failed so its state is not left pending.
                if (!RecoveryCurrent(core, state)
                    || !pageNavigations.TryGetValue(core, out var current)
                    || current.Id != navigationId)
                {
                    if (accessRecoveries.TryGetValue(core, out var stale)
                        && ReferenceEquals(stale, state))
                    {
                        accessRecoveries.Remove(core);
                        if (pageNavigations.TryGetValue(core, out var currentState)
                            && currentState.Id == navigationId)
                        {
                            pageNavigations[core] = new(navigationId, false, true);
                        }
                    }
                    return;
                }
                if (DateTimeOffset.UtcNow - state.Started
                    >= TimeSpan.FromSeconds(75))
                {
                    FinishAccessDenied(core, navigationId);
                    return;
                }
                // The pending flag is cleared before the new handoff, so its completion is handled
                // again. The destination depends on which browser is being renewed.
                state.RetryPending = false;
                state.Handoff = true;
                await SendNativeAccessAsync(core, state.Generation, state.Owner,
                    core == mapBrowser?.CoreWebView2
                        ? "mapa-v5" : "central");
            }
            finally
            {
                serial.Release();
            }
        }
        catch (Exception error)
        {
            // A failure of a recovery that is no longer current is ignored. Otherwise it is
            // written as a diagnostic and ends as denied.
            if (!RecoveryCurrent(core, state))
            {
                return;
            }
            RecordOpenFailure(error);
            FinishAccessDenied(core, navigationId);
        }
    }

    /// <summary>
    /// Records the navigation as failed so RestorePageLoading replays the problem later.
    /// ShowLoading comes before ShowLoadingProblem because the latter only acts on a visible band.
    /// The retry button then reloads, which can resume a programming document from the Central
    /// browser's source.
    /// </summary>
    private void FinishAccessDenied(CoreWebView2 core, ulong navigationId)
    {
        accessRecoveries.Remove(core);
        programmingContinuations.Remove(core);
        pageNavigations[core] = new(navigationId, false, true);
        ShowLoading(navigationId);
        browser!.Visible = false;
        ShowMessage("O acesso à Central não foi confirmado. Use Tentar novamente ou verifique sua sessão em Conta.");
        ShowLoadingProblem("Não foi possível renovar o acesso à Central. Tente novamente ou confira a sessão em Conta.");
    }

    /// <summary>
    /// Polls every 20 ms for up to 25 seconds and reports the stage and failure strings on timeout.
    /// </summary>
    private async Task WaitForPreviewAsync(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(25);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new InvalidOperationException("Preview startup timed out: " + previewStage + "/" + previewFailure);
            }
            await Task.Delay(20);
        }
    }

    internal static void RequirePreview(bool condition, string name)
    {
        if (!condition)
        {
            throw new InvalidOperationException("Preview startup failed: " + name);
        }
    }

    /// <summary>
    /// Like the startup wait but with a 10-second limit.
    /// </summary>
    internal static async Task WaitPreviewAccountDocumentAsync(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new InvalidOperationException("Preview account switch document timed out.");
            }
            await Task.Delay(20);
        }
    }

    internal static void RequireLoading(bool value, string name)
    {
        if (!value)
        {
            throw new InvalidOperationException("Preview loading failed: " + name);
        }
    }

    /// <summary>
    /// Runs a long scripted check on the synthetic handler. It covers the lazy Central browser,
    /// page swaps that keep DOM state, reloads, slow-load retry, handoffs, programming round-trips
    /// and renewal limits. It also covers same-document equipment focus, account switching, city
    /// switching, and cancellation of queued renewals by revocation or sign-out.
    /// </summary>
    public async Task<object> ValidateLoadingPreviewAsync(
        string folder, Action<string> captureWindow, Action returnToMap)
    {
        var alternateRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "Zalrivex", "DrametorWindowsPreview")) + Path.DirectorySeparatorChar;
        if (account != "preview" || browser is not null
            || !Path.GetFullPath(profileFolder).StartsWith(alternateRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Preview isolated loading profile required.");
        }
        loadingPreview = true;
        // Starts without a login client, so the first opens navigate directly with no handoff.
        LoginApi = null;
        var waitNumber = 0;
        await OpenAsync();
        await WaitForLoadingPreviewAsync(() => previewResponses > 0 && !loadingBand.Visible);
        var core = browser!.CoreWebView2;
        var cookie = core.CookieManager.CreateCookie("loading-fixture", "synthetic", "drametor-loading.invalid", "/");
        core.CookieManager.AddOrUpdateCookie(cookie);
        // Only the map browser exists until Central is first opened.
        RequireLoading(centralBrowser is null && RetainedBrowsers().Length == 1,
            "Central starts lazy");
        await core.ExecuteScriptAsync("document.querySelector('#fixture-state').value='map-kept'");
        await NavigateCentralAsync(true);
        RequireLoading(loadingBand.Visible && loadingText.Text == "Carregando a Central…", "first Central loading status");
        await WaitForLoadingPreviewAsync(() => loadingNavigationId is not null);
        captureWindow("windows-loading-central.png");
        CaptureLoadingBand("loading-band-central.png");
        await WaitForLoadingPreviewAsync(() => !loadingBand.Visible);
        var centralCore = browser!.CoreWebView2;
        RequireLoading(!ReferenceEquals(core, centralCore) && RetainedBrowsers().Length == 2,
            "separate bounded documents");
        await centralCore.ExecuteScriptAsync("document.querySelector('#fixture-state').value='central-kept'");
        var initialDocuments = previewDocuments;
        // Five swaps each way must show the retained page without the band and keep the values
        // written into each DOM, with no new document request.
        for (var cycle = 0; cycle < 5; cycle++)
        {
            await NavigateCentralAsync(false);
            RequireLoading(ReferenceEquals(core, browser!.CoreWebView2) && !loadingBand.Visible,
                "map restored without loading");
            RequireLoading(await core.ExecuteScriptAsync("document.querySelector('#fixture-state').value")
                is "\"map-kept\"", "map DOM state retained");
            await NavigateCentralAsync(true);
            RequireLoading(ReferenceEquals(centralCore, browser!.CoreWebView2) && !loadingBand.Visible,
                "Central restored without loading");
            RequireLoading(await centralCore.ExecuteScriptAsync("document.querySelector('#fixture-state').value")
                is "\"central-kept\"", "Central DOM state retained");
        }
        RequireLoading(previewDocuments == initialDocuments,
            "alternation performs no document requests");
        // Reloads Central, then switches to the map before it completes. After the 650 ms
        // synthetic delay the hidden completion must not show the band or replace the map.
        await OpenAsync(reload: true);
        await WaitForLoadingPreviewAsync(() => loadingNavigationId is not null);
        await NavigateCentralAsync(false);
        RequireLoading(!loadingBand.Visible, "cached map needs no loading band");
        await Task.Delay(900);
        RequireLoading(ReferenceEquals(core, browser!.CoreWebView2) && !loadingBand.Visible,
            "hidden completion cannot change active map");
        RequireLoading(await core.ExecuteScriptAsync("document.querySelector('#fixture-state').value")
            is "\"map-kept\"", "only active explicit reload replaced the Central");

        // Forces the slow-connection problem by hand, checks the retry state, and clicking retry
        // must bring the marquee back.
        await NavigateCentralAsync(true);
        await OpenAsync(reload: true);
        await WaitForLoadingPreviewAsync(() => loadingNavigationId is not null);
        ShowLoadingProblem("O carregamento está demorando. Confira sua conexão.");
        RequireLoading(loadingRetry.Visible && !loadingProgress.Visible, "slow connection retry");
        CaptureLoadingBand("loading-band-retry.png");
        loadingRetry.PerformClick();
        RequireLoading(loadingBand.Visible && !loadingRetry.Visible && loadingProgress.Visible, "retry restarts feedback");
        await WaitForLoadingPreviewAsync(() => !loadingBand.Visible);
        RequireLoading((await core.CookieManager.GetCookiesAsync("https://drametor-loading.invalid/"))
            .Any(c => c.Name == "loading-fixture"), "synthetic session retained");
        RequireLoading(!previewResponseFailure && previewResponses >= 4, "all resources intercepted locally");
        // From here a fixture login client drives the handoff paths on another Central.
        using var fixtureApi = ApiClient.Preview(false);
        var transport = fixtureApi.PreviewTransport;
        LoginApi = fixtureApi;
        await SelectCentralAsync(MapCentral.JaraguaDoSul);
        await OpenAsync(reload: true);
        await WaitForLoadingPreviewAsync(() =>
            browser?.CoreWebView2?.Source == "https://drametor.zalrivex.com.br:18444/DRAMETOR/MapaV5.aspx"
            && !loadingBand.Visible);
        var unlinkedCore = browser!.CoreWebView2;
        await WaitForLoadingPreviewAsync(() =>
            unlinkedCore.Source == "https://drametor.zalrivex.com.br:18444/DRAMETOR/MapaV5.aspx"
            && !loadingBand.Visible);
        // For unlinked and linked accounts, three programming round-trips return through the
        // toolbar action, the in-page button and window.open. Each must keep both DOMs, request no
        // ticket, and leave the map hidden while away and visible after the return.
        foreach (var linked in new[] { false, true })
        {
            transport.MapLinked = linked;
            await unlinkedCore.ExecuteScriptAsync(
                "document.querySelector('#fixture-state').value='program-map-kept'");
            for (var round = 0; round < 3; round++)
            {
                var ticketsBeforeReturn = transport.MapTicketRequests;
                await unlinkedCore.ExecuteScriptAsync(
                    "location.assign('https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40')");
                await WaitForLoadingPreviewAsync(() =>
                    ShowingCentral
                    && browser?.CoreWebView2?.Source
                        == "https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40"
                    && !loadingBand.Visible);
                RequireLoading(unlinkedCore.Source == "https://drametor.zalrivex.com.br:18444/DRAMETOR/MapaV5.aspx",
                    "programming never replaces the map document");
                RequireLoading(await unlinkedCore.ExecuteScriptAsync("document.visibilityState") is "\"hidden\"",
                    "retained map document receives hidden visibility");
                captureWindow(linked ? "windows-program-linked.png" : "windows-program-unlinked.png");
                var programmingCore = browser!.CoreWebView2;
                await programmingCore.ExecuteScriptAsync(
                    "document.querySelector('#fixture-state').value='programming-kept'");
                var documentsBeforeReturn = previewDocuments;
                if (round == 0)
                {
                    returnToMap();
                }
                else
                {
                    await browser.CoreWebView2.ExecuteScriptAsync(
                        round == 1
                            ? "document.querySelector('#fixture-return-map').click()"
                            : "document.querySelector('#fixture-return-window').click()");
                }
                await WaitForLoadingPreviewAsync(() =>
                    !ShowingCentral && !CanReturnToMap
                    && ReferenceEquals(unlinkedCore, browser?.CoreWebView2)
                    && !loadingBand.Visible);
                await Task.Delay(750);
                RequireLoading(transport.MapTicketRequests == ticketsBeforeReturn,
                    "program return requests no broker ticket");
                RequireLoading(round == 0
                        ? previewDocuments == documentsBeforeReturn
                        : previewDocumentPaths.Skip(documentsBeforeReturn).All(
                            path => path == "/DRAMETOR/MapaV5.aspx"),
                    "only the cancelled map attempt may reach the synthetic resource hook");
                RequireLoading(programmingCore.Source
                        == "https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40"
                    && await programmingCore.ExecuteScriptAsync("document.querySelector('#fixture-state').value")
                        is "\"programming-kept\"",
                    "page return cancels navigation and preserves the secondary programming DOM");
                RequireLoading(await unlinkedCore.ExecuteScriptAsync("document.querySelector('#fixture-state').value")
                        is "\"program-map-kept\"",
                    "program return preserves map DOM, zoom placeholder and selections");
                RequireLoading(await unlinkedCore.ExecuteScriptAsync("document.visibilityState") is "\"visible\"",
                    "map return publishes visible without navigation");
            }
        }
        // Two handoff denials must be recovered by fresh tickets, and one expired programming GET
        // must be renewed once without touching the retained map.
        foreach (var linked in new[] { false, true })
        {
            transport.MapLinked = linked;
            previewHandoffDenials = 2;
            var handoffsBeforeOpen = transport.MapTicketRequests + transport.AppMapTicketRequests;
            await OpenAsync(reload: true);
            await WaitForLoadingPreviewAsync(() =>
                browser?.CoreWebView2?.Source == "https://drametor.zalrivex.com.br:18444/DRAMETOR/MapaV5.aspx"
                && !loadingBand.Visible);
            RequireLoading(previewHandoffDenials == 0
                && !(transport.MapTicketRequests + transport.AppMapTicketRequests
                    < handoffsBeforeOpen + 3),
                "fresh one-use handoffs recover a delayed mirror for linked and unlinked accounts");
            previewProgramDenials = 1;
            await browser!.CoreWebView2.ExecuteScriptAsync(
                "document.querySelector('#fixture-state').value='auth-map-kept';"
                + "location.assign('https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40')");
            await WaitForLoadingPreviewAsync(() =>
                ShowingCentral
                && browser?.CoreWebView2?.Source
                    == "https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40"
                && !loadingBand.Visible);
            RequireLoading(previewProgramDenials == 0
                && await unlinkedCore.ExecuteScriptAsync(
                    "document.querySelector('#fixture-state').value")
                    is "\"auth-map-kept\"",
                "expired programming GET renews once without replacing the retained map");
            await ReturnToMapAsync();
        }
        // Two programming denials exceed the single renewal, so retry must appear with no recovery
        // left, and the manual retry must reopen the same programming document.
        transport.MapLinked = true;
        previewProgramDenials = 2;
        await unlinkedCore.ExecuteScriptAsync(
            "location.assign('https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40')");
        await WaitForLoadingPreviewAsync(() =>
            loadingRetry.Visible && accessRecoveries.Count == 0);
        RequireLoading(previewProgramDenials == 0,
            "persistent programming denial stops after one renewal");
        loadingRetry.PerformClick();
        await WaitForLoadingPreviewAsync(() =>
            browser?.CoreWebView2?.Source
                == "https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40"
            && !loadingBand.Visible);
        RequireLoading(ShowingCentral, "manual retry keeps the selected programming destination");
        await ReturnToMapAsync();
        await unlinkedCore.ExecuteScriptAsync(
            "document.querySelector('#fixture-state').value='program-map-kept'");
        // One gateway login challenge must be renewed and the programming page resumed.
        previewProgramChallenges = 1;
        await unlinkedCore.ExecuteScriptAsync(
            "location.assign('https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40')");
        await WaitForLoadingPreviewAsync(() =>
            ShowingCentral
            && browser?.CoreWebView2?.Source
                == "https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40"
            && !loadingBand.Visible);
        RequireLoading(previewProgramChallenges == 0,
            "gateway login redirect renews access and resumes programming");
        await ReturnToMapAsync();
        // A permanently denied handoff must stop after its initial request plus three renewals.
        previewHandoffDenials = 50;
        await OpenAsync(reload: true);
        await WaitForLoadingPreviewAsync(() =>
            loadingRetry.Visible && accessRecoveries.Count == 0);
        RequireLoading(previewHandoffDenials == 46,
            "a permanently denied handoff stops after initial request plus three fresh tickets");
        previewHandoffDenials = 0;
        loadingRetry.PerformClick();
        await WaitForLoadingPreviewAsync(() =>
            browser?.CoreWebView2?.Source == "https://drametor.zalrivex.com.br:18444/DRAMETOR/MapaV5.aspx"
            && !loadingBand.Visible);
        await unlinkedCore.ExecuteScriptAsync(
            "document.querySelector('#fixture-state').value='program-map-kept'");
        var programDocumentsBeforeFocus = previewDocuments;
        var ticketsBeforeFocus = transport.MapTicketRequests;
        // Focus on the retained city's map must only change the fragment, with no document request
        // and no ticket.
        await OpenEquipmentAsync(EquipmentTarget.Create("154/1073", "camera", "57"));
        await WaitForLoadingPreviewAsync(() =>
            unlinkedCore.Source.Contains("#v=1&cidade=154%2F1073", StringComparison.Ordinal));
        RequireLoading(previewDocuments == programDocumentsBeforeFocus
                && transport.MapTicketRequests == ticketsBeforeFocus,
            "notification target on retained city is same-document, with no ticket or reload");
        RequireLoading(await unlinkedCore.ExecuteScriptAsync(
                "document.querySelector('#fixture-state').value")
                is "\"program-map-kept\"",
            "notification focus preserves map DOM");
        await unlinkedCore.ExecuteScriptAsync(
            "history.replaceState(null,'','/DRAMETOR/MapaV5.aspx')");
        await NavigateCentralAsync(true);
        await WaitForLoadingPreviewAsync(() =>
            ShowingCentral
            && browser?.CoreWebView2?.Source
                == "https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40"
            && !loadingBand.Visible);
        var linkedCentral = browser!.CoreWebView2;
        var retainedTickets = transport.MapTicketRequests;
        await ReturnToMapAsync();
        await NavigateCentralAsync(true);
        RequireLoading(ReferenceEquals(linkedCentral, browser!.CoreWebView2)
            && retainedTickets == transport.MapTicketRequests,
            "Central and program share one retained secondary document");
        await ReturnToMapAsync();
        await unlinkedCore.ExecuteScriptAsync(
            "location.assign('https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40')");
        await WaitForLoadingPreviewAsync(() =>
            ShowingCentral
            && browser?.CoreWebView2?.Source
                == "https://drametor.zalrivex.com.br:18444/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?idAtivo=X01080&modelo=DP40"
            && !loadingBand.Visible);
        // An account switch must dispose both browsers at once and clear the return action; the
        // new account's open must start on the map and lose the old cookie.
        var retainedPages = RetainedBrowsers();
        SetAccount("preview-other");
        RequireLoading(
            retainedPages.All(page => page.IsDisposed)
                && !CanReturnToMap,
            "account switch disposes both documents and resets toolbar immediately");
        SetCityAccess(["154/1073"]);
        await OpenAsync();
        await WaitForLoadingPreviewAsync(() =>
            browser?.CoreWebView2?.Source == "https://drametor.zalrivex.com.br:18444/DRAMETOR/MapaV5.aspx"
            && !loadingBand.Visible);
        RequireLoading(!CanReturnToMap && transport.MapDestination == "mapa-v5",
            "linked account switch initializes the fixed map destination");
        RequireLoading(!(await browser!.CoreWebView2.CookieManager.GetCookiesAsync("https://drametor-loading.invalid/"))
                .Any(value => value.Name == "loading-fixture"),
            "account switch clears synthetic session");
        // Alternating Centrals for the same account must use the app handoff each time and keep a
        // persistent cookie in the shared profile.
        SetCityAccess(["154/1073", "jp/1066"]);
        transport.MapLinked = false;
        var appHandoffsBeforeAccess = transport.AppMapTicketRequests;
        var persistentCookie = browser.CoreWebView2.CookieManager.CreateCookie(
            "city-owner-fixture", "synthetic", "drametor.zalrivex.com.br", "/");
        persistentCookie.Expires = DateTime.UtcNow.AddHours(1);
        browser.CoreWebView2.CookieManager.AddOrUpdateCookie(persistentCookie);
        foreach (var city in new[] {
            MapCentral.JoaoPessoa, MapCentral.JaraguaDoSul, MapCentral.JoaoPessoa, MapCentral.JaraguaDoSul })
        {
            await SelectCentralAsync(city);
            var expected = "https://drametor.zalrivex.com.br:" + MapAccess.Choices.First(choice => choice.Value == city).Port + "/DRAMETOR/MapaV5.aspx";
            await WaitForLoadingPreviewAsync(() =>
                browser?.CoreWebView2?.Source == expected && !loadingBand.Visible);
        }
        RequireLoading(transport.AppMapTicketRequests == appHandoffsBeforeAccess + 4,
            "JP and Syrovia use app-only handoff without another app login");
        RequireLoading((await browser!.CoreWebView2.CookieManager.GetCookiesAsync(
            "https://drametor.zalrivex.com.br/")).Any(
                cookie => cookie.Name == "city-owner-fixture"),
            "same account city switches retain the shared private profile");
        // With a renewal waiting, revoking all cities must dispose both browsers and stop the
        // queued ticket request.
        await NavigateCentralAsync(true);
        await WaitForLoadingPreviewAsync(() => !loadingBand.Visible);
        previewHandoffDenials = 1;
        await OpenAsync(reload: true);
        await WaitForLoadingPreviewAsync(() =>
            accessRecoveries.Values.Any(value => value.RetryPending));
        var ticketsBeforeRevocation =
            transport.MapTicketRequests + transport.AppMapTicketRequests;
        var revokedPages = RetainedBrowsers();
        SetCityAccess([]);
        await Task.Delay(200);
        RequireLoading(transport.MapTicketRequests + transport.AppMapTicketRequests
            == ticketsBeforeRevocation,
            "city revocation cancels queued fresh-ticket retry");
        RequireLoading(
            revokedPages.All(page => page.IsDisposed)
                && RetainedBrowsers().Length == 0,
            "grant revocation discards both documents");

        // With a renewal waiting, sign-out must stop the ticket request and hide the band; after
        // the semaphore is free, both browsers must be gone.
        SetCityAccess(["154/1073"]);
        await OpenAsync();
        await WaitForLoadingPreviewAsync(() => !loadingBand.Visible);
        previewHandoffDenials = 1;
        await OpenAsync(reload: true);
        await WaitForLoadingPreviewAsync(() =>
            accessRecoveries.Values.Any(value => value.RetryPending));
        var ticketsBeforeSignOut =
            transport.MapTicketRequests + transport.AppMapTicketRequests;
        var signedOutPages = RetainedBrowsers();
        SetAccount(null);
        await Task.Delay(200);
        RequireLoading(transport.MapTicketRequests + transport.AppMapTicketRequests
            == ticketsBeforeSignOut,
            "sign-out cancels queued fresh-ticket retry");
        RequireLoading(!loadingBand.Visible, "sign-out clears feedback");
        await serial.WaitAsync();
        serial.Release();
        RequireLoading(
            signedOutPages.All(page => page.IsDisposed)
                && RetainedBrowsers().Length == 0,
            "sign-out releases documents and timers");

        LoginApi = null;
        return new
        {
            Ok = true,
            FirstCentral = true,
            BothRetained = true,
            NoLoading = true,
            NoMessage = true,
            Kept = true,
            SecondElapsedNoNewLoad = true,
            ExplicitReloadActive = true,
            BoundedStatus = true,
            Retry = true,
            SessionKept = true,
            OriginChecks = previewProgrammingOriginChecks,
            DocumentIntercepted = true,
            Handoffs = previewHandoffs,
            ProgrammingRestoredOnAllReturns = true,
            RetainedDocumentsAuthenticated = true,
            ExpiredProgrammingGetRenewed = true,
            ReturnsRequireNoTicket = true,
            RenewalsBounded = true,
            GatewayChallengeRenewed = true,
            ProgrammingResumedManually = true,
            HandoffRetryBounded = true,
            SameCityFocusNoReloadNoTicket = true,
            SharedProfilePreserved = true,
            GrantRevocationDisposesDocuments = true,
            SignOutReleasesDocuments = true,
            GrantRevocationCancelsRetryABA = true,
            SignOutCancelsRetryABA = true,
            VerifiedResponses = previewResponses,
            ManagementSignedOutResponse = false,
            ManagementRevokedResponse = false,
            ManagementDuplicateResponse = false
        };

        // Polls every 20 ms for up to 20 seconds. The wait number and the last twelve recorded
        // completions in the error message identify which step stalled.
        async Task WaitForLoadingPreviewAsync(Func<bool> condition)
        {
            var currentWait = ++waitNumber;
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    throw new InvalidOperationException(
                        $"Preview loading event timed out: wait={currentWait}; stage={previewStage}; "
                        + $"initialization={previewFailure}; responses={previewResponses}; responseFailure={previewResponseFailure}; visible={loadingBand.Visible}; "
                        + $"navigation={loadingNavigationId}; label={loadingText.Text}; "
                        + $"denials={previewHandoffDenials}/{previewProgramDenials}; "
                        + $"completions={string.Join(",", previewAccessCompletions.TakeLast(12))}");
                }
                await Task.Delay(20);
            }
        }

        // Draws the band alone into a bitmap of its own size and saves it as PNG in the output
        // folder.
        void CaptureLoadingBand(string name)
        {
            using var bitmap = new Bitmap(loadingBand.Width, loadingBand.Height);
            loadingBand.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            bitmap.Save(Path.Combine(folder, name), System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}
