/*
 * Base for labelled text fields: a vertical panel with a bold name label on top. The TextBox is
 * created here, but each subclass adds it in its own layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Companion.UI.Component
{
    public abstract class GenericInput : StackPanel
    {
        protected readonly TextBox m_input;

        protected GenericInput(string name)
        {
            Margin = new Thickness(10, 5, 10, 5);
            Orientation = Orientation.Vertical;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            m_input = new TextBox()
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1)
            };

            // Leaves the label as the first child, so whatever a subclass appends comes below it.
            Children.Clear();

            Children.Add(new TextBlock() 
            { 
                Classes = { "bold" },
                Text = name,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 2)
            });
        }

        public string GetContent()
        {
            // A null Text is returned as an empty string.
            var content = string.Empty;
            if (m_input.Text is not null)
                content = m_input.Text;    
            return content;
        }
    }
}
