/*
 * Sends JSON requests to two HTTP services, the monitor API through `http` and the management
 * panel through `management`, and turns their replies into typed results or exceptions. Public
 * methods are thin wrappers: management calls go through `Manage`/`Manage<T>`, monitor calls
 * through `Send<T>`, and both build requests with `Request`, which attaches the shared bearer
 * token. Every change of `Token` bumps a generation counter. The senders read it before sending
 * and compare it after the response (and again after deserialization), throwing
 * `SessionChangedException` so replies started under an older credential are dropped. Management
 * failures are mapped by `EnsureManagementAsync` to exceptions carrying user-facing Portuguese
 * messages.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Drametor.Jp.Desktop;

public sealed class ApiClient : IDisposable
{
  /// <summary>
  /// Client for the monitor API; used by `Send&lt;T&gt;` and `LogoutAsync`.
  /// </summary>
  private readonly HttpClient http;
  /// <summary>
  /// Client for the management panel; used only by the two `Manage` overloads.
  /// </summary>
  private readonly HttpClient management;
  /// <summary>
  /// Read by `Request` on every call, so a new value applies to the next request built, not to ones
  /// already sent.
  /// </summary>
  private string? token;
  /// <summary>
  /// Session counter, accessed through `Interlocked`; it only grows, and only when `Token` actually
  /// changes.
  /// </summary>
  private long generation;
  /// <summary>
  /// Non-null only when the private constructor was given a `ManagementPreviewTransport` handler,
  /// as `Preview` does.
  /// </summary>
  internal ManagementPreviewTransport? PreviewTransport { get; }
  internal long SessionGeneration => Interlocked.Read(ref generation);
  public string? Token
  {
    get => token;
    set
    {
      // Assigning the same value leaves the generation untouched, so in-flight requests are not
      // discarded; setting null when already null changes nothing.
      if (token != value) { token = value; Interlocked.Increment(ref generation); }
    }
  }
  public ApiClient()
  {
    // Redirects and cookies are off, so no cookie state is kept between calls. Response bodies are
    // capped at 2_097_152 bytes (2 × 1024 × 1024, 2 MiB).
    http = new(new HttpClientHandler
    { AllowAutoRedirect = false, UseCookies = false })
    {
      BaseAddress = new Uri(Endpoints.Api),
      Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 2_097_152
    };
    // Same settings as the monitor client, but with a 4 MiB cap (4_194_304 bytes).
    management = new(new HttpClientHandler
    { AllowAutoRedirect = false, UseCookies = false })
    {
      BaseAddress = new Uri(Endpoints.Panel),
      Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 4_194_304
    };
  }

  /// <summary>
  /// Both clients share one handler. `http` is created with disposeHandler false and `management`
  /// with the default, so the handler is disposed once, when `management` is. No buffer caps are
  /// set on this path.
  /// </summary>
  private ApiClient(HttpMessageHandler handler)
  {
    PreviewTransport = handler as ManagementPreviewTransport;
    http = new(handler, false)
    {
      BaseAddress = new Uri(Endpoints.Api),
      Timeout = TimeSpan.FromSeconds(20)
    };
    management = new(handler)
    {
      BaseAddress = new Uri(Endpoints.Panel),
      Timeout = TimeSpan.FromSeconds(20)
    };
  }

  /// <summary>
  /// The token is 64 'A' characters, so `Request` attaches an Authorization header. Assigning it
  /// moves the generation from 0 to 1.
  /// </summary>
  public static ApiClient Preview(bool startup = false) => new(new ManagementPreviewTransport(startup))
  { Token = new('A', 64) };

  public Task<CentralLinkStatus?> CentralLinkAsync(CancellationToken token) =>
    Manage<CentralLinkStatus>(HttpMethod.Get, "api/central/link", null, token);

  /// <summary>
  /// The null-forgiving operator is backed by `Manage&lt;T&gt;`, which throws instead of returning
  /// null.
  /// </summary>
  public Task<CentralLinkStatus[]> CentralLinksAsync(CancellationToken token) =>
    Manage<CentralLinkStatus[]>(HttpMethod.Get, "api/central/links", null, token)!;

  [RequiresUnreferencedCode("Serializes the management endpoint-specific payloads.")]
  [RequiresDynamicCode("Serializes the management endpoint-specific payloads.")]
  public Task UpdateCentralLinkAsync(
    string action, CentralLinkChange input, CancellationToken token)
  {
    // Only these four actions are accepted; any other value throws before a request is built. For
    // example, "links/prepare" posts to api/central/links/prepare.
    if (action is not ("link" or "link/remove" or "links/prepare" or "links/remove"))
      throw new ArgumentException();
    return Manage(HttpMethod.Post, $"api/central/{action}", input, token);
  }

  public Task<AccountDetails?> AccountAsync(CancellationToken token = default) =>
    Manage<AccountDetails>(HttpMethod.Get, "api/auth/me", null, token);

  [RequiresUnreferencedCode("Serializes the equipe handoff request.")]
  [RequiresDynamicCode("Serializes the equipe handoff request.")]
  public Task<EquipeHandoff?> EquipeTicketAsync(
    string state, string challenge, CancellationToken token) =>
    Manage<EquipeHandoff>(HttpMethod.Post, "api/equipe/native",
      new
      {
        clientState = state,
        codeChallenge = challenge
      }, token);

  [RequiresUnreferencedCode("Serializes the equipe handoff request.")]
  [RequiresDynamicCode("Serializes the equipe handoff request.")]
  public Task<CentralHandoff?> CentralTicketAsync(
    int city, string destination, CancellationToken token) =>
    Manage<CentralHandoff>(HttpMethod.Post, "api/central/ticket",
      new
      {
        cityId = city,
        destination
      }, token);

  [RequiresUnreferencedCode("Serializes the app-gateway handoff request.")]
  [RequiresDynamicCode("Serializes the app-gateway handoff request.")]
  public Task<AppGatewayHandoff?> AppGatewayTicketAsync(
    int city, string destination, CancellationToken token) =>
    Manage<AppGatewayHandoff>(HttpMethod.Post, "api/central/app-ticket",
      new
      {
        cityId = city,
        destination
      }, token);

  public Task<CityOptions?> CitiesAsync(CancellationToken token = default) =>
    Manage<CityOptions>(HttpMethod.Get, "api/cities", null, token);

  public Task<TeamUser[]?> UsersAsync(CancellationToken token = default) =>
    Manage<TeamUser[]>(HttpMethod.Get, "api/auth/users", null, token);

  [RequiresUnreferencedCode("Serializes requests in the management API's endpoint-specific JSON shapes.")]
  [RequiresDynamicCode("Serializes requests in the management API's endpoint-specific JSON shapes.")]
  public Task CreateUserAsync(CreateTeamUser input, CancellationToken token) =>
    Manage(HttpMethod.Post, "api/auth/users", input, token);

  public Task EditUserAsync(EditTeamUser input, CancellationToken token) =>
    Manage(HttpMethod.Post, "api/auth/users/access", input, token);

  public Task SavePreferencesAsync(PreferenceSelection input, CancellationToken token) =>
    Manage(HttpMethod.Post, "api/preferences", input, token);

  /// <summary>
  /// `Token` is cleared only after the server accepts the change. If `Manage` throws, the old token
  /// stays.
  /// </summary>
  public async Task ChangePasswordAsync(PasswordChange input, CancellationToken token)
  {
    await Manage(HttpMethod.Post, "api/auth/password", input, token);
    // Clearing the token bumps the generation, so other requests still in flight end in
    // `SessionChangedException`.
    Token = null;
  }

  public Task<PanelSnapshot?> SnapshotAsync(CancellationToken token) =>
    Manage<PanelSnapshot>(HttpMethod.Get, "api/painel", null, token);

  [RequiresUnreferencedCode("Serializes one alert identifier in the management payload.")]
  [RequiresDynamicCode("Serializes one alert identifier in the management payload.")]
  public Task AcknowledgeAsync(string id, CancellationToken token) =>
    Manage(HttpMethod.Post, "api/alerts/ack",
      new
      {
        id
      }, token);

  [RequiresUnreferencedCode("Serializes the guided native configuration contract.")]
  [RequiresDynamicCode("Serializes the guided native configuration contract.")]
  public Task SaveMonitorAsync(MonitorConfiguration input, CancellationToken token) =>
    Manage(HttpMethod.Post, "api/settings", input, token);

  [RequiresUnreferencedCode("Serializes management request bodies and reads typed responses.")]
  [RequiresDynamicCode("Serializes management request bodies and reads typed responses.")]
  private async Task<T?> Manage<T>(
    HttpMethod method, string path, object? body,
    CancellationToken token)
  {
    // The generation is captured before sending so that a token change during any await can be
    // detected.
    var current = Interlocked.Read(ref generation);
    using var request = Request(method, path, body);
    using var response = await management.SendAsync(request, token);
    // Checked before any status handling, so a stale 401 surfaces as `SessionChangedException`
    // rather than `LoginRequiredException`.
    if (current != Interlocked.Read(ref generation)) throw new SessionChangedException();
    await EnsureManagementAsync(response, token);
    var value = await response.Content.ReadFromJsonAsync<T>(token);
    // Management success must carry a complete typed envelope, never a 200 with
    // an empty body. A null value here is a contract violation.
    if (value is null) throw new JsonException();
    // A second check covers a token change while the body was being read.
    if (current != Interlocked.Read(ref generation)) throw new SessionChangedException();
    return value;
  }

  [RequiresUnreferencedCode("Serializes management request bodies.")]
  [RequiresDynamicCode("Serializes management request bodies.")]
  private async Task Manage(HttpMethod method, string path, object? body, CancellationToken token)
  {
    var current = Interlocked.Read(ref generation);
    using var request = Request(method, path, body);
    using var response = await management.SendAsync(request, token);
    if (current != Interlocked.Read(ref generation)) throw new SessionChangedException();
    await EnsureManagementAsync(response, token);
  }

  /// <summary>
  /// The checks run in a fixed order: 401, then success, then 403, then 400/429, then a generic
  /// failure. 401 must come first because it is not a success code.
  /// </summary>
  private static async Task EnsureManagementAsync(
    HttpResponseMessage response, CancellationToken token)
  {
    if (response.StatusCode == HttpStatusCode.Unauthorized)
      throw new LoginRequiredException();
    if (response.IsSuccessStatusCode) return;
    if (response.StatusCode == HttpStatusCode.Forbidden)
    {
      // The management API answers 403 both for a genuine permission denial
      // and when the native connection has to be renewed. Only surface
      // "no permission" when the server gives no reason of its own.
      try
      {
        // A `DrametorApiException` thrown inside this try is not caught by the `JsonException`
        // handler, so it propagates. A body that is not JSON falls through to the permission
        // message.
        using var document = JsonDocument.Parse(
          await response.Content.ReadAsByteArrayAsync(token));
        if (document.RootElement.TryGetProperty("code", out var code) &&
            code.GetString() == "native_reconnect_required")
        {
          throw new DrametorApiException(
            "Atualize sua conexão na aba Conta: informe sua senha e clique em "
            + "Atualizar conexão. Os alertas atuais continuam ativos.");
        }
      }
      catch (JsonException) { }
      throw new DrametorApiException("Sua conta não tem permissão para esta ação.");
    }
    // For 400 and 429, a string "error" property from the server becomes the message, passed
    // through `ClientState.Clean` with 240. If no such string is found, a 400 falls to the generic
    // message and a 429 to the wait message.
    if (response.StatusCode is HttpStatusCode.BadRequest or (HttpStatusCode)429)
    {
      try
      {
        using var document = JsonDocument.Parse(
          await response.Content.ReadAsByteArrayAsync(token));
        if (document.RootElement.TryGetProperty("error", out var error) &&
            error.ValueKind == JsonValueKind.String)
          throw new DrametorApiException(ClientState.Clean(error.GetString(), 240));
      }
      catch (JsonException) { }
    }
    // The same status as the `(HttpStatusCode)429` cast above; it is reached only when the body
    // gave no usable error.
    if (response.StatusCode == HttpStatusCode.TooManyRequests)
      throw new DrametorApiException("Aguarde alguns minutos antes de tentar novamente.");
    throw new DrametorApiException("Não foi possível concluir. Confira a conexão e tente novamente.");
  }

  [RequiresUnreferencedCode(
    "Serializes the JSON request body expected by the monitor API.")]
  [RequiresDynamicCode("Serializes the JSON request body expected by the monitor API.")]
  public async Task<LoginResponse?> LoginAsync(
  string username, string password, CancellationToken cancel)
  {
    // Sends the machine name and a fixed `true` along with the credentials.
    return await Send<LoginResponse>(HttpMethod.Post, "api/login",
      new LoginRequest(username, password, Environment.MachineName, true), cancel);
  }

  public Task<FeedResponse?> ReadAsync(string? cursor, CancellationToken cancel = default)
  {
    // The cursor is URL-escaped; for example, "a b" yields "api/events?after=a%20b", and a null
    // cursor yields plain "api/events".
    var path = "api/events" + (cursor is null ? "" : "?after=" + Uri.EscapeDataString(cursor));
    return Send<FeedResponse>(HttpMethod.Get, path, null, cancel);
  }

  [RequiresUnreferencedCode("Serializes the diagnostic request sent to the monitor API.")]
  [RequiresDynamicCode("Serializes the diagnostic request sent to the monitor API.")]
  public Task<Diagnostic?> TestAsync(CancellationToken cancel) =>
    Send<Diagnostic>(HttpMethod.Post, "api/test", new { }, cancel);

  [RequiresUnreferencedCode("Serializes the logout request sent to the monitor API.")]
  [RequiresDynamicCode("Serializes the logout request sent to the monitor API.")]
  public async Task LogoutAsync(CancellationToken cancel)
  {
    // Bypasses `Send<T>`: there is no generation check and no body is read. A 401 counts as done,
    // and other failures throw `HttpRequestException`.
    using var request = Request(HttpMethod.Post, "api/logout", new { });
    using var response = await http.SendAsync(request, cancel);
    if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
  }

  [RequiresUnreferencedCode("Serializes the optional JSON body sent to the monitor API.")]
  [RequiresDynamicCode("Serializes the optional JSON body sent to the monitor API.")]
  private HttpRequestMessage Request(HttpMethod method, string path, object? data)
  {
    // The relative path resolves against the `BaseAddress` of whichever client sends the request.
    var request = new HttpRequestMessage(method, path);
    // This header is added to every request on both clients.
    request.Headers.Add("X-Drametor-Request", "1");
    if (token is not null) request.Headers.Authorization = new("Bearer", token);
    // With null data there is no content, as for the GET calls.
    if (data is not null) request.Content = JsonContent.Create(data);
    return request;
  }

  [RequiresUnreferencedCode("Serializes the optional request body and reads the JSON response.")]
  [RequiresDynamicCode("Serializes the optional request body and reads the JSON response.")]
  private async Task<T?> Send<T>(HttpMethod method, string path, object? data,
    CancellationToken cancel)
  {
    // Same generation check as `Manage<T>`, read through `SessionGeneration`.
    var current = SessionGeneration;
    using var request = Request(method, path, data);
    using var response = await http.SendAsync(request, cancel);
    // Logout or account changes bump this client's generation. Discard a
    // response that began under the old credential instead of repopulating
    // UI state after sign-out.
    if (current != SessionGeneration) throw new SessionChangedException();
    if (response.StatusCode == HttpStatusCode.Unauthorized) throw new LoginRequiredException();
    // Non-401 failures throw `HttpRequestException` here, without the message mapping that
    // management calls get.
    response.EnsureSuccessStatusCode();
    // A JSON success is required from every authenticated endpoint.
    // Returning null from a successful response is always a contract failure:
    // caller code already surfaces exceptions, while a null would otherwise be
    // rendered as an empty, apparently successful state.
    var value = await response.Content.ReadFromJsonAsync<T>(cancel);
    // Same contract enforcement as Manage<T>.
    if (value is null) throw new JsonException();
    if (current != SessionGeneration) throw new SessionChangedException();
    return value;
  }

  public void Dispose()
  {
    // In the preview setup, disposing `management` also disposes the shared handler.
    http.Dispose();
    management.Dispose();
  }

  /// <summary>
  /// Returned by `CentralLinkAsync` and `CentralLinksAsync`.
  /// </summary>
  public sealed record CentralLinkStatus(
    string Username, string State, string CentralUsername, string Revision);
  public sealed record CentralHandoff(bool Linked, string Code, string Url);
  public sealed record AppGatewayHandoff(string Code, string Url);
  public sealed record EquipeHandoff(string Code, string State);
  /// <summary>
  /// Request body for `UpdateCentralLinkAsync`. The `Username` field may be null.
  /// </summary>
  public sealed record CentralLinkChange(
    string? Username, string CurrentPassword, string CentralUsername, string CentralPassword, string Revision);
}
