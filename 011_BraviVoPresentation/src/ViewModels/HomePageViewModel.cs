/*
 * Drives the home page. A search box filters the shell's jobs, calculators, app cards, component
 * names and navigation pages into titled groups. When no search is active, the page shows the
 * starred items and a summary of the inserted certificate. Every change to SearchText runs
 * Refresh, which rereads Favorites, rebuilds SearchGroups only while the folded query is
 * non-empty, and signals all properties so the visibility flags follow. Matching runs Fold on both
 * the text and the query, with a second pass that lets queries using the old naming find items
 * carrying the new name.
 */
using System.Globalization;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// Bilgi kutusunun bir satırı: etiket ve değeri.
/// </summary>
public sealed record InfoRow(string Label, string Value);

/// <summary>
/// Anasayfa: arama sonuçları ve yıldızlılar.
/// </summary>
public sealed class HomePageViewModel : PageViewModel
{
	/// <summary>
	/// Caps each search group: with 30 matching jobs, only the first 12 in source order are kept.
	/// </summary>
	private const int GroupLimit = 12;

	// Eski adla ("e-Dönüşüm Asistanı") arayan da yeni adı bulsun diye.
	private static readonly string LegacyName = Fold("e-Dönüşüm Asistanı");
	/// <summary>
	/// These folded forms are computed once when the type loads, so each Matches call compares
	/// ready-made strings.
	/// </summary>
	private static readonly string LegacyWord = Fold("Asistan");
	private static readonly string NewName = Fold("Calvavia Pusula");
	private static readonly string NewWord = Fold("Pusula");

	public HomePageViewModel(ShellViewModel shell) : base(shell, "home")
	{
		ShowUpdatesCommand = new RelayCommand(() => Shell.Navigate("updates"));
		GoToJobsCommand = new RelayCommand(() => Shell.Navigate("jobs"));
		// The install cannot start while Shell reports an install or a scan already running.
		InstallCardDriverCommand = new AsyncRelayCommand(
			() => Shell.InstallCardDriverAsync(),
			canExecute: () => !Shell.IsInstalling && !Shell.IsScanning);
		ClearSearchCommand = new RelayCommand(() => SearchText = "");
		Refresh();
	}

	public IReadOnlyList<SearchGroupViewModel> SearchGroups { get; private set; } = Array.Empty<SearchGroupViewModel>();
	public IReadOnlyList<object> Favorites { get; private set; } = Array.Empty<object>();
	public ICommand ShowUpdatesCommand { get; }
	public ICommand GoToJobsCommand { get; }
	public ICommand ClearSearchCommand { get; }

