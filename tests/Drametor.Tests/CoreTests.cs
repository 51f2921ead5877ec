/*
 * These tests check the client's pure rules with tables of accepted and refused inputs.
 * ClientState turns feed responses into notices. EquipeAccess and MapAccess decide which URLs,
 * entries, downloads and centrals are allowed for a central and a set of city grants.
 * CentralArchive checks archive file names, EquipmentTarget validates targets and activation
 * strings, NotificationActivation and NotificationContent build toast arguments and XML, and
 * AppLaunch accepts the launch URL. The static using lets the MapCentral values be written bare,
 * as in JaraguaDoSul.
 */
using System.Xml.Linq;
using Drametor.Downloads;
using Drametor.Jp.Desktop;
using Drametor.Navigation;
using static Drametor.Jp.Desktop.MapCentral;

namespace Drametor.Tests.Core;

public sealed class ClientStateTests
{
    /// <summary>
    /// Feeds report this time as the server's clock, so an event built with secondsAgo = 300 is
    /// exactly 300 seconds old for ClientState.
    /// </summary>
    static readonly DateTimeOffset Server = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    static readonly EquipmentTarget Controller = new("154/1073", "controlador", "C-12");

    /// <summary>
    /// Every event belongs to city "154/1073" and controller C-12, so a valid event resolves to the
    /// Controller target above.
    /// </summary>
    static DesktopEvent Event(string id, int secondsAgo = 0, string type = "falha", string title = "Controlador offline") =>
        new(id, Server.AddSeconds(-secondsAgo), type, "controlador", "sem-comunicacao", title, "Sem resposta", "154/1073", "Jaraguá do Sul", "C-12");

    static FeedResponse Feed(string cursor, DesktopEvent[] events, bool gap = false, Diagnostic? test = null) =>
        new(cursor, gap, false, "ok", null, Server, events, test);

    /// <summary>
    /// An event 0 seconds old and one 300 seconds old both become notices. For e1, the title joins
    /// the prefix, the city and the event title; expiry is server time plus 5 minutes, and the
    /// "abertura" type makes the notice require interaction. For e2, the title "Linha" followed by
    /// CRLF and 100 x's becomes "Linha" plus 75 x's: the line break is dropped and the text is cut.
    /// Accepting the same ids again gives no notice, but the cursor still moves to c2.
    /// </summary>
    [Fact]
    public void FreshEventsBecomeNoticesOnce()
    {
        var state = new ClientState();
        state.Accept(Feed("c1", [Event("e1", type: "abertura"), Event("e2", 300, title: "Linha\r\n" + new string('x', 100))]));

        Assert.Equal("c1", state.Cursor);
        Assert.Equal(["e1", "e2"], state.Pending.Select(n => n.Id));
        Assert.Equal(new Notice("e1", "DRAMETOR · Jaraguá do Sul · Controlador offline", "Sem resposta", Server.AddMinutes(5), true, Controller), state.Pending[0]);
        Assert.Equal("DRAMETOR · Jaraguá do Sul · Linha" + new string('x', 75), state.Pending[1].Title);
        Assert.False(state.Pending[1].RequiresInteraction);

        state.Pending.Clear();
        state.Accept(Feed("c2", [Event("e1"), Event("e2")]));
        Assert.Empty(state.Pending);
        Assert.Equal("c2", state.Cursor);
    }

    /// <summary>
    /// An event 301 seconds old gives no notice of its own, only one non-interactive history notice
    /// whose id is "gap-" plus the cursor. So 300 seconds is the last age that counts as fresh. The
    /// same old event seen again gives nothing, while a gap flag with no events still gives
    /// "gap-c3".
    /// </summary>
    [Fact]
    public void OldEventsAndFeedGapProduceHistoryNotice()
    {
        var state = new ClientState();
        state.Accept(Feed("c1", [Event("old", 301)]));
        var gap = Assert.Single(state.Pending);
        Assert.Equal(("gap-c1", "DRAMETOR · Histórico disponível", false), (gap.Id, gap.Title, gap.RequiresInteraction));

        state.Pending.Clear();
        state.Accept(Feed("c2", [Event("old", 301)]));
        Assert.Empty(state.Pending);

        state.Accept(Feed("c3", [], gap: true));
        Assert.Equal("gap-c3", Assert.Single(state.Pending).Id);
    }

