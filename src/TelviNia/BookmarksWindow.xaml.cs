/*
 * Shows a window that lists either the pinned favourites in their stored order or, while the
 * search box holds text, up to 60 matches from BibleStore.Search. Render clears and rebuilds every
 * row, and it runs again after each pin, unpin, add, drop or keystroke. The host passes in three
 * delegates: one returns the open page's url and title, one opens a url, and one is called after
 * favourites change. To reorder, pressing a handle records _dragOrigin, a vertical move of 6 units
 * starts a WPF drag carrying the pin's id, DragOver highlights the row at _dropIndex, and Drop
 * passes the id and index to Favourites.Move. ShowOrFocus keeps one instance in a static field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelviNia;

/// <summary>
/// Bookmark + favourites manager.
///
///   · BOOKMARKS  — every page kept in BibleStore, searchable.
///   · FAVOURITES — the ones you pinned, shown in their saved order.
///
/// Drag a pinned item by its handle to move it; "+ THIS PAGE" pins the open URL.
/// </summary>
public partial class BookmarksWindow : Window
{
    /// <summary>
    /// DragOver and Drop refuse any payload that lacks this format key, so only drags started by
    /// HandleDrag are accepted.
    /// </summary>
    private const string DragFormat = "eldavan/fav";
    private readonly Func<(string url, string title)> _current;
    private readonly Action<string> _open;
    private readonly Action _changed;
    /// <summary>
    /// Pointer position relative to PinList where a handle was pressed. It is null when no drag is
    /// pending, and it is cleared when the drag starts or the button is released, so one press
    /// starts at most one drag.
    /// </summary>
    private Point? _dragOrigin;
    /// <summary>
    /// Row index that currently shows the gold drop cue, or -1 when no cue is shown.
    /// </summary>
    private int _dropIndex = -1;

    /// <summary>
    /// Set and read only by ShowOrFocus and CloseIfOpen. The Closed handler resets it to null.
    /// </summary>
    private static BookmarksWindow? _openWindow;

    public BookmarksWindow(Func<(string url, string title)> current, Action<string> open, Action changed)
    {
        InitializeComponent();
        _current = current;
        _open = open;
        _changed = changed;

        // DragLeave clears the cue so the gold border does not stay on a row once the cursor
        // leaves the list.
        PinList.AllowDrop = true;
        PinList.DragOver += List_DragOver;
        PinList.Drop += List_Drop;
        PinList.DragLeave += (_, _) => ClearCue();

        Render();
    }

    /// <summary>
    /// Singleton: a second Bookmarks click lifts and focuses the one already up
    /// rather than stacking copies. _openWindow is nulled on Closed.
    /// </summary>
    public static void ShowOrFocus(Window owner, Func<(string url, string title)> current, Action<string> open, Action changed)
    {
        if (_openWindow != null)
        {
            // The window is restored before Activate, and then Render redraws it, because
            // favourites may have changed since it was last drawn.
            if (_openWindow.WindowState == WindowState.Minimized) _openWindow.WindowState = WindowState.Normal;
            _openWindow.Activate();
            _openWindow.Render();
            return;
        }
        _openWindow = new BookmarksWindow(current, open, changed);
        if (owner != null) _openWindow.Owner = owner;
        _openWindow.Closed += (_, _) => _openWindow = null;
        _openWindow.Show();
    }

    /// <summary>
    /// Closes the window if one is up.
    /// </summary>
    public static void CloseIfOpen() => _openWindow?.Close();

    // ── Chrome ───────────────────────────────────────────────────────────

    private void Title_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // DragMove needs the left button held down. Any exception it throws is ignored.
        try { DragMove(); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Status(string text) => StatusText.Text = text;

    // ── Rendering ────────────────────────────────────────────────────────

    private void Render()
    {
        PinList.Children.Clear();
        // The text is trimmed, so a whitespace-only query counts as empty and the pinned view is
        // shown.
        var query = SearchBox.Text?.Trim() ?? "";
        SearchHint.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (query.Length > 0)
        {
            SectionText.Text = "SEARCH · " + query.ToUpperInvariant();
            var hits = BibleStore.Search(query, 60);
            if (hits.Count == 0)
            {
                PinList.Children.Add(Hint("no record matches that — add the URL instead"));
                Status("0 hits");
                return;
            }
            foreach (var (_, rec) in hits)
                PinList.Children.Add(SearchRow(rec));
            Status($"{hits.Count} hits");
            return;
        }

        var pins = Favourites.Ordered();
        Favourites.Prune(pins.Select(p => p.Id));
        // SubTitle is only set in the pinned view, so during a search it keeps the last pin count.
        SubTitle.Text = $"{pins.Count} pins";
        SectionText.Text = $"PINNED · {pins.Count} · drag to reorder";

        if (pins.Count == 0)
        {
            PinList.Children.Add(Hint("nothing pinned yet — press ★ on any page, or use + THIS PAGE"));
            Status("empty");
            return;
        }

        foreach (var pin in pins)
            PinList.Children.Add(PinRow(pin));
        Status($"{pins.Count} pins · order saved to data/state/favourites.json");
    }

    private TextBlock Hint(string text) => new()
    {
        Text = text, Foreground = (Brush)FindResource("Muted"),
        FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 10, 8, 6),
    };

    /// <summary>
    /// The row grid has an auto handle column, a star-sized body and an auto action column. Tag
    /// holds rec.Id, which List_Drop reads in search mode. A left click anywhere on the row opens
    /// the url.
    /// </summary>
    private Border Row(Bookmark rec, bool pinned)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // drag handle — only on pinned rows, where ordering is meaningful
        if (pinned) grid.Children.Add(Handle(rec));

        var body = Body(rec, pinned);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var actions = Actions(rec, pinned);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var row = new Border
        {
            Height = 40, Margin = new Thickness(0, 1, 0, 1), CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent, Child = grid, Tag = rec.Id,
            BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.Transparent, Cursor = Cursors.Hand,
        };
        row.MouseEnter += (_, _) => row.Background = (Brush)FindResource("Hover");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) => _open(rec.Url);
        return row;
    }

    private FrameworkElement Handle(Bookmark rec)
    {
        var h = new TextBlock
        {
            Text = "⋮", FontSize = 15, Foreground = (Brush)FindResource("Muted"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0),
            Cursor = Cursors.SizeNS, ToolTip = "Drag to reorder",
        };
        // Preview events let the handle see the press and move before the row does. The position
        // is taken against PinList, as in HandleDrag, so both Y values share one coordinate space.
        h.PreviewMouseLeftButtonDown += (_, e) => _dragOrigin = e.GetPosition(PinList);
        h.PreviewMouseMove += (_, e) => HandleDrag(e, rec.Id);
        return h;
    }

    private FrameworkElement Body(Bookmark rec, bool pinned)
    {
        var title = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(rec.Title) ? rec.Url : rec.Title,
            Foreground = (Brush)FindResource("Text"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var meta = new TextBlock
        {
            Text = Bookmark.DomainOf(rec.Url) + "  ·  " + rec.Folder + (pinned ? "  ·  pinned" : ""),
            Foreground = (Brush)FindResource("Muted"), FontSize = 9.5,
            FontFamily = (FontFamily)FindResource("MonoFont"), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0) };
        stack.Children.Add(title);
        stack.Children.Add(meta);
        return stack;
    }

    private FrameworkElement Actions(Bookmark rec, bool pinned)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Unpinned rows get a + PIN button and pinned rows get OPEN.
        if (!pinned)
        {
            var pin = new Button { Content = "+ PIN", Style = (Style)FindResource("TextButton"), Foreground = (Brush)FindResource("Gold") };
            pin.Click += (_, _) => Pin(rec);
            stack.Children.Add(pin);
        }
        else
        {
            var open = new Button { Content = "OPEN", Style = (Style)FindResource("TextButton") };
            open.Click += (_, _) => _open(rec.Url);
            stack.Children.Add(open);
        }

        var remove = new Button
        {
            Content = "✕", FontSize = 10, Width = 22, Height = 22, Style = (Style)FindResource("ChromeButton"),
            ToolTip = pinned ? "Unpin" : "Open", Foreground = (Brush)FindResource("Muted"),
        };
        // On pinned rows ✕ unpins. On other rows it opens the url, which matches its tooltip.
        remove.Click += (_, _) => { if (pinned) Unpin(rec); else _open(rec.Url); };
        stack.Children.Add(remove);
        return stack;
    }

    private Border PinRow(Bookmark pin) => Row(pin, pinned: true);
    /// <summary>
    /// A search hit counts as pinned when its Tags contain "fav", so it gets the handle and the
    /// unpin action.
    /// </summary>
    private Border SearchRow(Bookmark rec) => Row(rec, rec.Tags.Contains("fav"));

    // ── Dragging (pinned rows only) ──────────────────────────────────────

    private void HandleDrag(MouseEventArgs e, string id)
    {
        // Releasing the button cancels a pending drag.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragOrigin = null; return; }
        if (!_dragOrigin.HasValue) return;
        var here = e.GetPosition(PinList);
        // Only vertical travel counts. With a press at Y=100, a move to Y=104 does nothing and a
        // move to Y=106 starts the drag.
        if (Math.Abs(here.Y - _dragOrigin.Value.Y) < 6) return;

        // The origin is cleared before DoDragDrop, which returns only when the drag ends. ClearCue
        // then removes any highlight whether the drag dropped or was cancelled.
        _dragOrigin = null;
        DragDrop.DoDragDrop(PinList, new DataObject(DragFormat, id), DragDropEffects.Move);
        ClearCue();
    }

    /// <summary>
    /// Walks the children from top to bottom and returns the first one whose bottom edge lies below
    /// the point. Rows are 40 high with 1-unit margins, so tops fall at 1, 43 and 85, and Y=90
    /// gives index 2. A point past the last row gives the last index, and an empty list gives 0.
    /// </summary>
    private int InsertIndex(Point p)
    {
        for (int i = 0; i < PinList.Children.Count; i++)
        {
            if (PinList.Children[i] is not FrameworkElement el) continue;
            var top = el.TranslatePoint(new Point(0, 0), PinList).Y;
            if (p.Y < top + el.ActualHeight) return i;
        }
        return Math.Max(0, PinList.Children.Count - 1);
    }

    private void List_DragOver(object sender, DragEventArgs e)
    {
        // A drag in a foreign format is marked None, so the list shows no drop cursor.
        if (!e.Data.GetDataPresent(DragFormat)) { e.Effects = DragDropEffects.None; e.Handled = true; return; }
        _dropIndex = InsertIndex(e.GetPosition(PinList));
        for (int i = 0; i < PinList.Children.Count; i++)
        {
            // Only Border rows get the cue. Hint TextBlocks are skipped but still count toward the
            // index.
            if (PinList.Children[i] is not Border b) continue;
            var on = i == _dropIndex;
            b.BorderBrush = on ? (Brush)FindResource("Gold") : Brushes.Transparent;
            b.BorderThickness = on ? new Thickness(2, 1, 1, 1) : new Thickness(0, 0, 0, 1);
        }
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void List_Drop(object sender, DragEventArgs e)
    {
        ClearCue();
        if (!e.Data.GetDataPresent(DragFormat)) return;
        // The payload must be a non-blank string id, or the drop is ignored.
        if (!(e.Data.GetData(DragFormat) is string id) || string.IsNullOrWhiteSpace(id)) return;
        var at = InsertIndex(e.GetPosition(PinList));
        // in a search the rows are hits: the pin lands where the pinned hit under the cursor stands among the pins
        if (SearchBox.Text?.Trim().Length > 0)
            at = PinList.Children[at] is Border { Tag: string hit } ? Favourites.Ordered().FindIndex(p => p.Id == hit) : -1;
        // at stays -1 when the row under the cursor is not a pinned hit, so no move happens, yet
        // the host is still notified and the list is redrawn. In the pinned view the row index
        // matches the pin's position because Render adds rows in Favourites.Ordered() order.
        if (at >= 0) Favourites.Move(id, at);
        _changed?.Invoke();
        Render();
        Status("reordered");
        e.Handled = true;
    }

    private void ClearCue()
    {
        // Resets every Border to the default border that Row gives it.
        _dropIndex = -1;
        foreach (var child in PinList.Children)
            if (child is Border b) { b.BorderBrush = Brushes.Transparent; b.BorderThickness = new Thickness(0, 0, 0, 1); }
    }

    // ── State changes ────────────────────────────────────────────────────

    private void Pin(Bookmark rec)
    {
        // Pin and Unpin differ only in the flag they pass to SetFavourite. Each then notifies the
        // host, redraws and reports.
        BibleStore.SetFavourite(rec.Url, rec.Title, true);
        _changed?.Invoke();
        Render();
        Status("pinned ★ " + rec.Title);
    }

    private void Unpin(Bookmark rec)
    {
        BibleStore.SetFavourite(rec.Url, rec.Title, false);
        _changed?.Invoke();
        Render();
        Status("unpinned · " + rec.Title);
    }

    private void AddCurrent_Click(object sender, RoutedEventArgs e)
    {
        // A missing delegate falls back to an empty url, which gives "no page is open".
        var page = _current?.Invoke() ?? ("", "");
        if (string.IsNullOrWhiteSpace(page.url)) { Status("no page is open"); return; }
        BibleStore.SetFavourite(page.url, page.title, true);
        _changed?.Invoke();
        Render();
        Status("pinned ★ " + page.title);
    }

    private void AddClipboard_Click(object sender, RoutedEventArgs e)
    {
        string text = "";
        // Clipboard calls can throw when the clipboard is busy. The exception is ignored and text
        // stays empty.
        try { if (Clipboard.ContainsText()) text = Clipboard.GetText() ?? ""; } catch { }
        text = text.Trim();
        // The text must contain a dot, so "example.org/page" passes and "hello" is rejected.
        if (text.Length == 0 || !text.Contains('.')) { Status("clipboard has no link"); return; }
        var url = text.Contains("://") ? text : "https://" + text;
        // The url is passed as both the first and second argument to Add. The pin then takes its
        // title from the returned record.
        var added = BibleStore.Add(url, url, "", null, "", "human");
        BibleStore.SetFavourite(url, added.Record.Title, true);
        _changed?.Invoke();
        Render();
        Status("pinned ★ " + url);
    }

    private void OpenBible_Click(object sender, RoutedEventArgs e) => _open("http://127.0.0.1:9337/bible");
    /// <summary>
    /// Every keystroke triggers a full re-render, which re-runs the search.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Render();
}
