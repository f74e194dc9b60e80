/*
 * A labelled field prefilled with content and given the disabled style class, set beside a
 * CopyButton for that content.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Companion.UI.Component
{
    public class CopiableInput : GenericInput
    {
        public CopiableInput(string name, string content, int inputWidth) : base(name) 
        {
            m_input.Text = content;
            m_input.Classes.Add("disabled");
            m_input.MaxWidth = inputWidth;
            m_input.Width = inputWidth;

            // GetContent is read once here, so the button copies the text passed to the
            // constructor, not later edits.
            Children.Add(new StackPanel() 
            { 
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children = 
                { 
                    m_input, 
                    new CopyButton() 
                    { 
                        ContentToCopy = GetContent(), 
                        Margin = new Avalonia.Thickness(10, 0, 0, 0)
                    }
                }
            });
        }
    }
}
