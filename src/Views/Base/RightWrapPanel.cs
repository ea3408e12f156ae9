using System.Windows;
using System.Windows.Controls;

namespace v2rayN.Base;

/// <summary>
/// Lays its children out left to right in rows aligned to the right, starting a new row when the next
/// child does not fit.
/// </summary>
public class RightWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(availableSize);
        }

        var rows = Rows(availableSize.Width);
        return new Size(rows.Select(r => r.Width).DefaultIfEmpty().Max(), rows.Sum(r => r.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var y = 0.0;
        foreach (var row in Rows(finalSize.Width))
        {
            var x = finalSize.Width - row.Width;
            for (var i = row.First; i < row.First + row.Count; i++)
            {
                var child = InternalChildren[i];
                child.Arrange(new Rect(x, y, child.DesiredSize.Width, row.Height));
                x += child.DesiredSize.Width;
            }
            y += row.Height;
        }
        return finalSize;
    }

    /// <summary>
    /// Splits the children, by their desired sizes, into rows no wider than <paramref name="width"/>; a child
    /// wider than that gets a row of its own.
    /// </summary>
    private List<(int First, int Count, double Width, double Height)> Rows(double width)
    {
        var rows = new List<(int First, int Count, double Width, double Height)>();
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var size = InternalChildren[i].DesiredSize;
            if (rows.Count == 0 || rows[^1].Width + size.Width > width)
            {
                rows.Add((i, 1, size.Width, size.Height));
            }
            else
            {
                var row = rows[^1];
                rows[^1] = (row.First, row.Count + 1, row.Width + size.Width, Math.Max(row.Height, size.Height));
            }
        }
        return rows;
    }
}
