/*
 * Draws a vector icon that is looked up by name from WPF resources, scaled from a 24×24 drawing
 * grid and centred in the element. Resolve turns Key into a main geometry plus an optional second
 * geometry, trying the Icon. prefix first and falling back to Kit. OnRender strokes the main
 * geometry with the thin pen and the second with the thicker one, both in Foreground. Key,
 * Foreground and Fill all force a re-render when they change.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BraviVo.Desktop.Controls;

/// <summary><see cref="Icon.Key"/> ile (<c>Icon.X</c> ve karşılığı <c>Kit.X</c>) anahtar adlı<para/>
/// geometriyi çizer. Bu sınıf yalnız çözme + boyutlandırma yapar, hiçbir simge verisi kodda tutulmaz.</summary>
public sealed class Icon : FrameworkElement
{
    /// <summary>Çizim birimleri 24×24'tür; ölçek min(genişlik, yükseklik)/24 kadar.</summary>
    public const double Stroke = 1.9, DotStroke = 2.6;

    public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
        nameof(Key), typeof(string), typeof(Icon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Çizgilerin boyası (<c>TextElement.Foreground</c> gibi miras alınır).</summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty
        .AddOwner(typeof(Icon), new FrameworkPropertyMetadata(Brushes.Black,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Doldurmalı varyantlar için; yalnız verilirse boyanır.</summary>
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(Icon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    static Icon()
    {
        // Without an explicit size the icon is 20×20, which gives OnRender a scale of 20/24 ≈
        // 0.83.
        WidthProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(20.0));
        HeightProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(20.0));
        SnapsToDevicePixelsProperty.OverrideMetadata(typeof(Icon),
            new FrameworkPropertyMetadata(true));
    }

    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>Önce <c>Icon.{Key}</c>, yoksa <c>Kit.{Key}</c> (ve varsa <c>Kit.{Key}.Kalin</c>) aranır.</summary>
    public (Geometry Geometry, Geometry? Dot)? Resolve()
    {
        var key = Key;
        if (string.IsNullOrEmpty(key)) return null;

        // An Icon. entry wins outright and never gets a second layer, even when a matching
        // Kit..Kalin resource exists.
        if (TryFindResource("Icon." + key) is Geometry primary) return (primary, null);
        // If neither prefix yields a Geometry, the result is null and OnRender draws nothing.
        if (TryFindResource("Kit." + key) is not Geometry kit) return null;
        var dot = TryFindResource("Kit." + key + ".Kalin") as Geometry;
        return (kit, dot);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Resolve() is not (var geom, var dot)) return;

        // The smaller side sets the scale so the whole grid fits. For a 40×30 element the scale is
        // 30/24 = 1.25, the drawn square is 30×30, and the offsets are x = (40−30)/2 = 5 and y =
        // 0.
        var scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        // A zero size, as before layout, would collapse the drawing, so nothing is drawn.
        if (scale <= 0) return;

        // The translate is pushed before the scale, so points are scaled first and then shifted;
        // the offset therefore stays in element units.
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2,
            (ActualHeight - 24 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));

        // Pen widths are in grid units and scale with the icon: 1.9 × 1.25 ≈ 2.4 units. A null
        // Fill leaves the shape stroked only.
        dc.DrawGeometry(Fill, Pen(Stroke), geom);
        if (dot is not null) dc.DrawGeometry(null, Pen(DotStroke), dot);

        // Both pops match the two pushes above.
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// A new pen is built on each call so that it picks up the current Foreground.
    /// </summary>
    private Pen Pen(double thickness) => new(Foreground, thickness)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round,
    };
}
