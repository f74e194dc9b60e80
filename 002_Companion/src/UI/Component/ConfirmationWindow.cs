/*
 * A yes/no window: the message is rendered through FormattedString markup inside a scrolling area,
 * and each button closes the window with true or false as its result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Companion.UI.Component
{
    public class ConfirmationWindow : Window
    {
        public ConfirmationWindow(string title, string message)
        {
            Title = title;
            Width = 400.0;
            MaxHeight = 300.0;
            // The width is fixed at 400 while the height follows the content, up to the 300 set by
            // MaxHeight.
            SizeToContent = SizeToContent.Height;
            Classes.Add("app-window");
            // The message may carry the bracket markup understood by FormattedString, so a word
            // can be shown bold, italic or coloured.
            var text = new FormattedString(message)
            {
                Margin = new Avalonia.Thickness(10),
                TextWrapping = TextWrapping.Wrap
            };
            var yesButton = new Button()
            {
                Classes = { "success" },
                Content = "Yes",
                Margin = new Avalonia.Thickness(10),
                Width = 80
            };
            var noButton = new Button()
            {
                Classes = { "danger" },
                Content = "No",
                Margin = new Avalonia.Thickness(10),
                Width = 80
            };
            var buttons = new StackPanel()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Children = 
                { 
                    yesButton,
                    noButton
                },
                Margin = new Avalonia.Thickness(10),
            };
            yesButton.Click += OnYes;
            noButton.Click += OnNo;
            Content = new StackPanel()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                Children = 
                {
                    new ScrollViewer()
                    {
                        // Capped at 180 high, so a long message scrolls here instead of pushing
                        // the window past its own height cap.
                        Content = text,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        MaxHeight = 180.0
                    },
                    new Border() { Height = 10.0 },
                    new DockPanel() 
                    { 
                        LastChildFill = true,
                        Background = UI.Resources.AlmostWhite,
                        Children = 
                        { 
                           buttons
                        }
                    }
                },
                Orientation = Avalonia.Layout.Orientation.Vertical,
            };
        }

        private void OnYes(object? sender, RoutedEventArgs arguments)
        {
            // Passes true as the dialog result, which a ShowDialog call on this window returns to
            // its caller.
            Close(true);
        }

        private void OnNo(object? sender, RoutedEventArgs arguments)
        {
            // Passes false as the dialog result, the counterpart of OnYes.
            Close(false);
        }
    }
}
