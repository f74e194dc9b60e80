/*
 * A button showing an icon path and a text label side by side. Both parts stay in protected fields
 * so derived buttons can restyle them.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;

namespace Companion.UI.Component
{
    public class IconButton : Button
    {
        /// <summary>
        /// These are kept as fields rather than looked up in the panel, so subclasses can change
        /// the label text and the icon's fill or visibility later.
        /// </summary>
        protected readonly TextBlock m_content;
        protected readonly Path m_icon;

        public IconButton(Path icon, string content)
        {
            m_icon = icon;

            m_content = new TextBlock()
            {
                Text   = content,
                Margin = new Avalonia.Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var panel = new StackPanel()
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Children = 
                { 
                    m_icon,
                    m_content
                },
            };

            Content = panel;   
        }
    }
}