    /// <summary>
    /// Ten events stay individual notices. With eleven, the first nine stay individual and one
    /// summary, "summary-c1", covers the other two ("Mais 2 alterações"). The last event is an
    /// "abertura", so with eleven it falls inside the summary.
    /// </summary>
    [Theory]
    [InlineData(10, 10, null)]
    [InlineData(11, 9, "Mais 2 alterações")]
    public void ManyEventsAreSummarised(int count, int individual, string? summary)
    {
        var state = new ClientState();
        state.Accept(Feed("c1", [.. Enumerable.Range(0, count).Select(i => Event("e" + i, type: i == count - 1 ? "abertura" : "falha"))]));

        Assert.Equal(Enumerable.Range(0, individual).Select(i => "e" + i), state.Pending.Where(n => !n.Id.StartsWith("summary-")).Select(n => n.Id));
        var extra = state.Pending.SingleOrDefault(n => n.Id == "summary-c1");
        Assert.Equal(summary is null, extra is null);
        if (extra is not null)
        {
            Assert.StartsWith(summary, extra.Body);
            Assert.True(extra.RequiresInteraction); // an opening among the summarised events
        }
    }

    /// <summary>
    /// A test diagnostic gives one interactive notice with its id and fixed text, expiring when the
    /// diagnostic expires and carrying no target. The same diagnostic again gives nothing. A new
    /// one, diag-2, that expires at the server time itself gives no notice either.
    /// </summary>
    [Fact]
    public void TestDiagnosticIsOnePersistentNotice()
    {
        var state = new ClientState();
        var test = new Diagnostic("diag-1", Server.AddHours(1));
        state.Accept(Feed("c1", [], test: test));
        Assert.Equal(new Notice("diag-1", "DRAMETOR · Teste do aplicativo", "Teste de aviso persistente. Clique em Ciente para fechar. Código: diag-1", test.ExpiresUtc, true),
            Assert.Single(state.Pending));

        state.Pending.Clear();
        state.Accept(Feed("c2", [], test: test));
        state.Accept(Feed("c3", [], test: new Diagnostic("diag-2", Server)));
        Assert.Empty(state.Pending);
    }

    /// <summary>
    /// Targets are found both for feed events and for notices in RecentNotices, but only for the
    /// state's own username. An unknown id gives null, and so does a target whose city "154/9999"
    /// is not a known city.
    /// </summary>
    [Fact]
    public void TargetForEventRequiresSameUserAndValidTarget()
    {
        var state = new ClientState { Username = "ana" };
        state.Accept(Feed("c1", [Event("e1")]));
        state.RecentNotices.Add(new Notice("r1", "t", "b", Target: new EquipmentTarget("154/1065", "camera", "7")));
        state.RecentNotices.Add(new Notice("bad", "t", "b", Target: new EquipmentTarget("154/9999", "camera", "7")));

        Assert.Equal(Controller, state.TargetForEvent("e1", "ana"));
        Assert.Equal(new EquipmentTarget("154/1065", "camera", "7"), state.TargetForEvent("r1", "ana"));
        Assert.Null(state.TargetForEvent("e1", "bob"));
        Assert.Null(state.TargetForEvent("unknown", "ana"));
        Assert.Null(state.TargetForEvent("bad", "ana"));
    }
}

public sealed class EquipeAccessTests
{
    const string Entry = "/central-drametor/nova-ocorrencia?origem=154&prefeitura=1073&controlador=C-12";

