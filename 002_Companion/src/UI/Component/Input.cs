/*
 * A plain labelled text field whose border darkens while the pointer is over the box and goes back
 * to light grey when it leaves.
 */
using Avalonia;
using Avalonia.Input;

namespace Companion.UI.Component
{
    public class Input : GenericInput
    {
        public Input(string name) : base(name) 
        {
            m_input.BorderBrush = UI.Resources.LightGrey;
            m_input.PointerEntered += (_, _) => m_input.BorderBrush = UI.Resources.DarkGrey;
            m_input.PointerExited += (_, _) => m_input.BorderBrush = UI.Resources.LightGrey;

            Children.Add(m_input);
        }
    }
}