	public override string Title => "Ne yapmak istiyorsunuz?";
	/// <summary>
	/// The validity line appears only while Shell reports an inserted certificate; otherwise a
	/// generic prompt is shown.
	/// </summary>
	public override string Subtitle => Shell.InsertedCertificate is { } c
		? Texts.ValidityLine(c)
		: "Aradığınızı yazın ya da yıldızladıklarınızdan birini seçin.";
	public override string? Greeting => Shell.InsertedCertificate is { } c ? Texts.Greeting(c.HolderName) : null;
	public InsertedCertificate? Certificate => Shell.InsertedCertificate;
	public bool HasCertificate => Certificate is not null;
	public string CertificateKindText
		=> Certificate is { } c ? Texts.CertificateKindLabel(c.Kind) : "";
	public string CertificateIssuerText => Certificate?.Issuer ?? "Bilinmiyor";
	public string CertificateValidityText
	{
		get
		{
			InsertedCertificate? c = Certificate;
			// Formats the expiry in local time as day.month.year under tr-TR and appends the days
			// left. A DaysLeft of 0 still shows "0 gün"; only a negative count switches to the
			// expired wording.
			return c is null
				? ""
				: c.NotAfter.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("tr-TR"))
					+ (c.DaysLeft >= 0 ? $" · {c.DaysLeft} gün" : " · süresi doldu");
		}
	}
	public bool ShowCardDriverOffer => Shell.CardDriverOffer is not null;
	public string CardDriverOfferText => Shell.CardDriverOffer?.Text ?? "";
	public string CardDriverOfferLabel => Shell.CardDriverOffer?.Label ?? "";
	public ICommand InstallCardDriverCommand { get; }

	public override bool ShowScanButton => true;

	private string _searchText = "";
	/// <summary>
	/// Arama metni; her değişiklikte sonuçlar yenilenir.
	/// </summary>
	public string SearchText
	{
		get => _searchText;
		set
		{
			// Null is stored as an empty string, so Fold and the flags below never see null;
			// Refresh runs only on a real change.
			if (SetProperty(ref _searchText, value ?? ""))
			{
				Refresh();
			}
		}
	}
	/// <summary>
	/// Uses the folded text, so a query that folds to empty counts as no search and the favourites
	/// stay visible.
	/// </summary>
	public bool IsSearching => Fold(SearchText).Length > 0;
	public bool HasNoSearchResults => IsSearching && SearchGroups.Count == 0;
	public bool ShowFavorites => !IsSearching;
	public bool HasFavorites => Favorites.Count > 0;
	public bool ShowFavoritesEmpty => !IsSearching && Favorites.Count == 0;
	public string FavoritesHeading => Favorites.Count == 0 ? "Yıldızlılar"
		: $"Yıldızlılar · {Favorites.Count}";

	/// <summary>Metin aramayla eşleşiyor mu; boş arama her şeyle eşleşir.</summary>
	public static bool Matches(string text, string query)
	{
		var needle = Fold(query);
		if (needle.Length == 0)
		{
			return true;
		}
		var haystack = Fold(text);
		if (haystack.Contains(needle, StringComparison.Ordinal))
		{
			return true;
		}
		// Fallback for the old naming, tried only when the folded query contains the old word. The
		// query is rewritten, full old name first and then the lone word, and the rewritten query
		// is searched for in the text again.
		return needle.Contains(LegacyWord, StringComparison.Ordinal)
			&& haystack.Contains(needle.Replace(LegacyName, NewName, StringComparison.Ordinal)
				.Replace(LegacyWord, NewWord, StringComparison.Ordinal), StringComparison.Ordinal);
	}

	/// <summary>
	/// Aramada karşılaştırmak için metni sadeleştirir.
	/// </summary>
	public static string Fold(string value) => TextFold.Compact(value);

	public override void Refresh()
	{
		// Favourites are reread on every refresh, even while searching, so HasFavorites and the
		// heading stay current.
		Favorites = Shell.FavoriteItems();
		// The whole search is skipped while the folded query is empty.
		SearchGroups = IsSearching ? Search(SearchText) : Array.Empty<SearchGroupViewModel>();
		OnPropertyChanged(string.Empty);
	}

	private IReadOnlyList<SearchGroupViewModel> Search(string query)
	{
		var groups = new List<SearchGroupViewModel>();
		// Take stops pulling from the filtered sequence after GroupLimit items, and a group with
		// no matches is left out. So SearchGroups.Count is 0 exactly when nothing matched
		// anywhere, which is what HasNoSearchResults relies on.
		void Add(string title, IEnumerable<object> items)
		{
			var page = items.Take(GroupLimit).ToArray();
			if (page.Length > 0)
			{
				groups.Add(new SearchGroupViewModel(title, page));
			}
		}
		// A job matches on either its profile name or its portal description. Groups are added in
		// this fixed order, which becomes the order of SearchGroups.
		Add("İşlemler", Shell.AssessAll()
			.Where(x => HomePageViewModel.Matches(x.Profile.Name, query) || HomePageViewModel.Matches(Texts.PortalDescription(x.Profile.Id), query))
			.Select(x => Shell.JobTile(x.Profile, x.Assessment)));
		// Calculators not available for the current shell are excluded before any text matching.
		Add("Hesaplamalar", Calculators.All
			.Where(c => c.IsAvailable(Shell) && (HomePageViewModel.Matches(c.Name, query) || HomePageViewModel.Matches(c.Description, query)))
			.Select(Shell.CalculatorTile));
		Add("Uygulamalar", Shell.ListedCards
			.Where(c => HomePageViewModel.Matches(c.Name, query) || HomePageViewModel.Matches(c.Description, query))
			.Select(Shell.AppTile));
		// Every component hit links to the updates page rather than to the component itself.
		Add("Bileşenler", Shell.ComponentNames()
			.Where(name => HomePageViewModel.Matches(name, query))
			.Select(name => new LinkTileViewModel(name, "Güncellemeler sayfasında", "updates", new RelayCommand(() => Shell.Navigate("updates")))));
		// The home entry is excluded, so a search never offers the page the user is already on.
		Add("Sayfalar", Texts.Navigation
			.Where(n => n.Key != "home" && HomePageViewModel.Matches(n.Label, query))
			.Select(n => new LinkTileViewModel(n.Label, "Sayfa", n.Key, new RelayCommand(() => Shell.Navigate(n.Key)))));
		return groups;
	}
}