    /// <summary>
    /// Navigation is allowed only over https on the default port, to the exact named host, with no
    /// user info. The bare IP origin and null are refused.
    /// </summary>
    [Theory]
    [InlineData("https://equipe.servicos.example/qualquer", true)]
    [InlineData("http://equipe.servicos.example/", false)]
    [InlineData("https://equipe.servicos.example:8443/", false)]
    [InlineData("https://user@equipe.servicos.example/", false)]
    [InlineData("https://equipe.servicos.example.evil/", false)]
    [InlineData("https://203.0.113.21/", false)]
    [InlineData(null, false)]
    public void AllowsNavigation(string? url, bool allowed) => Assert.Equal(allowed, EquipeAccess.AllowsNavigation(url));

    /// <summary>
    /// An entry is accepted on the named host or on the bare IP, with the host in any case and an
    /// explicit :443. It is then rewritten onto EquipeAccess.Origin. Http, another port, user info
    /// and a fragment are refused, and so is a prefeitura of 1066 when the central is Jaraguá do
    /// Sul.
    /// </summary>
    [Theory]
    [InlineData("https://equipe.servicos.example" + Entry, true)]
    [InlineData("https://203.0.113.21" + Entry, true)]
    [InlineData("https://EQUIPE.Servicos.example:443" + Entry, true)]
    [InlineData("https://evil.example" + Entry, false)]
    [InlineData("http://203.0.113.21" + Entry, false)]
    [InlineData("https://203.0.113.21:8443" + Entry, false)]
    [InlineData("https://user@203.0.113.21" + Entry, false)]
    [InlineData("https://203.0.113.21" + Entry + "#x", false)]
    [InlineData("https://203.0.113.21/central-drametor/nova-ocorrencia?origem=154&prefeitura=1066&controlador=C-12", false)]
    public void CanonicalEntryRewritesToOrigin(string url, bool accepted) =>
        Assert.Equal(accepted ? EquipeAccess.Origin + Entry : null, EquipeAccess.CanonicalEntry(url, JaraguaDoSul));

    /// <summary>
    /// Inside this class the constant Path hides System.IO.Path.
    /// </summary>
    const string Path = "/central-drametor/nova-ocorrencia?";
    const string Query = Path + "origem=154&prefeitura=1073&controlador=";

    /// <summary>
    /// The path must match exactly, with no trailing slash, and the query must hold exactly
    /// origem=154, the prefeitura of the given central, and one controller. A missing, extra,
    /// repeated or renamed parameter is refused, as is a parameter without "=". A controller that
    /// starts with "-", contains an escape, or has 65 characters is refused. "AB_1.2:3-4" is
    /// accepted for João Pessoa with prefeitura 1066, but the 1073 entry is refused for None or
    /// João Pessoa.
    /// </summary>
    [Theory]
    [InlineData(Entry, true)]
    [InlineData(Path + "origem=154&prefeitura=1066&controlador=AB_1.2:3-4", true, JoaoPessoa)]
    [InlineData(Entry, false, None)]
    [InlineData(Entry, false, JoaoPessoa)]
    [InlineData("/central-drametor/nova-ocorrencia/?origem=154&prefeitura=1073&controlador=C-12", false)]
    [InlineData("/central-drametor/outra?origem=154&prefeitura=1073&controlador=C-12", false)]
    [InlineData(Path + "origem=154&prefeitura=1073", false)]
    [InlineData(Entry + "&extra=1", false)]
    [InlineData(Path + "origem=154&origem=154&prefeitura=1073", false)]
    [InlineData(Path + "origem=154&prefeitura=1073&controlador", false)]
    [InlineData(Path + "origem=154&prefeitura=1073&equipamento=C-12", false)]
    [InlineData(Path + "origem=155&prefeitura=1073&controlador=C-12", false)]
    [InlineData(Query + "-C12", false)]
    [InlineData(Query + "C%2012", false)]
    [InlineData(Query + "C1234567890123456789012345678901234567890123456789012345678901234", false)]
    public void AllowsEntry(string pathAndQuery, bool allowed, MapCentral central = JaraguaDoSul) =>
        Assert.Equal(allowed, EquipeAccess.AllowsEntry(EquipeAccess.Origin + pathAndQuery, central));
}

