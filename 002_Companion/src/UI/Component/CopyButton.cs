/*
 * A fixed-width icon button that puts ContentToCopy on the window's clipboard when clicked. It
 * then replaces the icon with a confirmation label, and both reset once the pointer leaves.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Companion.UI.Component
{
    public class CopyButton : IconButton
    {
        /// <summary>
        /// When this is null, a click does nothing. The value is read at click time, not at
        /// construction.
        /// </summary>
        public string? ContentToCopy { get; set; }

        public CopyButton() : base(UI.Resources.IconCopy, "Copy")
        {
            Click += OnClick;
            PointerExited += OnExit;
            PointerEntered += OnEnter;
            Width = 100.0;
            MaxWidth = 100.0;
        }

        [Harmony.Grounds.Tools.AsyncVoidMethod]
        private async void OnClick(object? sender, RoutedEventArgs arguments)
        {
            var topLevel = TopLevel.GetTopLevel(this);

            if (topLevel?.Clipboard is var clip && clip != null && ContentToCopy != null) 
            {
                // The clipboard write is awaited before the icon and label change to the copied
                // state.
                await clip.SetTextAsync(ContentToCopy);
                m_icon.IsVisible = false;
                m_content.Text = "Copied !";
            }
        }

        private void OnEnter(object? sender, Avalonia.Input.PointerEventArgs arguments)
        {
            m_icon.Fill = Brushes.White;
        }

        private void OnExit(object? sender, RoutedEventArgs arguments)
        {
            // Restores the grey icon, its visibility and the original label, undoing both the
            // hover colour and the copied state.
            m_icon.Fill = UI.Resources.Grey;
            m_icon.IsVisible = true;
            m_content.Text = "Copy";
        }
    }
}
