/*
 * Immutable view models for home-page tiles. App tiles and link tiles each carry an open command,
 * and app tiles also carry a FavoriteToggle whose tooltip and accessibility name follow its fixed
 * IsFavorite flag. SearchGroupViewModel groups search results under a heading that shows their
 * count. None of these classes raises change notifications, so a new favorite state or item list
 * needs new instances rather than changes to existing ones.
 */
using System.Collections.Generic;
using System.Windows.Input;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed class FavoriteToggle
{
    public string Key { get; }
    public bool IsFavorite { get; }
    public ICommand ToggleCommand { get; }

    /// <summary>
    /// The name is kept only for the accessibility text. IsFavorite is fixed here, so after
    /// ToggleCommand runs, ToolTip and AutomationName change only when a new toggle is built.
    /// </summary>
    public FavoriteToggle(string key, string name, bool isFavorite, ICommand toggle)
    {
        Key = key;
        _name = name;
        IsFavorite = isFavorite;
        ToggleCommand = toggle;
    }

    public string ToolTip => IsFavorite ? "Yıldızlılardan çıkar" : "Yıldızlılara ekle (Ana sayfada görünür)";
    public string AutomationName => HomeTexts.FavoriteAutomation(_name, IsFavorite);
    private readonly string _name;
}

public sealed class AppTileViewModel
{
    public AppTileViewModel(string id, string name, string description, ICommand open, FavoriteToggle favorite, string productId = null)
    {
        Id = id;
        ProductId = productId;
        Name = name;
        Description = description;
        OpenCommand = open;
        Favorite = favorite;
    }

    public string Id { get; }
    public string ProductId { get; }
    /// <summary>
    /// True only when a productId was passed; it defaults to null, so tiles built without one
    /// report no product tile.
    /// </summary>
    public bool HasProductTile => ProductId != null;
    public string Name { get; }
    public string Description { get; }
    public ICommand OpenCommand { get; }
    public FavoriteToggle Favorite { get; }

    public string TrailingGlyph => "›";
    public string TrailingIcon => "sag";

    public string ToolTipText => Description + " · tıklayınca Uygulamalar'daki kartı açılır";
    /// <summary>
    /// Uses the same click hint as ToolTipText but starts with the name, so assistive tools read
    /// the name, the description and the click effect together.
    /// </summary>
    public string AutomationName => Name + ": " + Description + " · tıklayınca Uygulamalar'daki kartı açılır";
}

public sealed class LinkTileViewModel
{
    public LinkTileViewModel(string name, string detail, string iconKey, ICommand open)
    {
        Name = name;
        Detail = detail;
        IconKey = iconKey;
        OpenCommand = open;
    }

    public string Name { get; }
    public string Detail { get; }
    public string IconKey { get; }
    public ICommand OpenCommand { get; }
    public string AutomationName => Name + ": " + Detail;
}

/// <summary>Uygulamalar araması sonucu gösterilen bir bölüm: başlık ve somut öğeler.</summary>
public sealed class SearchGroupViewModel
{
    public SearchGroupViewModel(string title, IReadOnlyList<object> items)
    {
        Title = title;
        Items = items;
    }

    public string Title { get; }
    public IReadOnlyList<object> Items { get; }
    /// <summary>
    /// Counts every item in the list. For example, a title "X" with 3 items gives "X · 3", and an
    /// empty list still shows "· 0".
    /// </summary>
    public string Heading => $"{Title} · {Items.Count}";
}
