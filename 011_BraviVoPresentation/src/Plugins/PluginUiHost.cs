/*
 * Serves one plugin's page under that plugin's own origin and turns each request into a response.
 * HandleAsync refuses foreign URLs, then routes by path: `/api` goes to ApiAsync, one-shot
 * documents come from the locked `_documents` store, shared assets come from PluginUiAssets, and
 * the remaining paths are plugin files, with HTML getting host tags injected. ApiAsync checks
 * headers, path shape and body size before forwarding through the channel with a linked timeout,
 * then filters the plugin's response headers. Every response is built by File, Plain or Json on
 * top of the policy's security headers. `_refused` and `_forwarded` are shared counters updated
 * with Interlocked.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BraviVo.Core;
using BraviVo.Core.Plugins;

namespace BraviVo.Presentation.Plugins;

/// <summary>Eklenti sayfa isteği yanıtı (Bölüm 9.9). Düz tampon alanı özellikleriyle denetlenir.</summary>
public sealed record PluginUiResponse(int Status, string Reason, IReadOnlyList<KeyValuePair<string, string>> Headers, byte[] Body)
{
	/// <summary>
	/// Headers are joined with CRLF and no trailing CRLF, so two headers give "A: 1\r\nB: 2".
	/// </summary>
	public string HeaderBlock => string.Join("\r\n", Headers.Select(h => h.Key + ": " + h.Value));

	/// <summary>
	/// The first case-insensitive match wins; with no match FirstOrDefault yields a default pair
	/// whose Value is null.
	/// </summary>
	public string? Header(string name) => Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
}

/// <summary>
/// Eklenti sayfa kaynaklarını (Bölüm 9) ve `/api` isteklerini yetkili çekirdeğe bağlar.
/// Her istek bu katmandan geçerek yoklanır: kendi kökü dışındaki adresler reddedilir, `/api` istekleri
/// denetlendikten sonra eklentinin kanalına aktarılır (Bölüm 9.2).
/// </summary>
public sealed partial class PluginUiHost
{
	private readonly PluginUiFiles _files;
	private readonly Func<IPluginApiChannel?> _api;
	private readonly Func<string> _theme;
	private readonly IDiagnosticLog _log;
	private readonly Func<DateTimeOffset> _now;
	/// <summary>
	/// Updated only through Interlocked, so concurrent handlers never lose counts; `_forwarded`
	/// works the same way.
	/// </summary>
	private int _refused;
	private int _forwarded;

	public string Revision { get; init; } = "";

	public PluginUiHost(
		string pluginId,
		PluginUiFiles files,
		Func<IPluginApiChannel?> api,
		PluginUiBridge bridge,
		Func<string> theme,
		IDiagnosticLog? log = null,
		PluginUiOptions? options = null,
		Func<DateTimeOffset>? now = null)
	{
		// The id is checked first because every origin, URL and log source below is built from it.
		if (!PluginManifestValidator.IsPluginId(pluginId))
			throw new ArgumentException("plugin id", nameof(pluginId));
		PluginId = pluginId;
		_files = files;
		_api = api;
		Bridge = bridge;
		_theme = theme;
		_log = log ?? new NullDiagnosticLog();
		Options = options ?? PluginUiOptions.Default;
		_now = now ?? (() => DateTimeOffset.UtcNow);
	}

	public const int MaxDocuments = 8;

	/// <summary>
	/// Maps a random name to the HTML and its expiry time, while `_documentOrder` keeps insertion
	/// order for eviction; both are touched only under `_documentGate`.
	/// </summary>
	private readonly Dictionary<string, (byte[] Html, DateTimeOffset At)> _documents = new(StringComparer.Ordinal);
	private readonly Queue<string> _documentOrder = new();
	private readonly object _documentGate = new();

	// Belge eklentinin kendi verisidir (Bölüm 9.3): bir kez okunacak bir HTML tutulur. Ad artımlı sayaç
	// değil rastgele üretilir ki başka bir süreç adları sayıp belgeyi okuyamasın. Okunmayan belge
	// birikmesin diye bir süre sonra düşer.
	public static readonly TimeSpan DocumentLifetime = TimeSpan.FromSeconds(60);

	public string PutDocument(byte[] html)
	{
		// Empty documents and anything over 8,388,608 bytes (8 MiB) are rejected before the lock
		// is taken.
		if (html == null || html.Length == 0 || html.Length > 8 * 1024 * 1024)
			throw new ArgumentException("document size", nameof(html));
		// 16 random bytes become 32 lowercase hex characters plus ".html".
		string name = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) + ".html";
		lock (_documentGate)
		{
			DropExpiredDocuments();
			// With 8 live documents the oldest queued name is dropped before the ninth is stored;
			// a dequeued name that was already taken removes nothing, and the loop continues.
			while (_documents.Count >= MaxDocuments && _documentOrder.TryDequeue(out string? ilk))
				_documents.Remove(ilk);
			// Cloned so later changes to the caller's array do not alter the stored page; it
			// expires 60 seconds after now.
			_documents[name] = ((byte[])html.Clone(), _now() + DocumentLifetime);
			_documentOrder.Enqueue(name);
		}
		return PluginUiPolicy.Origin(PluginId) + "/__pusula/belge/" + name;
	}

	private void DropExpiredDocuments()
	{
		DateTimeOffset now = _now();
		// Expired names are collected with ToList first, because removing entries while
		// enumerating the dictionary would throw.
		foreach (string name in _documents.Where(d => d.Value.At <= now).Select(d => d.Key).ToList())
			_documents.Remove(name);
		// Only the head of the queue is trimmed; a name taken from the middle stays queued until
		// it reaches the front or is evicted.
		while (_documentOrder.TryPeek(out string? ilk) && !_documents.ContainsKey(ilk))
			_documentOrder.Dequeue();
	}

	private byte[]? TakeDocument(string name)
	{
		lock (_documentGate)
		{
			DropExpiredDocuments();
			// Remove both reads and deletes, so each document is served at most once and a second
			// request for it gets null.
			return _documents.Remove(name, out (byte[] Html, DateTimeOffset At) removed) ? removed.Html : null;
		}
	}

	/// <summary>
	/// Belge bakışı (Bölüm 9.3): eklentinin kendi `/api` yolu bu bakıştan hiçbir zaman yanıtlanmaz;
	/// istek reddedilir ve günceye yazılır. Kalan istekler olağan yoldan geçer.
	/// </summary>
	public Task<PluginUiResponse> HandleDocumentAsync(PluginUiRequest request, CancellationToken cancellationToken)
	{
		// Only own-origin URLs need the `/api` check here; foreign URLs are refused by HandleAsync
		// anyway.
		if (PluginUiPolicy.IsOwn(request.Url, PluginId))
		{
			// Query and fragment are cut off, so ".../api?x=1" yields "/api".
			string path = request.Url[PluginUiPolicy.Origin(PluginId).Length..].Split('?', '#')[0];
			if (path == "/api" || path.StartsWith("/api/", StringComparison.Ordinal))
			{
				Refuse("EKLENTI_BELGE_API");
				return Task.FromResult(Plain(403, "Forbidden"));
			}
		}
		return HandleAsync(request, cancellationToken);
	}

	/// <summary>Eklenti sayfasının seçenekleri (Bölüm 9.9).</summary>
	public PluginUiOptions Options { get; }

	public bool PersistentStorage => Options.PersistentStorage;
	public bool InlineStyles => Options.InlineStyles;

	public string PluginId { get; }

	public PluginUiBridge Bridge { get; }

	/// <summary>Sayfanın tam başlangıç adresi.</summary>
	public string StartUrl => PluginUiPolicy.StartUrl(PluginId);

	/// <summary>Şu anki tema; her seferinde yeniden okunur.</summary>
	public string Theme => _theme();

	/// <summary>Reddedilen istek sayacı.</summary>
	public int Refused => _refused;

	public int Forwarded => _forwarded;

	/// <summary>Eklentinin yayınladığı bir belgenin adresi; belge ya da bölüm geçersizse boş döner.</summary>
	public string? DocumentAddress(string document, string? section)
	{
		string? file = PluginUiPolicy.DocumentFile(document);
		// Both a known document name and an existing file are required.
		if (file == null || _files.Get(file) == null)
			return null;
		// Bölüm adı doğrulanmadan parçaya gömülmez; bölüm yalnızca kılavuzda kabul edilir.
		if (section != null && (document != "kilavuz" || !PluginUiPolicy.IsDocumentSection(section)))
			return null;
		// For example, a valid section yields StartUrl, then the file, then "#" and the section.
		return StartUrl + file + (section == null ? "" : "#" + section);
	}

	/// <summary>Gezinen adresin eklentinin kendi kökünde kalıp kalmadığı.</summary>
	public bool IsNavigationAllowed(string url) => PluginUiPolicy.IsOwn(url, PluginId);

	public async Task<PluginUiResponse> HandleAsync(PluginUiRequest request, CancellationToken cancellationToken)
	{
		// A foreign URL only bumps the counter and is not logged, unlike Refuse.
		if (!PluginUiPolicy.IsOwn(request.Url, PluginId))
		{
			Interlocked.Increment(ref _refused);
			return Plain(403, "Forbidden");
		}
		string pathAndQuery = request.Url[PluginUiPolicy.Origin(PluginId).Length..];
		// The fragment is removed before the query is split, so "/a?b#c" leaves pathAndQuery
		// "/a?b" and path "/a"; the query stays in pathAndQuery for API forwarding.
		int hash = pathAndQuery.IndexOf('#');
		if (hash >= 0)
			pathAndQuery = pathAndQuery[..hash];
		int queryAt = pathAndQuery.IndexOf('?');
		string path = queryAt < 0 ? pathAndQuery : pathAndQuery[..queryAt];
		// `/api` is routed before the GET/HEAD check, so its allowed methods come from ApiMethods.
		if (path == "/api" || path.StartsWith("/api/", StringComparison.Ordinal))
			return await ApiAsync(request, pathAndQuery, cancellationToken);
		if (path.StartsWith("/__pusula/belge/", StringComparison.Ordinal))
		{
			// Only GET is accepted here; even HEAD gets 405.
			if (request.Method != "GET")
				return Plain(405, "Method Not Allowed");
			byte[]? document = TakeDocument(path["/__pusula/belge/".Length..]);
			return document == null
				? Plain(404, "Not Found")
				: new(200, "OK", PluginUiPolicy.Headers("default-src 'none'; script-src 'none'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; font-src 'self'; base-uri 'self'; form-action 'none'; frame-ancestors 'none'; object-src 'none'; frame-src 'none'; connect-src 'none'", "no-store")
					.Concat([new KeyValuePair<string, string>("Content-Type", "text/html; charset=utf-8")]).ToList(), document);
		}
		if (request.Method is not ("GET" or "HEAD"))
			return Plain(405, "Method Not Allowed");
		if (path.StartsWith("/__pusula/", StringComparison.Ordinal))
		{
			(byte[] bytes, string type)? asset = PluginUiAssets.Get(path["/__pusula/".Length..]);
			return asset == null ? Plain(404, "Not Found") : File(asset.Value.bytes, asset.Value.type, "no-cache", request.Method);
		}
		// "/" maps to the package's start document and "/x" to "x"; a URL equal to the bare origin
		// gives an empty path and so an empty relative name.
		string relative = path == "/" ? _files.Document : path.Length > 1 ? path[1..] : "";
		byte[]? content;
		string? contentType;
		// The conditions short-circuit, so content and contentType are assigned only when each
		// earlier check passed, and any failure gives 404.
		if (!ReleasePackage.IsSafeRelativePath(relative)
			|| (content = _files.Get(relative)) == null
			|| (contentType = PluginUiPolicy.ContentType(relative)) == null)
			return Plain(404, "Not Found");
		// The theme is read again on every HTML request, so a theme change shows on the next load.
		if (relative.EndsWith(".html", StringComparison.Ordinal))
			content = InjectHost(content, _theme());
		return File(content, contentType, "no-cache", request.Method);
	}

	private async Task<PluginUiResponse> ApiAsync(PluginUiRequest request, string pathAndQuery, CancellationToken cancellationToken)
	{
		// The checks run in a fixed order: method, Origin, Sec-Fetch-Site, characters and length,
		// dot segments, encoded separators, body size, then channel availability.
		if (!PluginUiPolicy.ApiMethods.Contains(request.Method))
			return Plain(405, "Method Not Allowed");
		string? origin = HeaderOf(request.Headers, "Origin");
		// A missing Origin header passes; only a different origin is refused.
		if (origin != null && origin != PluginUiPolicy.Origin(PluginId))
		{
			Refuse("EKLENTI_ARAYUZ_KOKEN");
			return Plain(403, "Forbidden");
		}
		// Sec-Fetch-* tarayıcının kendi bildirimi; başka köklerden gelen üst çerçeve istekleri de bu
		// yoldan geçemesin diye Origin'e ek olarak denetlenir (Bölüm 9.4).
		string? site = HeaderOf(request.Headers, "Sec-Fetch-Site");
		if (site != null && site != "same-origin")
		{
			Refuse("EKLENTI_ARAYUZ_KOKEN");
			return Plain(403, "Forbidden");
		}
		// Only printable ASCII from '!' to '~' is accepted, excluding backslash, so spaces and
		// non-ASCII give 400, as does anything over 2048 characters.
		if (pathAndQuery.Length > 2048 || pathAndQuery.Any(c => c is < '!' or > '~' or '\\'))
			return Plain(400, "Bad Request");
		// Only the part before '?' is split, so "/api/../x" is rejected, while "%2e%2e" is caught
		// only as a whole segment.
		foreach (string segment in pathAndQuery.Split('?')[0].Split('/'))
			if (segment is "." or ".." || segment.Equals("%2e%2e", StringComparison.OrdinalIgnoreCase))
				return Plain(400, "Bad Request");
		// Encoded slash, backslash and NUL are rejected anywhere, including the query.
		if (pathAndQuery.Contains("%2f", StringComparison.OrdinalIgnoreCase) || pathAndQuery.Contains("%5c", StringComparison.OrdinalIgnoreCase)
			|| pathAndQuery.Contains("%00", StringComparison.Ordinal))
			return Plain(400, "Bad Request");
		if (request.BodyTooLarge || request.Body.Length > 8 * 1024 * 1024)
			return Json(413, "Payload Too Large", "EKLENTI_KANAL_COK_BUYUK");
		// The channel is fetched on every request; null means the plugin is not running.
		IPluginApiChannel? channel = _api();
		if (channel == null)
			return Json(503, "Service Unavailable", "EKLENTI_CALISMIYOR");

		// Only allowlisted request headers of up to 512 characters with no control characters are
		// passed on; the rest are dropped silently.
		Dictionary<string, string> headers = new(StringComparer.Ordinal);
		foreach (string name in PluginUiPolicy.RequestHeaders)
		{
			string? value = HeaderOf(request.Headers, name);
			if (value != null && value.Length <= 512 && !value.Any(char.IsControl))
				headers[name] = value;
		}
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The linked source fires on either caller cancellation or the policy timeout.
		timeout.CancelAfter(PluginUiPolicy.ApiTimeout);
		PluginResponse response;
		try
		{
			// Counted before the send, so failed attempts are included.
			Interlocked.Increment(ref _forwarded);
			response = await channel.SendRequestAsync(request.Method, pathAndQuery, headers, request.Body, timeout.Token);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// Reached only when the timeout fired and the caller did not cancel; a caller
			// cancellation skips this filter and falls to the last catch, which returns 502.
			return Json(504, "Gateway Timeout", "EKLENTI_ZAMAN_ASIMI");
		}
		catch (PluginProtocolException error)
		{
			return Json(503, "Service Unavailable", error.Code);
		}
		catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException)
		{
			return Json(502, "Bad Gateway", "EKLENTI_CALISMIYOR");
		}
		// Statuses outside 200–599, such as 100 or 600, are reported as 502.
		int status = response.Status is >= 200 and <= 599 ? response.Status : 502;
		var resultHeaders = PluginUiPolicy.SecurityHeaders("no-store", InlineStyles);
		bool type = false;
		// For each allowlisted name the first case-insensitive match is copied under the
		// allowlist's spelling if it is a string of 1–256 characters with no control characters;
		// break ignores later duplicates.
		if (response.Headers.ValueKind == System.Text.Json.JsonValueKind.Object)
			foreach (string name in PluginUiPolicy.ResponseHeaders)
				foreach (System.Text.Json.JsonProperty property in response.Headers.EnumerateObject())
					if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == System.Text.Json.JsonValueKind.String
						&& property.Value.GetString() is { Length: > 0 and <= 256 } value && !value.Any(char.IsControl))
					{
						resultHeaders.Add(new(name, value));
						type |= name == "Content-Type";
						break;
					}
		// Without an accepted Content-Type the body is labelled application/octet-stream.
		if (!type)
			resultHeaders.Add(new("Content-Type", "application/octet-stream"));
		// HEAD keeps the status and headers but drops the body.
		return new(status, ReasonPhrase(status), resultHeaders,
			request.Method == "HEAD" ? [] : response.Body);
	}

	/// <summary>Eklentiye hiçbir yanıt verilmeyecek olayların günceye düşmesi (Bölüm 9.10).</summary>
	public void Note(string code) => _log.Write(DiagnosticLevel.Warning, "eklenti:" + PluginId, code);

	private void Refuse(string code)
	{
		// Unlike the foreign-URL refusal in HandleAsync, this path also writes a warning with the
		// given code.
		Interlocked.Increment(ref _refused);
		_log.Write(DiagnosticLevel.Warning, "eklenti:" + PluginId, code);
	}

	private static string? HeaderOf(IReadOnlyDictionary<string, string> headers, string name)
	{
		foreach ((string key, string value) in headers)
			if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
				return value;
		return null;
	}

	/// <summary>Sayfanın HTML'ine tema bilgisini, ortak stili ve köprü betiğini ekler; <c>head</c> yoksa oluşturur.</summary>
	public static byte[] InjectHost(byte[] html, string theme)
	{
		string body = Encoding.UTF8.GetString(html);
		// Any theme other than "acik" or "koyu" becomes "sistem", so the raw theme string never
		// reaches the markup.
		string tags = "<meta name=\"pusula-tema\" content=\"" + (theme is "acik" or "koyu" ? theme : "sistem") + "\">"
			+ "<link rel=\"stylesheet\" href=\"/__pusula/tema.css\"><script src=\"/__pusula/kopru.js\"></script>";
		// Tags go right after the first head tag; failing that, a new head follows the first html
		// tag; failing both, it is prepended.
		Match head = HeadTag().Match(body);
		if (head.Success)
			body = body.Insert(head.Index + head.Length, tags);
		else
		{
			Match htmlTag = HtmlTag().Match(body);
			body = htmlTag.Success
				? body.Insert(htmlTag.Index + htmlTag.Length, "<head>" + tags + "</head>")
				: "<head>" + tags + "</head>" + body;
		}
		return Encoding.UTF8.GetBytes(body);
	}

	/// <summary>
	/// The \b keeps "&lt;header&gt;" from matching, since "e" follows "head".
	/// </summary>
	[GeneratedRegex("<head\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex HeadTag();

	[GeneratedRegex("<html\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex HtmlTag();

	private PluginUiResponse File(byte[] bytes, string type, string cache, string method)
	{
		// Security headers come first and Content-Type is appended last.
		List<KeyValuePair<string, string>> headers = PluginUiPolicy.SecurityHeaders(cache, InlineStyles);
		headers.Add(new("Content-Type", type));
		return new(200, "OK", headers, method == "HEAD" ? [] : bytes);
	}

	private PluginUiResponse Plain(int status, string reason)
	{
		List<KeyValuePair<string, string>> headers = PluginUiPolicy.SecurityHeaders("no-store", InlineStyles);
		headers.Add(new("Content-Type", "text/plain; charset=utf-8"));
		return new(status, reason, headers, []);
	}

	private PluginUiResponse Json(int status, string reason, string code)
	{
		List<KeyValuePair<string, string>> headers = PluginUiPolicy.SecurityHeaders("no-store", InlineStyles);
		headers.Add(new("Content-Type", "application/json"));
		// The body has the shape {"kod":"CODE"} with the given code.
		return new(status, reason, headers, Encoding.UTF8.GetBytes("{\"kod\":\"" + code + "\"}"));
	}

	/// <summary>
	/// Unlisted statuses get the generic phrase "Status".
	/// </summary>
	private static string ReasonPhrase(int status) => status switch
	{
		200 => "OK", 201 => "Created", 202 => "Accepted", 204 => "No Content", 304 => "Not Modified",
		400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found",
		409 => "Conflict", 413 => "Payload Too Large", 422 => "Unprocessable Content",
		429 => "Too Many Requests", 500 => "Internal Server Error", 502 => "Bad Gateway",
		503 => "Service Unavailable", 504 => "Gateway Timeout",
		_ => "Status",
	};
}

/// <summary>
/// Eklenti sayfasının kullandığı paylaşılan varlıklar (Bölüm 9.9): köprü betiği, tema stili
/// (belirteçler ve ürün renkleri) ve yazı tipleri.
/// </summary>
public static class PluginUiAssets
{
	/// <summary>
	/// Unknown names return null, which HandleAsync turns into 404.
	/// </summary>
	public static (byte[] Bytes, string Type)? Get(string name) =>
		Assets.Value.TryGetValue(name, out (byte[] Bytes, string Type) value) ? value : null;

	public static IReadOnlyCollection<string> Names => Assets.Value.Keys;

	private static Dictionary<string, (byte[] Bytes, string Type)> Build()
	{
		System.Reflection.Assembly assembly = typeof(PluginUiAssets).Assembly;
		// Resources are looked up under the "BraviVo.Eklenti." prefix, and a missing one throws.
		byte[] Read(string logical)
		{
			using Stream input = assembly.GetManifestResourceStream("BraviVo.Eklenti." + logical)
				?? throw new InvalidOperationException("missing resource " + logical);
			using MemoryStream buffer = new();
			input.CopyTo(buffer);
			return buffer.ToArray();
		}
		Dictionary<string, (byte[], string)> result = new(StringComparer.Ordinal)
		{
			["kopru.js"] = (Read("kopru.js"), "text/javascript; charset=utf-8"),
		};
		byte[] tokens = Read("belirtecler.css");
		byte[] colors = Read("urun-renkleri.css");
		// "tema.css" is the two sheets joined by a single newline byte.
		byte[] theme = [.. tokens, (byte)'\n', .. colors];
		result["tema.css"] = (theme, "text/css; charset=utf-8");
		// Each font is served as "yazi-tipleri/NAME.woff2" from the resource named
		// "yazi-tipleri.NAME.woff2".
		foreach (string font in new[] { "PlusJakartaSans-latin", "PlusJakartaSans-latin-ext", "DMSerifDisplay-latin", "DMSerifDisplay-latin-ext", "JetBrainsMono-latin", "JetBrainsMono-latin-ext" })
			result["yazi-tipleri/" + font + ".woff2"] = (Read("yazi-tipleri." + font + ".woff2"), "font/woff2");
		return result;
	}

	/// <summary>
	/// Build runs once, on first access; with Lazy's default mode, an exception from Build is
	/// cached and rethrown on later accesses.
	/// </summary>
	private static readonly Lazy<Dictionary<string, (byte[] Bytes, string Type)>> Assets = new(Build);
}
