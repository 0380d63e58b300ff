/*
 * Takes a PNG screenshot of a window with elements marked Personal covered over. CaptureMasked
 * sets the inheritable Masked flag on the window content so that bound text can switch to masked
 * output, renders the content at monitor DPI, draws rounded boxes over the areas PersonalAreas
 * finds, and clears the flag in finally. PrivacyMaskConverter replaces non-empty text with dots
 * when its second input is true. PersonalAreas walks the visual tree breadth-first and does not
 * descend into a marked element.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BraviVo.Desktop.Controls;

/// <summary>Kişisel veri taşıyan alanları ekran görüntüsünde örten yardımcılar.</summary>
public static class Privacy
{
    /// <summary>
    /// The mask text PrivacyMaskConverter returns when no label is given.
    /// </summary>
    public const string Mask = "••••••";

    /// <summary>Maskeli ekran görüntüsü alınırken true olur; alt öğelere miras geçer.</summary>
    public static readonly DependencyProperty MaskedProperty =
        DependencyProperty.RegisterAttached("Masked", typeof(bool), typeof(Privacy),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetMasked(DependencyObject element) => (bool)element.GetValue(MaskedProperty);
    public static void SetMasked(DependencyObject element, bool value) => element.SetValue(MaskedProperty, value);

    /// <summary>Kişisel veri taşıyan öğeyi işaretler; <see cref="CaptureMasked"/> bu alanları örter.</summary>
    public static readonly DependencyProperty PersonalProperty =
        DependencyProperty.RegisterAttached("Personal", typeof(bool), typeof(Privacy),
            new FrameworkPropertyMetadata(false));

    public static bool GetPersonal(DependencyObject element) => (bool)element.GetValue(PersonalProperty);
    public static void SetPersonal(DependencyObject element, bool value) => element.SetValue(PersonalProperty, value);

    /// <summary><paramref name="root"/> altında görünür ve kişisel olarak işaretli öğelerin<para/>
    /// <paramref name="root"/>'a göre dikdörtgenleri.</summary>
    public static IReadOnlyList<Rect> PersonalAreas(FrameworkElement root)
    {
        var areas = new List<Rect>();
        var queue = new Queue<DependencyObject>();
        // A breadth-first walk starting at root; areas come back in the order they are found.
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current is FrameworkElement fe && fe.IsVisible && GetPersonal(fe) &&
                fe.ActualWidth > 0 && fe.ActualHeight > 0 && fe.IsDescendantOf(root))
            {
                areas.Add(fe.TransformToAncestor(root).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight)));
                // A marked element's rectangle already covers its children, so they are not
                // visited.
                continue;
            }
            // Nodes that are not a Visual are not expanded.
            var count = current is Visual ? VisualTreeHelper.GetChildrenCount(current) : 0;
            for (var i = 0; i < count; i++) queue.Enqueue(VisualTreeHelper.GetChild(current, i));
        }
        return areas;
    }

    /// <summary><paramref name="window"/> içeriğinin kişisel alanları örtülmüş PNG görüntüsü;<para/>
    /// alınamazsa null.</summary>
    public static byte[]? CaptureMasked(Window window)
    {
        // Content smaller than one unit would produce an empty bitmap, so null is returned
        // instead.
        if (window.Content is not FrameworkElement content || content.ActualWidth < 1 || content.ActualHeight < 1) return null;
        // InvalidOperation, Argument, OutOfMemory and COM exceptions yield null; other exceptions
        // propagate. In both cases finally removes the mask.
        try
        {
            SetMasked(content, true);
            // Layout is refreshed so that masked text is measured before it is rendered.
            content.UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(content);   // monitörün gerçek çözünürlüğü
            // The bitmap is sized in monitor pixels: 1000×700 content at 125% gives 1250×875
            // pixels at 120 DPI.
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            var rect = new Rect(0, 0, content.ActualWidth, content.ActualHeight);
            // The Viewbox is in the content's own coordinates, so it starts at the origin whatever
            // the margin, and the content is drawn from the origin.
            using (var context = visual.RenderOpen())
            {
                // The background is painted first so that transparent areas of the content are not
                // left empty.
                context.DrawRectangle(window.Background ?? Brushes.White, null, rect);
                // An absolute viewbox and viewport equal to the content size, with Stretch None,
                // draw the content 1:1 from the origin.
                context.DrawRectangle(new VisualBrush(content) { Stretch = Stretch.None, ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, content.ActualWidth, content.ActualHeight),
                    ViewportUnits = BrushMappingMode.Absolute, Viewport = rect }, null, rect);
                var mask = content.TryFindResource("Mo.Yuzey3") as Brush ?? Brushes.Gainsboro;
                Pen? pen = content.TryFindResource("Mo.Cizgi") is Brush line ? new Pen(line, 1) : null;
                // Each area is inflated by 2 horizontally and 3 vertically: 100×20 at (10, 10)
                // becomes 104×26 at (8, 7), with 4-unit corners.
                foreach (var area in PersonalAreas(content))
                    context.DrawRoundedRectangle(mask, pen, Rect.Inflate(area, 2, 3), 4, 4);
            }
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException
                                     or OutOfMemoryException or COMException) { return null; }
        finally
        {
            // ClearValue, rather than setting false, lets any value inherited from above apply
            // again, and layout returns to the unmasked text.
            content.ClearValue(MaskedProperty);
            content.UpdateLayout();
        }
    }
}

public sealed class PrivacyMaskConverter : IMultiValueConverter
{
    /// <summary>
    /// values[0] is the text and values[1] is the mask flag. For ["abc", true] with parameter
    /// "Tel", the result is "Tel ••••••". Unmasked or empty text passes through unchanged; a
    /// non-string value becomes null.
    /// </summary>
    public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values is { Length: 2 } && values[1] is bool masked && masked &&
        values[0] is string text && text.Length > 0
        ? (parameter as string is { Length: > 0 } label ? label + " ••••••" : Privacy.Mask)
        : (values.Length == 0 ? null : values[0] as string);

    /// <summary>
    /// The mask cannot be reversed, so only one-way bindings work.
    /// </summary>
    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
