/*
 * Lists app cards in one of two views: Mine, which keeps only the shell's listed cards that are
 * marked InMyApps, and All, which keeps every listed card. The constructor takes the view from its
 * argument or from the shell's default. Select switches the view, can store it through the shell,
 * and rebuilds the page through Refresh. Refresh filters the cards, replaces the list only when
 * its contents differ, and raises every property that depends on the view or on the shell's state.
 */
using System.Windows.Input;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed class AppsPageViewModel : PageViewModel {
	public const string Mine = "benim";
	public const string All = "tum";
	private string _view;
	private string _focusApp;
	private IReadOnlyList<IAppCard> _cards = Array.Empty<IAppCard>();

	public AppsPageViewModel(ShellViewModel shell, string view = null, string focusApp = null)
		: base(shell, "apps") {
		// Any value other than the two constants, null included, falls back to the shell's default
		// view.
		_view = view is Mine or All ? view : shell.DefaultAppsView();
		_focusApp = focusApp;
		Tabs = [new AppViewTabViewModel(this, Mine), new AppViewTabViewModel(this, All)];
		// Passing false switches to All without storing it as the remembered view.
		ShowAllCommand = new RelayCommand(() => Select(All, false));
		// Tabs must already exist here, because Refresh calls Raise on each of them.
		Refresh();
	}

	public override string Title => "Uygulamalar";
	public override string Subtitle => "BraviVo uygulamalarınızı buradan kurun ve açın.";
	public string View => _view;
	public bool IsMyApps => _view == Mine;
	public bool IsAll => _view == All;
	public IReadOnlyList<AppViewTabViewModel> Tabs { get; }
	public IReadOnlyList<IAppCard> Cards => _cards;
	public bool ShowEmpty => IsMyApps && _cards.Count == 0;
	public bool ShowPluginNotes => IsAll && Shell.PluginsAvailable;
	/// <summary>
	/// The note appears only when plugins are unavailable and at least one card is listed.
	/// </summary>
	public string ListNote => !Shell.PluginsAvailable && _cards.Count > 0
		? "Her biri kendi penceresinde çalışır; Pusula kapansa da açık kalır." : null;
	public bool HasListNote => ListNote != null;
	public string EmptyText => "Henüz kurulu bir BraviVo uygulaması yok.";
	public string ShowAllLabel => "Tüm uygulamaları göster";
	public ICommand ShowAllCommand { get; }
	public string Footer => Shell.IsDemoMode
		? "Demo modunda uygulama kurulmaz, açılmaz ve bilgisayar okunmaz."
		: Shell.PluginsAvailable ? "Ayrı pencerede açılan uygulamaların kurulum dosyaları indirme.example'dan indirilir; boyutu ve SHA-256 özeti, BraviVo'in imzaladığı bu Pusula sürümündeki değerle karşılaştırılır, tutmazsa kurulum başlamaz. Bu uygulamalar kurulumdan sonra kendi güncelleyicisiyle güncellenir. Pusula içinde açılan uygulamaları BraviVo yayın imzasıyla doğrulanmış paketten Pusula kurar ve günceller."
		: "Kurulum dosyaları indirme.example'dan indirilir; boyutu ve SHA-256 özeti, BraviVo'in imzaladığı bu Pusula sürümündeki değerle karşılaştırılır. Tutmazsa kurulum başlamaz. Kurulumdan sonra her uygulama kendi güncelleyicisiyle güncellenir.";
	public string FocusApp { get => _focusApp; set => SetProperty(ref _focusApp, value); }

	// Sekme yazısı, hangi listeye geçeceğini kurulu uygulama sayısıyla okutur.
	internal string TabText(string key) => key == Mine
		? $"{"Uygulamalarım"} · {Shell.ListedCards.Count(c => c.InMyApps)}"
		: $"{"Tüm uygulamalar"} · {Shell.ListedCards.Count}";

	/// <summary>
	/// _view is set before Refresh so the filter uses the new view. For All, the list read is
	/// started but not awaited, so Select returns before that read finishes.
	/// </summary>
	internal void Select(string view, bool remember) {
		_view = view;
		if (remember)
			Shell.RememberAppsView(view);
		Refresh();
		if (view == All)
			Shell.ReadAppListAsync();
	}

	public override void Refresh() {
		// ToArray takes a snapshot; in the All view the condition passes every card.
		IReadOnlyList<IAppCard> next = Shell.ListedCards.Where(c => !IsMyApps || c.InMyApps).ToArray();
		// An unchanged sequence skips the Cards notification so the bound list is kept. The
		// remaining properties are always raised because they also depend on shell values that
		// this page doesn't track.
		if (!next.SequenceEqual(_cards)) {
			_cards = next;
			OnPropertyChanged(nameof(Cards)); // kart listesini değiştirir
		}
		OnPropertyChanged(nameof(View));
		OnPropertyChanged(nameof(IsMyApps));
		OnPropertyChanged(nameof(IsAll));
		OnPropertyChanged(nameof(ShowEmpty));
		OnPropertyChanged(nameof(ShowPluginNotes));
		OnPropertyChanged(nameof(ListNote));
		OnPropertyChanged(nameof(HasListNote));
		OnPropertyChanged(nameof(Footer));
		foreach (var tab in Tabs)
			tab.Raise();
	}
}