public sealed class MapAccessTests
{
    /// <summary>
    /// Jp is the host on port 18443, the João Pessoa port in these tests.
    /// </summary>
    const string Host = "https://drametor.zalrivex.com.br", Jp = Host + ":18443";
    const string Program = Jp + "/DRAMETOR/Scoot/ProgramacaoDP40/Default.aspx?id=3";
    const string Map = Jp + "/DRAMETOR/MapaV5.aspx?c=1";

    /// <summary>
    /// João Pessoa opens only for an admin, even when a non-admin holds "jp/1066". Jaraguá do Sul
    /// opens for a non-admin with no grant list or with "154/1073", but not when the grants name
    /// only other cities. Zalrivex opens for an admin even with an empty list, and None never
    /// opens.
    /// </summary>
    [Theory]
    [InlineData(JoaoPessoa, true, null, true)]
    [InlineData(JoaoPessoa, false, null, false)]
    [InlineData(JoaoPessoa, false, new[] { "jp/1066" }, false)]
    [InlineData(JaraguaDoSul, false, null, true)]
    [InlineData(JaraguaDoSul, false, new[] { "154/1073" }, true)]
    [InlineData(JaraguaDoSul, false, new[] { "154/1065", "jp/1066" }, false)]
    [InlineData(Zalrivex, true, new string[0], true)]
    [InlineData(None, true, null, false)]
    public void CanOpenCentral(MapCentral central, bool admin, string[]? cities, bool allowed) =>
        Assert.Equal(allowed, MapAccess.CanOpenCentral(central, admin, cities));

    /// <summary>
    /// João Pessoa uses the default StartUrl. Each central other than None has its own port, which
    /// is why the distinct count is the number of enum values minus one. That port must equal
    /// EquipmentTarget.Cities for the central's city id and must appear in its start and central
    /// URLs. None throws ArgumentOutOfRangeException.
    /// </summary>
    [Fact]
    public void CityIdsAndUrlsFollowEachCentral()
    {
        Assert.Equal("jp/1066", MapAccess.CityId(JoaoPessoa));
        Assert.Equal("154/45", MapAccess.CityId(LagoaVermelha));
        Assert.Equal(MapAccess.StartUrl, MapAccess.StartUrlFor(JoaoPessoa));
        Assert.Equal(Enum.GetValues(typeof(MapCentral)).Length - 1, MapAccess.Choices.Select(c => c.Port).Distinct().Count());
        foreach (var choice in MapAccess.Choices)
        {
            Assert.Equal(choice.Port, EquipmentTarget.Cities[MapAccess.CityId(choice.Value)]);
            Assert.Equal($"{Host}:{choice.Port}/_acesso/login?destino=mapa-v5", MapAccess.StartUrlFor(choice.Value));
            Assert.Equal($"{Host}:{choice.Port}/_acesso/login?destino=central", MapAccess.CentralUrlFor(choice.Value));
            Assert.True(MapAccess.AllowsNavigation(MapAccess.StartUrlFor(choice.Value), choice.Value));
        }
        Assert.Throws<ArgumentOutOfRangeException>(() => MapAccess.StartUrlFor(None));
        Assert.Throws<ArgumentOutOfRangeException>(() => MapAccess.CentralUrlFor(None));
    }

