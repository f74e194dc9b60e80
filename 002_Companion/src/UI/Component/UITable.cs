/*
 * A fixed-height scrolling table built from stack panels: a header row, a scroll area of rows and
 * an optional centred footer. The columnsWidth array sets both the column count and each cell's
 * width for the header and every row. AddRow returns the row panel that DeleteRow later takes
 * back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Companion.UI.Component
{
    public class UITable : StackPanel
    {
        private readonly StackPanel m_rows;
        /// <summary>
        /// Also fixes the column count of every row added later.
        /// </summary>
        private readonly double[] m_columnsWidth;
          
        public UITable(int height, string[] headers, double[] columnsWidth, Control? footer = null)
        {
            var labels = new StackPanel() { Orientation = Orientation.Horizontal, Height = 40 };
            // Headers and widths may differ in length. For example, widths [100, 200, 50] with
            // headers ["Name", "Value"] give a third column with an empty label, and headers
            // beyond the widths are ignored.
            for (int index = 0; index < columnsWidth.Length; ++index)
            {
                Control label;
                if (index < headers.Length)
                {
                    label = new TextBlock() 
                    { 
                        Classes = { "bold" },
                        Text = headers[index],
                        HorizontalAlignment = HorizontalAlignment.Left, 
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
                else
                {
                    label = new TextBlock();
                }

                // Each cell sits in a border that draws only a bottom line and is fixed to its
                // column's width.
                labels.Children.Add(new Border()
                {
                    BorderBrush = UI.Resources.LightGrey,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = label,
                    Background = Brushes.Transparent,
                    Width = columnsWidth[index],
                    VerticalAlignment = VerticalAlignment.Stretch
                });
            }

            Orientation = Orientation.Vertical;
            HorizontalAlignment = HorizontalAlignment.Center;
            Children.Add(labels);
            m_rows = new StackPanel() { Orientation = Orientation.Vertical };
            m_columnsWidth = columnsWidth;
            // Height and MaxHeight both equal height, so the row area keeps that size and scrolls
            // once the rows exceed it.
            Children.Add(new ScrollViewer()
            { 
                Content = m_rows, 
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, 
                Height = height, 
                MaxHeight = height 
            });

            if (footer is not null)
            {
                Children.Add(new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    { 
                        footer 
                    }
                });
            }
        }
        public StackPanel AddRow(params Control[] columns)
        {
            var row = new StackPanel() { Orientation = Orientation.Horizontal, Height = 50 };
            // Follows the header rule: missing cells become empty TextBlocks, and controls beyond
            // the column count are not added.
            for (int index = 0; index < m_columnsWidth.Length; ++index)
            {
                Control cell;
                if (index < columns.Length)
                {
                    cell = columns[index];
                }
                else
                {
                    cell = new TextBlock();
                }

                row.Children.Add(new Border()
                    {
                        BorderBrush = UI.Resources.LightGrey,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Child = cell,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Background = Brushes.Transparent,
                        Width = m_columnsWidth[index]
                    });
            }

            m_rows.Children.Add(row);
            // The returned panel is the handle that DeleteRow expects.
            return row;
        }

        public void DeleteRow(StackPanel row)
        {
            // A panel that is not among the rows is left alone.
            m_rows.Children.Remove(row);
        }

        public bool IsEmpty()
        {
            // Counts only data rows; the header row is not part of m_rows.
            return m_rows.Children.Count == 0;
        }
    }
}
