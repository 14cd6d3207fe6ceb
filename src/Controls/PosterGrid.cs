/*
 * Lays out media posters as a list of rows, with as many columns as the control's width allows,
 * and raises ItemClicked with the item behind a clicked card. SetItems stores the list, rebuilds
 * the rows and scrolls to the top. Resizing rebuilds only when the column count changes, so the
 * scroll position is kept.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Iptv.Models;

namespace Iptv.Controls;

/// <summary>Poster grid laid out in rows that fit the available width.</summary>
public partial class PosterGrid : UserControl
{
    public event Action<MediaItem>? ItemClicked;

    /// <summary>One row of posters.</summary>
    public sealed class Row { public required List<MediaItem> Items { get; init; } }

    private int _columns;

    public PosterGrid()
    {
        InitializeComponent();

        // Re-layout when the control is resized
        SizeChanged += (_, _) => Rebuild(keepScroll: true);
    }

    public string EmptyMessage
    {
        get => EmptyText.Text;
        set => EmptyText.Text = value;
    }

    public void SetItems(IReadOnlyList<MediaItem> items)
    {
        _items = items;
        _columns = 0;
        Rebuild(keepScroll: false);
    }

    private IReadOnlyList<MediaItem> _items = Array.Empty<MediaItem>();

    private void Rebuild(bool keepScroll)
    {
        double w = ActualWidth;
        // ActualWidth is zero before the first layout, so 900 is used as a fallback width.
        if (w <= 0) w = 900;
        // For example, (900 - 14) / 170 = 5.2, which gives 5 columns; a width below 184 gives 1.
        int cols = Math.Max(1, (int)((w - 14) / CellWidth));
        if (cols == _columns && keepScroll) return;
        _columns = cols;

        // Ceiling division, so 12 items in 5 columns give (12 + 4) / 5 = 3 rows; no items give
        // none.
        var rows = new List<Row>((_items.Count + cols - 1) / cols);
        for (int i = 0; i < _items.Count; i += cols)
        {
            // The last row may be short: with 12 items at i = 10, end is 2.
            int end = Math.Min(cols, _items.Count - i);
            var row = new Row { Items = new List<MediaItem>(end) };
            for (int j = 0; j < end; j++) row.Items.Add(_items[i + j]);
            rows.Add(row);
        }

        Rows.ItemsSource = rows;
        EmptyPanel.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (!keepScroll) ScrollToTop();
    }

    private const double CellWidth = 170;

    public void ScrollToTop()
    {
        // The ScrollViewer named "Scroll" is looked up in the template; if it is not found,
        // nothing happens.
        if (Rows.Template?.FindName("Scroll", Rows) is ScrollViewer sv)
            sv.ScrollToTop();
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        // The event is raised only when the sender's DataContext is a MediaItem.
        if (sender is FrameworkElement { DataContext: MediaItem item })
            ItemClicked?.Invoke(item);
    }
}