    /// <summary>
    /// A URL is allowed only over https, on the exact host and the port of the given central, with
    /// no user info. A URL with no port, a longer lookalike host, and the None central are all
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(Host + ":18444/DRAMETOR/x.aspx", JaraguaDoSul, true)]
    [InlineData(Jp + "/DRAMETOR/x.aspx", JaraguaDoSul, false)]
    [InlineData(Host + "/", JoaoPessoa, false)]
    [InlineData("http://drametor.zalrivex.com.br:18443/", JoaoPessoa, false)]
    [InlineData(Host + ".evil:18443/", JoaoPessoa, false)]
    [InlineData("https://u:p@drametor.zalrivex.com.br:18443/", JoaoPessoa, false)]
    [InlineData(Jp + "/", None, false)]
    public void AllowsNavigation(string url, MapCentral central, bool allowed) =>
        Assert.Equal(allowed, MapAccess.AllowsNavigation(url, central));

    /// <summary>
    /// Only João Pessoa allows downloads. The file must sit directly in VersoesScoot or
    /// versoesprogramador, with the folder and extension matched in any case, and be a .zip or
    /// .rar. A subfolder, a leading underscore, a query, a fragment, an escape, a dot segment or a
    /// backslash is refused.
    /// </summary>
    [Theory]
    [InlineData(Jp + "/VersoesScoot/Scoot_v2-1.zip", true)]
    [InlineData(Jp + "/versoesprogramador/PROG.RAR", true)]
    [InlineData(Host + ":18444/VersoesScoot/a.zip", false, JaraguaDoSul)]
    [InlineData(Jp + "/VersoesScoot/a.exe", false)]
    [InlineData(Jp + "/VersoesScoot/sub/a.zip", false)]
    [InlineData(Jp + "/Outra/a.zip", false)]
    [InlineData(Jp + "/VersoesScoot/_a.zip", false)]
    [InlineData(Jp + "/VersoesScoot/a.zip?x=1", false)]
    [InlineData(Jp + "/VersoesScoot/a.zip#f", false)]
    [InlineData(Jp + "/VersoesScoot/a%20b.zip", false)]
    [InlineData(Jp + "/x/../VersoesScoot/a.zip", false)]
    [InlineData(Jp + "/VersoesScoot/./a.zip", false)]
    [InlineData(Jp + "/VersoesScoot\\a.zip", false)]
    public void AllowsDownloadOnlyArchivesOfJoaoPessoa(string url, bool allowed, MapCentral central = JoaoPessoa) =>
        Assert.Equal(allowed, MapAccess.AllowsDownload(url, central));

    /// <summary>
    /// "a" plus 119 b's plus ".zip" is 124 characters and is accepted; one more b is refused, with
    /// the out name set to "". The path must start with "/", must not end with "/", and must end in
    /// the archive extension.
    /// </summary>
    [Fact]
    public void TryFileNameChecksFolderAndName()
    {
        Assert.True(CentralArchive.TryFileName("/VersoesScoot/a" + new string('b', 119) + ".zip", out var name));
        Assert.Equal("a" + new string('b', 119) + ".zip", name);
        Assert.False(CentralArchive.TryFileName("/VersoesScoot/a" + new string('b', 120) + ".zip", out name));
        Assert.Equal("", name);
        Assert.False(CentralArchive.TryFileName("VersoesScoot/a.zip", out _));
        Assert.False(CentralArchive.TryFileName("/VersoesScoot/a.zip/", out _));
        Assert.False(CentralArchive.TryFileName("/VersoesScoot/a.zip.exe", out _));
    }

    /// <summary>
    /// The map document is /DRAMETOR/MapaV5.aspx in any case, with or without a query, and only for
    /// João Pessoa. The programming page is the central document. The login page and other folders
    /// are neither.
    /// </summary>
    [Theory]
    [InlineData(Jp + "/DRAMETOR/MapaV5.aspx", true, false)]
    [InlineData(Jp + "/drametor/mapav5.aspx?c=1", true, false)]
    [InlineData(Jp + "/DRAMETOR/MapaV5.aspx", false, false, JaraguaDoSul)]
    [InlineData(Jp + "/DRAMETOR/MapaV3.aspx", false, false)]
    [InlineData(Jp + "/DRAMETOR/Scoot/Login.aspx", false, false)]
    [InlineData(Jp + "/Outro/Default.aspx", false, false)]
    [InlineData(Program, false, true)]
    public void ClassifiesDocuments(string url, bool map, bool centralDocument, MapCentral central = JoaoPessoa)
    {
        Assert.Equal(map, MapAccess.IsMapDocument(url, central));
        Assert.Equal(centralDocument, MapAccess.IsCentralDocument(url, central));
    }

    /// <summary>
    /// The map is kept only when moving from the map page to a Scoot programming page of João
    /// Pessoa. Going back counts only when leaving a programming page for the bare map page while a
    /// map URL is retained. The retained URL itself, the map with a fragment, a non-programming
    /// start page, and a retained page that is not the map are all refused.
    /// </summary>
    [Fact]
    public void RetainsMapOnlyForProgrammingPagesAndReturnsToIt()
    {
        const string other = Jp + "/DRAMETOR/Inicio.aspx", map = Jp + "/DRAMETOR/MapaV5.aspx";
        static bool Retains(string current, string next, MapCentral central = JoaoPessoa) => MapAccess.RetainsMapForNavigation(current, next, central);
        static bool Returns(string program, string next, string retained = Map) => MapAccess.ReturnsToRetainedMap(program, next, retained, JoaoPessoa);

        Assert.True(Retains(Map, Program));
        Assert.True(Retains(Map, Jp + "/drametor/scoot/programacaorelatoriocontrolador/default.aspx"));
        Assert.False(Retains(Map, Jp + "/DRAMETOR/Scoot/Outra/Default.aspx"));
        Assert.False(Retains(other, Program));
        Assert.False(Retains(Map, Program, JaraguaDoSul));
        Assert.True(MapAccess.IsProgrammingDocument(Program, JoaoPessoa));

        Assert.True(Returns(Program, map));
        Assert.False(Returns(Program, Map));
        Assert.False(Returns(Program, map + "#x"));
        Assert.False(Returns(Program, other));
        Assert.False(Returns(other, map));
        Assert.False(Returns(Program, map, other));
    }
}

