/*
 * Draws one step of a modal guided tour over a WPF window: a dimmed layer with a rounded hole
 * around the step's target elements, a glowing ring on that hole, and a text card with Skip, Back
 * and Next buttons placed beside, below or above it. On the first open, Show attaches the overlay
 * grid to the host panel and hooks the window's key, text, size and layout events; Close unhooks
 * them and removes the grid. Targets come from a resolver the caller passes in. It runs again in a
 * Loaded-priority dispatcher pass, on resize, and whenever a held target is detached or hidden.
 * Reposition merges the targets into one clipped rectangle with TargetRect, rebuilds the dim
 * geometry and the ring, and places the card with Place. Buttons and keys only raise NextPressed,
 * BackPressed and SkipPressed, so moving between steps is up to the listener, which calls Show
 * again or Close.
 */
using System;
using System.Collections.Generic;
using MidgardPlusLauncher.Core;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Canvas = System.Windows.Controls.Canvas;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using Effect = System.Windows.Media.Effects.Effect;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using Path = System.Windows.Shapes.Path;
using Panel = System.Windows.Controls.Panel;

namespace MidgardPlusLauncher;

/// <summary>What the tour overlay draws for one step.</summary>
public sealed class TourOverlay
{
    /// <summary>
    /// CardWidth is used both as the card's layout width and as its measuring width in CardSize.
    /// Gap separates the card from its target, Edge is the minimum margin to the overlay border,
    /// and Pad inflates the cut-out around the targets.
    /// </summary>
    private const double CardWidth = 360, Gap = 14, Edge = 12, Pad = 6;

    private readonly Window _window;
    private readonly Panel _host;
    private readonly Grid _root;          // cut-out layer host + keyboard trap
    private readonly Canvas _canvas;      // dim, ring, and card live here
    private readonly Path _dim;
    private readonly Border _ring;
    private readonly Border _card;
    private readonly TextBlock _label, _counter, _title, _text;
    private readonly Button _skip, _back, _next;

    /// <summary>
    /// The resolver from the latest Show, and null while closed. The deferred pass in Show compares
    /// against it to tell whether it has been replaced.
    /// </summary>
    private Func<IReadOnlyList<FrameworkElement>>? _resolve;
    /// <summary>
    /// Elements last returned by the resolver. The list is empty while a step is pending and after
    /// Close, which Reposition draws as no cut-out.
    /// </summary>
    private List<FrameworkElement> _targets = [];
    /// <summary>
    /// True from Show until its deferred pass runs. While it is set, Reposition ignores the targets
    /// and layout notifications are skipped, so the card stays centered.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Inputs of the last drawn placement. Reposition compares them to skip layout notifications
    /// that changed nothing.
    /// </summary>
    private Rect? _lastRect;
    private Size _lastSize, _lastCard;

    /// <summary>
    /// The buttons and OnKey raise these events. The overlay itself never changes step.
    /// </summary>
    public event Action? NextPressed, BackPressed, SkipPressed;
    public bool IsOpen { get; private set; }

