/*
 * Holds one tab in the shell's tab strip. A tab is either the fixed Pusula tab, which has no page,
 * starts selected and can't be closed, or a tab that wraps a PluginPageViewModel and is keyed by
 * its plugin id. The select and close commands hand the tab back to ShellViewModel. The tab
 * listens to its page's changes and derives a status through ComputeStatus. On every real change
 * of that status it raises the dependent properties and calls the shell's TabStatusChanged.
 */
using System.Globalization;
using System.Windows.Input;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed class AppTabViewModel : ObservableObject {
	private readonly ShellViewModel _shell;
	private string _title;
	private string _iconKey;
	private bool _isSelected;
	private int _badge;
	private AppTabStatus _status;

	/// <summary>
	/// The field is set directly rather than through IsSelected, so no notification or status
	/// refresh runs during construction.
	/// </summary>
	internal AppTabViewModel(ShellViewModel shell) : this(shell, string.Empty, "Pusula", null, null) {
		_isSelected = true;
	}

	internal AppTabViewModel(ShellViewModel shell, PluginPageViewModel page, string title, string iconKey)
		: this(shell, page.PluginId, title, iconKey, page) {
		page.PropertyChanged += OnPageChanged;
		// Runs once at construction to take the page's current state; if that already differs from
		// None, the shell's TabStatusChanged is called before the constructor returns.
		RefreshStatus();
	}

	private AppTabViewModel(ShellViewModel shell, string key, string title, string iconKey,
		PluginPageViewModel page) {
		_shell = shell;
		Key = key;
		_title = title;
		_iconKey = iconKey;
		Page = page;
		// Both lambdas capture this, so the shell always receives the tab that owns the command.
		SelectCommand = new RelayCommand(() => shell.SelectTab(this));
		CloseCommand = new RelayCommand(() => shell.CloseTab(this));
	}

	public string Key { get; }
	public string Title => _title;
	public string IconKey => _iconKey;
	public bool IsPusula => Page is null;
	public bool CanClose => !IsPusula;
	public PluginPageViewModel Page { get; }
	public string CloseName => PluginTexts.TabClose(Title);

	public bool IsSelected {
		get => _isSelected;
		set {
			if (SetProperty(ref _isSelected, value))
				RefreshStatus();
		}
	}

	public int Badge {
		get => _badge;
		set {
			if (SetProperty(ref _badge, value)) {
				OnPropertyChanged(nameof(HasBadge));
				OnPropertyChanged(nameof(BadgeText));
				OnPropertyChanged(nameof(AutomationName));
			}
		}
	}

	public bool HasBadge => Badge > 0;
	/// <summary>
	/// Invariant culture keeps the digits plain; for example, 7 gives "7" and 120 gives "99+".
	/// </summary>
	public string BadgeText => Badge > 99 ? "99+" : Badge.ToString(CultureInfo.InvariantCulture);
	public AppTabStatus Status => _status;
	/// <summary>
	/// Running, Starting and None show no dot.
	/// </summary>
	public bool HasStatusDot => Status is AppTabStatus.Failed
		or AppTabStatus.NotResponding or AppTabStatus.Sleeping;

	public string StatusTip => Status switch {
		AppTabStatus.Failed => "Durdu. Açıp yeniden deneyebilirsiniz.",
		AppTabStatus.NotResponding => "Yanıt vermiyor. Tekrar deneyince sayfa yeniden açılır, kaydedilmemiş yazı gider.",
		AppTabStatus.Sleeping => Page is { DropLivePage: true } ? "Uyuyor. Sayfa bellekten kaldırıldı, tıklayınca yeniden açılır." : "Uyuyor. Tıklayınca açılır.",
		_ => null
	};

	/// <summary>
	/// OfType&lt;string&gt; drops the null parts, so a tab with no status and no badge reads as its
	/// title alone.
	/// </summary>
	public string AutomationName => string.Join(". ",
		new[] { Title, StatusTip, HasBadge ? PluginTexts.BellCount(Badge) : null }.OfType<string>());

	public DateTimeOffset LastActiveAt { get; set; }
	public ICommand SelectCommand { get; }
	public ICommand CloseCommand { get; }

	public void Update(string title, string iconKey) {
		_iconKey = iconKey;
		// İmza yoklamadan çevrilince başlıkta değişiklik olmuyordu; o durumda da
		// kartlar yeni imzayla kalsın.
		OnPropertyChanged(nameof(IconKey));
		if (!SetProperty(ref _title, title)) // kartları yeniden çizdirmemek için
			return;
		OnPropertyChanged(nameof(CloseName));
		OnPropertyChanged(nameof(AutomationName));
	}

	private void OnPageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
		// Only these page properties can change the computed status.
		if (e.PropertyName is nameof(PluginPageViewModel.State) or nameof(PluginPageViewModel.HasFailure)
			or nameof(PluginPageViewModel.IsStarting) or nameof(PluginPageViewModel.IsUnresponsive))
			RefreshStatus();
		else if (e.PropertyName == nameof(PluginPageViewModel.DropLivePage)) {
			// DropLivePage changes only the Sleeping tip text, not the status itself.
			OnPropertyChanged(nameof(StatusTip));
			OnPropertyChanged(nameof(AutomationName));
		}
	}

	private void RefreshStatus() {
		AppTabStatus next = ComputeStatus();
		// Returning here means the shell hears about a tab only when its status really changes.
		if (next == _status)
			return;
		_status = next;
		OnPropertyChanged(nameof(Status));
		OnPropertyChanged(nameof(HasStatusDot));
		OnPropertyChanged(nameof(StatusTip));
		OnPropertyChanged(nameof(AutomationName));
		_shell.TabStatusChanged(this);
	}

	/// <summary>
	/// The order of the checks sets precedence: a page that has failed and is also unresponsive
	/// reads Failed. A page that is neither running nor starting reads Sleeping only while its tab
	/// is not selected.
	/// </summary>
	private AppTabStatus ComputeStatus() {
		PluginPageViewModel page = Page;
		if (page is null)
			return AppTabStatus.None;
		if (page.HasFailure)
			return AppTabStatus.Failed;
		if (page.IsUnresponsive)
			return AppTabStatus.NotResponding;
		if (page.IsRunning)
			return AppTabStatus.Running;
		if (page.IsStarting || page.State is PluginState.Starting)
			return AppTabStatus.Starting;
		return IsSelected ? AppTabStatus.None : AppTabStatus.Sleeping;
	}
}