public sealed class EquipmentTargetTests
{
    /// <summary>
    /// The city must be a known city id, so "154/9999" and null are refused. The category must be
    /// controlador or camera. A controller id may use letters, digits, ".", ":", "_" and "-", but
    /// no space or "/", and 65 characters is too long. A camera id must be a positive Int32: 1 up
    /// to 2147483647, so 0, -1 and 2147483648 are refused.
    /// </summary>
    [Theory]
    [InlineData("controlador", "C-12.a:b_1", true, "154/1073")]
    [InlineData("camera", "2147483647", true)]
    [InlineData("controlador", "C1", false, "154/9999")]
    [InlineData("controlador", "C1", false, null)]
    [InlineData("porta", "C1", false)]
    [InlineData("controlador", "", false)]
    [InlineData("controlador", "C 1", false)]
    [InlineData("controlador", "C/1", false)]
    [InlineData("controlador", "C1234567890123456789012345678901234567890123456789012345678901234", false)]
    [InlineData("camera", "C1", false)]
    [InlineData("camera", "0", false)]
    [InlineData("camera", "2147483648", false)]
    [InlineData("camera", "-1", false)]
    public void CreateValidates(string category, string id, bool valid, string? city = "jp/1066") =>
        Assert.Equal(valid ? new EquipmentTarget(city!, category, id) : null, EquipmentTarget.Create(city, category, id));

    /// <summary>
    /// Activation strings parse back to the same target. The gateway URL uses the port of the
    /// target's city (18444 for "154/1073", 18453 for "154/1072"), escapes the "/" in the city as
    /// %2F, and puts every field in the fragment.
    /// </summary>
    [Fact]
    public void ActivationRoundTripsAndGatewayUsesCityPort()
    {
        foreach (var target in new[] { EquipmentTarget.Create("154/1073", "controlador", "C-12.a:b_1")!, EquipmentTarget.Create("jp/1066", "camera", "42")! })
            Assert.Equal(target, EquipmentTarget.FromActivation(target.Activation));
        Assert.Equal("https://drametor.zalrivex.com.br:18444/_acesso/localizar#v=1&cidade=154%2F1073&tipo=camera&equipamento=42",
            EquipmentTarget.Create("154/1073", "camera", "42")!.GatewayUrl);
        Assert.Equal("https://drametor.zalrivex.com.br:18453/_acesso/localizar#v=1&cidade=154%2F1072&tipo=controlador&equipamento=X",
            EquipmentTarget.Create("154/1072", "controlador", "X")!.GatewayUrl);
    }