    public TourOverlay(Window window, Panel host)
    {
        _window = window;
        _host = host;

        _root = new Grid { Background = Brushes.Transparent, Focusable = false };
        // When the host is a Grid, these spans stretch the overlay across up to 64 rows and
        // columns, and the z-index puts it above the host's other children.
        Grid.SetRowSpan(_root, 64);
        Grid.SetColumnSpan(_root, 64);
        Panel.SetZIndex(_root, 10000);

        // The ring and card are placed by absolute coordinates, and clipping keeps them from
        // drawing past the overlay's bounds.
        _canvas = new Canvas { ClipToBounds = true };
        _root.Children.Add(_canvas);

        _dim = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(200, 0x08, 0x05, 0x0C)),
            IsHitTestVisible = false,   // clicks fall through to the app
        };
        _canvas.Children.Add(_dim);

        Color gold = Color.FromRgb(0xE0, 0xB8, 0x4C);
        _ring = new Border
        {
            BorderBrush = new SolidColorBrush(gold),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                Color = gold,
                BlurRadius = 18,
                ShadowDepth = 0,
                Opacity = 0.8,
            },
        };
        _canvas.Children.Add(_ring);

        _label = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Paint("GoldDim", Color.FromRgb(0xA7, 0x86, 0x2F)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _counter = new TextBlock
        {
            FontSize = 10,
            Foreground = Paint("Muted", Color.FromRgb(0xB3, 0xA6, 0xBC)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _title = new TextBlock
        {
            FontSize = 18,
            FontFamily = new FontFamily("Palatino Linotype"),
            Foreground = Paint("Gold", gold),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, Pad, 0, Pad),
        };
        _text = new TextBlock
        {
            FontSize = 12.5,
            Foreground = Paint("Text", Color.FromRgb(0xF3, 0xEA, 0xE3)),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 18,
            Margin = new Thickness(0, 0, 0, Gap),
        };

        // The styles are looked up by key in MakeButton. A click only raises the matching event.
        _skip = MakeButton(Lang.S("Skip tour"), "Btn");
        _back = MakeButton(Lang.S("Back"), "Btn");
        _next = MakeButton(Lang.S("Next"), "BtnGold");
        _skip.Click += (_, _) => SkipPressed?.Invoke();
        _back.Click += (_, _) => BackPressed?.Invoke();
        _next.Click += (_, _) => NextPressed?.Invoke();

        DockPanel head = new();
        // The counter is docked right, and the label, as the last child, fills the rest because
        // LastChildFill defaults to true.
        DockPanel.SetDock(_counter, Dock.Right);
        head.Children.Add(_counter);
        head.Children.Add(_label);

        // With LastChildFill off, every button keeps its natural width. Next is added before Back,
        // so with both docked right Next ends up rightmost and Back sits to its left, separated by
        // Back's right margin.
        DockPanel bar = new() { LastChildFill = false };
        DockPanel.SetDock(_skip, Dock.Left);
        DockPanel.SetDock(_next, Dock.Right);
        DockPanel.SetDock(_back, Dock.Right);
        _back.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(_skip);
        bar.Children.Add(_next);
        bar.Children.Add(_back);

        StackPanel stack = new();
        stack.Children.Add(head);
        stack.Children.Add(_title);
        stack.Children.Add(_text);
        stack.Children.Add(bar);

        _card = new Border
        {
            Width = CardWidth,
            Background = Application.Current?.TryFindResource("CardBg") as Brush
                         ?? new SolidColorBrush(Color.FromRgb(0x26, 0x17, 0x2E)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x5B, 0x3A, 0x8C)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Gap),
            Padding = new Thickness(20, Gap, 20, 16),
            Child = stack,
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0x8A, 0x4F, 0xFF),
                BlurRadius = 30,
                ShadowDepth = 0,
                Opacity = 0.5,
            },
        };
        // Cycle keeps Tab moving among the card's buttons instead of leaving for the app behind.
        KeyboardNavigation.SetTabNavigation(_card, KeyboardNavigationMode.Cycle);
        _canvas.Children.Add(_card);
    }

    /// <summary>
    /// Returns the application resource under key when it is a Brush. Otherwise, including when
    /// there is no Application, it returns a new brush of the fallback colour.
    /// </summary>
    private static Brush Paint(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    private static Button MakeButton(string text, string style)
    {
        Button b = new() { Content = text, FontSize = 12, Padding = new Thickness(Gap, 5, Gap, 5) };
        // The style is applied only when the key resolves to a Style. Otherwise the button keeps
        // its default look with the font and padding set here.
        if (Application.Current?.TryFindResource(style) is Style s) b.Style = s;
        return b;
    }

    // ---- lifecycle ----------------------------------------------------

    /// <summary>Show a step. <paramref name="resolve"/> runs again after layout
    /// settles, because pages build their controls lazily.</summary>
    public void Show(TourCard card, Func<IReadOnlyList<FrameworkElement>> resolve)
    {
        _label.Text = card.Label;
        _counter.Text = card.Counter;
        _title.Text = card.Title;
        _text.Text = card.Text;
        _back.IsEnabled = card.CanGoBack;
        // Back stays visible, though disabled, on a first card that is not the last. It is
        // collapsed only on a card that is last and cannot go back; for example, a one-card tour
        // has CanGoBack false and IsLast true.
        _back.Visibility = card.CanGoBack || !card.IsLast ? Visibility.Visible : Visibility.Collapsed;
        _next.Content = card.IsLast ? Lang.S("Done") : Lang.S("Next");
        _skip.Content = card.IsPageTour ? Lang.S("Close") : Lang.S("Skip tour");
        // On the last card of a full tour, Next already reads Done, so Skip is hidden. Page tours
        // keep it, labelled Close.
        _skip.Visibility = card.IsLast && !card.IsPageTour ? Visibility.Collapsed : Visibility.Visible;
        _resolve = resolve;
        _targets = [];

        // Only the first Show attaches the grid and subscribes handlers, then fades in from 0 over
        // 200 ms. Later calls while open reuse these, so handlers are never added twice.
        if (!IsOpen)
        {
            _host.Children.Add(_root);
            _window.PreviewKeyDown += OnKey;
            _window.PreviewTextInput += OnText;
            _window.SizeChanged += OnSizeChanged;
            _root.LayoutUpdated += OnLayoutUpdated;
            IsOpen = true;
            _root.Opacity = 0;
            _root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
        }

        // Restart the card transition on every move.
        _card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
            0.35, 1, TimeSpan.FromMilliseconds(180)));

        // Clearing the cache, together with force, makes the next Reposition redraw.
        _lastRect = null;
        _lastSize = default;

        // The first pass places the card with no cut-out at all, so it appears
        // center screen and the user sees the move happen.
        _pending = true;
        // Because _pending is set, this pass treats the target as null: the whole overlay is
        // dimmed, the ring is hidden and the card is centered.
        Reposition(force: true);

        // After layout has had a pass, resolve the real targets and move in.
        _window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // The check against the captured resolve drops this callback when Close or a newer
            // Show with another resolver has run since it was queued.
            if (!IsOpen || _resolve != resolve) return;
            _pending = false;
            // The order matters. Resolve first, then scroll the targets into view, then place
            // against the scrolled geometry, and last refocus Next, which may have lost focus
            // during the move.
            _targets = SafeResolve();
            ScrollIntoView();
            Reposition(force: true);
            FocusNext();
        }));

        // Next gets focus at once, so Enter works before the deferred pass runs.
        FocusNext();
    }

    public void Close()
    {
        // Calling Close again does nothing. A queued Show callback then sees IsOpen false and
        // returns.
        if (!IsOpen) return;
        IsOpen = false;
        _window.PreviewKeyDown -= OnKey;
        _window.PreviewTextInput -= OnText;
        _window.SizeChanged -= OnSizeChanged;
        _root.LayoutUpdated -= OnLayoutUpdated;
        // Passing null removes the fade animation before the grid leaves the host.
        _root.BeginAnimation(UIElement.OpacityProperty, null);
        _host.Children.Remove(_root);
        _resolve = null;
        _targets = [];
    }

    private List<FrameworkElement> SafeResolve()
    {
        // An exception from the resolver gives an empty list, and so does a null result, through
        // ToList throwing on null. A null resolver also gives an empty list. Any empty list is
        // drawn as no cut-out.
        try { return _resolve?.Invoke().ToList() ?? []; }
        catch { return []; }
    }

    private void FocusNext()
    {
        if (IsOpen) Keyboard.Focus(_next);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // While pending, the resolver is not run, so the card stays centered until the deferred
        // pass.
        if (!_pending) _targets = SafeResolve();   // geometry may have shifted
        Reposition(force: true);
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        // LayoutUpdated fires after every layout pass of the window, so this returns at once when
        // closed or pending.
        if (!IsOpen || _pending) return;

        // Tab switches and list refreshes change geometry without a resize,
        // and a target can be destroyed and rebuilt at the same size. Catch
        // both, and without hauling the user back up every time.
        if (_targets.Count > 0 &&
            _targets.Any(t => PresentationSource.FromVisual(t) is null || !t.IsVisible))
            _targets = SafeResolve();
        // Without force, the cache comparison stops a redraw when nothing changed. This includes
        // layout passes caused by Reposition's own updates.
        Reposition(force: false);
    }

    // ---- input (modal while open) -------------------------------------

    private bool Inside(DependencyObject? d)
    {
        // Walks up from the focused element until it reaches _root. Visuals use their visual
        // parent, falling back to the logical parent when there is none, and other elements use
        // the logical parent. A null element gives false.
        while (d is not null)
        {
            if (ReferenceEquals(d, _root)) return true;
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// Hooked as a window-level preview, so it runs before the focused control sees the key.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (!IsOpen) return;
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                SkipPressed?.Invoke();
                break;
            case Key.Enter:
            case Key.Right:
                // Enter on Skip or Back is that button's own.
                if (e.Key == Key.Enter && (Keyboard.FocusedElement == _skip || Keyboard.FocusedElement == _back)) break;
                e.Handled = true;
                NextPressed?.Invoke();
                break;
            case Key.Left:
                e.Handled = true;
                // Left is consumed even when Back is disabled, so it never reaches the app behind.
                if (_back.IsEnabled) BackPressed?.Invoke();
                break;
            // Alt and Alt-modified keys arrive as Key.System. Leaving them unhandled lets system
            // shortcuts work.
            case Key.System:
                break;
            default:
                // Keys pressed while focus is inside the card, such as Tab or Space, pass through
                // to its buttons. Any other key while focus is outside is swallowed, and focus
                // returns to Next.
                if (!Inside(Keyboard.FocusedElement as DependencyObject))
                {
                    e.Handled = true;
                    FocusNext();
                }
                break;
        }
    }

    private void OnText(object sender, TextCompositionEventArgs e)
    {
        // Text input arrives separately from key events, so it is blocked here too for any control
        // outside the overlay.
        if (IsOpen && !Inside(Keyboard.FocusedElement as DependencyObject))
            e.Handled = true;
    }

    // ---- geometry -----------------------------------------------------

    /// <summary>The nearest enclosing scroller, with its content area.</summary>
    private static (ScrollViewer Scroller, FrameworkElement Content)? ScrollOf(DependencyObject element)
    {
        // The walk starts at the element's visual parent. It returns the first ScrollViewer
        // together with its template's PART_ScrollContentPresenter, or the viewer itself when the
        // template has none. It returns null when there is no ScrollViewer ancestor.
        for (DependencyObject? d = VisualTreeHelper.GetParent(element); d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is ScrollViewer sv)
                return (sv, sv.Template?.FindName("PART_ScrollContentPresenter", sv) as FrameworkElement ?? sv);
        return null;
    }

    /// <summary>
    /// Elements with zero width or height are excluded as well as hidden ones.
    /// </summary>
    private static bool Usable(FrameworkElement t) =>
        t.IsVisible && t.ActualWidth > 0 && t.ActualHeight > 0 &&
        PresentationSource.FromVisual(t) is not null;   // detached but still "visible" throws inside TransformToVisual

    /// <summary>The targets' bounds in overlay space, each clipped to the
    /// content area of its nearest scroller.</summary>
    private Rect? TargetRect()
    {
        Rect? merged = null;
        Rect window = new(0, 0, _root.ActualWidth, _root.ActualHeight);
        foreach (FrameworkElement target in _targets)
        {
            if (!Usable(target)) continue;
            try
            {
                Rect r = target.TransformToVisual(_root)
                    .TransformBounds(new Rect(0, 0, target.ActualWidth, target.ActualHeight));

                (ScrollViewer Scroller, FrameworkElement Content)? s = ScrollOf(target);
                // If the target is scrolled fully out of view, the intersection is Rect.Empty, and
                // the check below drops it.
                if (s is { } sv && Usable(sv.Content))
                    r.Intersect(sv.Content.TransformToVisual(_root)
                        .TransformBounds(new Rect(0, 0, sv.Content.ActualWidth, sv.Content.ActualHeight)));

                // Slivers under 4 px, such as a target mostly scrolled away, are not highlighted.
                if (r.IsEmpty || r.Width < 4 || r.Height < 4) continue;
                merged = merged is null ? r : Rect.Union(merged.Value, r);
            }
            catch
            {
                // stale visual; skip
            }
        }
        if (merged is null) return null;

        Rect inflated = merged.Value;
        // For example, a merged rect at (100,50) of 200x30 becomes (94,44) of 212x42 and is then
        // clipped to the overlay. A result under 8 px on either side gives null, meaning no
        // cut-out.
        inflated.Inflate(Pad, Pad);
        inflated.Intersect(window);
        return inflated.IsEmpty || inflated.Width < 8 || inflated.Height < 8 ? null : inflated;
    }

    private Size CardSize()
    {
        // An infinite height yields the height the card's current text needs at its fixed width.
        // It is measured on every call, so text set by Show is included.
        _card.Measure(new Size(CardWidth, double.PositiveInfinity));
        return _card.DesiredSize;
    }

    /// <summary>Scroll just far enough that the step's target is on screen but
    /// still high enough to leave room for the card. Without this, a target
    /// below the fold has to leave the card floating center screen.</summary>
    private void ScrollIntoView()
    {
        // Only the scroller of the first usable target is scrolled. Targets in other scrollers are
        // left out of the span.
        FrameworkElement? target = _targets.FirstOrDefault(Usable);
        if (target is null) return;
        (ScrollViewer Scroller, FrameworkElement Content)? found = ScrollOf(target);
        if (found is not { } s) return;
        ScrollViewer scroller = s.Scroller;

        // A step can span one element or several in the same scroller; take
        // the whole span, not the first listed.
        FrameworkElement content = s.Content;
        if (!Usable(content)) return;

        try
        {
            Rect? span = null;
            foreach (FrameworkElement t in _targets.Where(Usable))
            {
                if (ScrollOf(t) is not { } other || other.Scroller != scroller) continue;
                // The span is in content coordinates. A negative Top means part of it is above the
                // visible area, and a Bottom past viewH means part is below.
                Rect r = t.TransformToVisual(content)
                    .TransformBounds(new Rect(0, 0, t.ActualWidth, t.ActualHeight));
                span = span is null ? r : Rect.Union(span.Value, r);
            }
            if (span is null) return;
            Rect covered = span.Value;

            double viewH = content.ActualHeight;
            bool overflow = covered.Top < 0 || covered.Bottom > viewH;

            // Where the target sits against the scroller's own viewport, whose
            // top edge moves with the scroll. Measuring against the overlay's
            // top instead is only right while that edge happens to be at zero,
            // and a card anchored near the top reads the buttons as off-screen.
            Rect viewport = content.TransformToVisual(_root)
                .TransformBounds(new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            Rect onScreen = new(viewport.Left + covered.Left, viewport.Top + covered.Top,
                covered.Width, covered.Height);
            onScreen.Inflate(Pad, Pad);
            Size card = CardSize();
            // No scroll happens when the whole span is visible and Place finds a side for the
            // card. A Shown of false means the card would sit centered, so the view is scrolled.
            if (!overflow && Place(onScreen, card, _root.ActualWidth, _root.ActualHeight).Shown) return;

            // Leave room above the span for the card when the span still fits
            // below it; otherwise keep only a small margin at the top.
            double wanted = Math.Max(24, card.Height + Gap + Edge + Pad - viewport.Top);
            double lead = covered.Height + wanted + Edge <= viewH ? wanted : 24;
            scroller.ScrollToVerticalOffset(Math.Max(0, scroller.VerticalOffset + covered.Top - lead));
        }
        catch
        {
            // visual tree mid-change; the next pass will do it
        }
    }

    // ---- placement ----------------------------------------------------

    private static (Point At, bool Shown) Place(Rect? target, Size card, double w, double h)
    {
        // Math.Max keeps the upper bound at least Edge when the card is wider or taller than the
        // overlay. Otherwise Math.Clamp would throw on a minimum above the maximum.
        double X(double x) => Math.Clamp(x, Edge, Math.Max(Edge, w - card.Width - Edge));
        double Y(double y) => Math.Clamp(y, Edge, Math.Max(Edge, h - card.Height - Edge));
        Point center = new(X((w - card.Width) / 2), Y((h - card.Height) / 2));
        // With no target, the card is centered and counts as shown.
        if (target is not { } t) return (center, true);

        (Point At, bool Fits)[] right = [(new Point(t.Right + Gap, Y(t.Top)), t.Right + Gap + card.Width <= w - Edge)];
        (Point At, bool Fits)[] left = [(new Point(t.Left - Gap - card.Width, Y(t.Top)), t.Left - Gap - card.Width >= Edge)];
        (Point At, bool Fits)[] below = [(new Point(X(t.Left), t.Bottom + Gap), t.Bottom + Gap + card.Height <= h - Edge)];
        (Point At, bool Fits)[] above = [(new Point(X(t.Left), t.Top - Gap - card.Height), t.Top - Gap - card.Height >= Edge)];

        // Wide panes read better from above or below; narrow controls, from
        // beside. Fall back to center when nothing fits.
        (Point At, bool Fits)[] first = t.Width < w * 0.4 ? [.. right, .. below, .. above, .. left] : [.. below, .. above, .. right, .. left];
        foreach ((Point at, bool fits) in first)
            if (fits) return (at, true);
        return (center, false);      // no room: sit in the middle, visibly wrong
    }

    private void Reposition(bool force)
    {
        if (!IsOpen) return;
        double w = _root.ActualWidth, h = _root.ActualHeight;
        // Before the first layout the size is zero, and a later LayoutUpdated or SizeChanged call
        // draws instead.
        if (w <= 0 || h <= 0) return;

        Rect? target = _pending ? null : TargetRect();
        Size card = CardSize();
        Size window = new(w, h);

        // Skip notifications that changed nothing.
        if (!force && target == _lastRect && window == _lastSize && card == _lastCard) return;
        _lastRect = target;
        _lastSize = window;
        _lastCard = card;

        Geometry full = new RectangleGeometry(new Rect(0, 0, w, h));
        if (target is { } t)
        {
            // The hole uses corner radius 10, matching the ring's CornerRadius, so the ring traces
            // the cut-out edge.
            _dim.Data = new CombinedGeometry(
                GeometryCombineMode.Exclude, full, new RectangleGeometry(t, 10, 10));
            _ring.Visibility = Visibility.Visible;
            _ring.Width = t.Width;
            _ring.Height = t.Height;
            Canvas.SetLeft(_ring, t.Left);
            Canvas.SetTop(_ring, t.Top);
        }
        else
        {
            _dim.Data = full;
            _ring.Visibility = Visibility.Collapsed;
        }

        // Shown is ignored here, so a card with no room on any side sits centered.
        Point at = Place(target, card, w, h).At;
        Canvas.SetLeft(_card, Math.Round(at.X));
        Canvas.SetTop(_card, Math.Round(at.Y));
    }
}