    const string Head = "action=map&v=1&cidade=154%2F1073&tipo=camera";

    /// <summary>
    /// Each string is refused for one reason: null, another action, an extra parameter, a repeated
    /// tipo or cidade, a missing tipo, v=2, a key without a value, a second "=", a trailing
    /// "&amp;", or a camera id that is not a number.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("action=other&v=1&cidade=154%2F1073&tipo=camera&equipamento=42")]
    [InlineData(Head + "&equipamento=42&extra=1")]
    [InlineData(Head + "&tipo=camera")]
    [InlineData("action=map&v=1&cidade=154%2F1073&cidade=154%2F1073&equipamento=42")]
    [InlineData("action=map&v=2&cidade=154%2F1073&tipo=camera&equipamento=42")]
    [InlineData(Head + "&equipamento")]
    [InlineData(Head + "&equipamento=4=2")]
    [InlineData(Head + "&equipamento=42&")]
    [InlineData(Head + "&equipamento=abc")]
    public void FromActivationRefusesMalformed(string? value) => Assert.Null(EquipmentTarget.FromActivation(value));

    /// <summary>
    /// The whole activation is percent-escaped. With 40 escaped letters the string is 218
    /// characters long and decodes to a 40-character controller id. With 64 escaped letters it is
    /// 290 characters long and gives null.
    /// </summary>
    [Fact]
    public void FromActivationLimitsLength()
    {
        string escaped(int n) => "action=map&v=1&cidade=%31%35%34%2F%31%30%37%33&tipo=%63%6F%6E%74%72%6F%6C%61%64%6F%72&equipamento=" +
            string.Concat(Enumerable.Repeat("%41", n));
        Assert.Equal(new EquipmentTarget("154/1073", "controlador", new string('A', 40)), EquipmentTarget.FromActivation(escaped(40)));
        Assert.Null(EquipmentTarget.FromActivation(escaped(64)));
    }
}

public sealed class NotificationTests
{
    static readonly EquipmentTarget Target = new("154/1073", "controlador", "C-12");

    /// <summary>
    /// A notice opens its equipment only when it has a target and an id such as "evt-1_A". An id
    /// containing ":", or an empty id, falls back to OpenAlerts, as does a notice without a target.
    /// </summary>
    [Theory]
    [InlineData("evt-1_A", true, "action=equipment&event=evt-1_A")]
    [InlineData("evt-1_A", false, NotificationActivation.OpenAlerts)]
    [InlineData("gap-c:1", true, NotificationActivation.OpenAlerts)]
    [InlineData("", true, NotificationActivation.OpenAlerts)]
    public void ForNoticeOpensEquipmentOnlyForTargetAndValidId(string id, bool target, string expected) =>
        Assert.Equal(expected, NotificationActivation.ForNotice(new Notice(id, "t", "b", Target: target ? Target : null)));

    /// <summary>
    /// The prefix must match exactly, including case, and the id must be 1 to 128 ASCII letters,
    /// digits, "-" or "_". A space, "é", an extra parameter or 129 characters gives null. OpensApp
    /// accepts alerts, view and an equipment action with an id, and refuses the bare prefix,
    /// "dismiss" and null.
    /// </summary>
    [Fact]
    public void EventIdAndOpensApp()
    {
        const string prefix = "action=equipment&event=";
        Assert.Equal("abc-_1", NotificationActivation.EventId(prefix + "abc-_1"));
        Assert.Equal(new string('a', 128), NotificationActivation.EventId(prefix + new string('a', 128)));
        foreach (var bad in new[] { null, prefix, prefix + new string('a', 129), prefix + "a b", prefix + "é", prefix + "a&x=1", "ACTION=equipment&event=a" })
            Assert.Null(NotificationActivation.EventId(bad));

        Assert.Equal([true, true, true, false, false, false],
            new[] { "action=alerts", "action=view", prefix + "e1", prefix, "dismiss", null }.Select(NotificationActivation.OpensApp));
    }

    /// <summary>
    /// The toast XML is parsed so that the tests can check its attributes and elements.
    /// </summary>
    static XElement Toast(Notice notice, string? logo) => XElement.Parse(NotificationContent.ToXml(notice, logo));

    /// <summary>
    /// A plain notice launches OpenAlerts, shows the title and the body as two text elements, and
    /// has no image, no actions and no scenario. With a target and a logo, it launches the
    /// equipment action and shows the logo as an appLogoOverride image.
    /// </summary>
    [Fact]
    public void NormalNoticeCarriesLaunchAndLogo()
    {
        var plain = Toast(new Notice("e1", "Título", "Corpo"), null);
        Assert.Equal(NotificationActivation.OpenAlerts, (string?)plain.Attribute("launch"));
        Assert.Equal(["Título", "Corpo"], plain.Descendants("text").Select(t => t.Value));
        Assert.Empty(plain.Descendants("image"));
        Assert.Null(plain.Element("actions"));
        Assert.Null(plain.Attribute("scenario"));

        var logo = Toast(new Notice("e1", "Título", "Corpo", Target: Target), "file:///logo.png");
        Assert.Equal("action=equipment&event=e1", (string?)logo.Attribute("launch"));
        var image = Assert.Single(logo.Descendants("image"));
        Assert.Equal(("appLogoOverride", "file:///logo.png"), ((string?)image.Attribute("placement"), (string?)image.Attribute("src")));
        Assert.Null(logo.Element("actions"));
    }

    /// <summary>
    /// An interactive notice is a reminder with two actions. The open action runs in the foreground
    /// with the same arguments as ForNotice, and is labeled "Ver no mapa" only when the notice has
    /// a target. The "Ciente" action is handled by the system as dismiss. With a logo, the image
    /// has no placement attribute and the body sits inside a group.
    /// </summary>
    [Theory]
    [InlineData(true, "file:///logo.png", "Ver no mapa")]
    [InlineData(false, null, "Abrir DRAMETOR")]
    public void InteractiveNoticeIsReminderWithTwoActions(bool target, string? logo, string open)
    {
        var notice = new Notice("e1", "Título", "Corpo", RequiresInteraction: true, Target: target ? Target : null);
        var toast = Toast(notice, logo);
        Assert.Equal("reminder", (string?)toast.Attribute("scenario"));
        var actions = toast.Element("actions")!.Elements("action").Select(a => ((string?)a.Attribute("content"), (string?)a.Attribute("activationType"), (string?)a.Attribute("arguments")));
        Assert.Equal([(open, "foreground", NotificationActivation.ForNotice(notice)), ("Ciente", "system", "dismiss")], actions);
        Assert.Equal(["Título", "Corpo"], toast.Descendants("text").Select(t => t.Value));
        Assert.Equal(logo, (string?)toast.Descendants("image").SingleOrDefault()?.Attribute("src"));
        if (logo is not null)
        {
            Assert.Null(toast.Descendants("image").Single().Attribute("placement"));
            Assert.Equal("Corpo", toast.Descendants("group").Single().Descendants("text").Single().Value);
        }
    }
}

public sealed class AppLaunchTests
{
    /// <summary>
    /// Only AppLaunch.Url itself is accepted, with or without a trailing "/". A query, a fragment,
    /// a path, a port, user info, another scheme or host, or a value without a scheme is refused.
    /// </summary>
    [Theory]
    [InlineData(AppLaunch.Url, true)]
    [InlineData(AppLaunch.Url + "/", true)]
    [InlineData("https://abrir", false)]
    [InlineData("zalrivex-drametor://outro", false)]
    [InlineData(AppLaunch.Url + "?x=1", false)]
    [InlineData(AppLaunch.Url + "#x", false)]
    [InlineData(AppLaunch.Url + "/painel", false)]
    [InlineData("zalrivex-drametor://abrir:80", false)]
    [InlineData("zalrivex-drametor://u@abrir", false)]
    [InlineData("abrir", false)]
    public void IsAllowed(string value, bool allowed) => Assert.Equal(allowed, AppLaunch.IsAllowed(value));
}
