/*
 * Dialog that reads a key name, passes it to SecretManager.Instance.CreateNewKey, and on success
 * replaces its whole content with copyable access and secret parts plus a Close button. The Close
 * button closes the window with the created key as the dialog result. Any failure leaves the form
 * in place and writes a message into the red text block. One flag, m_allowClose, is checked on
 * every close attempt. It starts true so Cancel works, turns false once the key is shown, and is
 * set back to true only by the Close button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using Companion.UI.Component;

using Harmony.Grounds;


using Orientation = Avalonia.Layout.Orientation;
using TextBlock = Avalonia.Controls.TextBlock;

namespace Companion.UI
{
    using ThemeResources = Resources;

    public class KeyCreationWindow : Window
    {
        /// <summary>
        /// Only OnCreate reads it, through GetContent, which may return null.
        /// </summary>
        private readonly Input m_keyNameInput;
        /// <summary>
        /// Starts with no text and is never cleared, so an older message stays until a later
        /// attempt replaces it or the content swap removes it.
        /// </summary>
        private readonly TextBlock m_errorMessage;
        /// <summary>
        /// When false, OnClosing cancels every close request, including the title bar and Close
        /// calls.
        /// </summary>
        private bool m_allowClose;


        public KeyCreationWindow()
        {
            Title = "Create new API key";
            // Width is fixed at 420 while height follows content up to 160.
            Width = 420; MaxHeight = 160; m_allowClose = true;
            SizeToContent = SizeToContent.Height;
            Classes.Add("app-window");

            Button createButton = new()
            {
                Classes = { "success" },
                Content = "Create API key",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(40f, 15f, 10, 0)
            }; createButton.Click += OnCreate;

            Button cancelButton = new()
            {
                Classes = { "tertiary" },
                Content = "Cancel",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 15f, 0, 0),
                Padding = new Thickness(10),
            }; cancelButton.Click += OnCancel;

            m_keyNameInput = new("Name")
            {
                Margin = new Thickness(40, 10, 40, 0)
            };
            
            m_errorMessage = new()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Brushes.Red,
                Margin = new Thickness(0, 0, 0, 5)
            };

            Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                Children =
                {
                    m_keyNameInput,
                    m_errorMessage,
                    new DockPanel
                    {
                        LastChildFill = true,
                        Background = ThemeResources.AlmostWhite,
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Margin = new Thickness(0,0,0,20),
                                Children = { createButton, cancelButton }
                            }
                        }
                    }
                }
            };

            

            // Every Close call, including the one in OnCancel, passes through OnClosing.
            Closing += OnClosing;
        }

        private void OnCreate(object? sender, RoutedEventArgs args)
        {
            string? userInput = m_keyNameInput.GetContent();

            // Only null and empty names are stopped here; a name made only of spaces reaches
            // CreateNewKey.
            if (userInput != null && userInput != string.Empty)
            {
                var result = SecretManager.Instance.CreateNewKey(userInput);

                if (result.Ok())
                {
                    // Shared inset for the Close button, the left edge of both hints and the right
                    // edge of the secret hint.
                    float inset = 25;


                    Button doneButton = new()
                    {
                        Classes = { "success" },
                        Content = "Close",
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(inset, 10, 0, 10),
                        Width = 120,
                        MaxWidth = 120
                    };

                    // The flag must be set before Close, or OnClosing would cancel this close too;
                    // result.Value becomes the dialog result.
                    doneButton.Click += (_, _) =>
                    {
                        m_allowClose = true;
                        Close(result.Value);
                    };

                    // Width is now sized to content as well, capped at 430 by 270, because the new
                    // layout replaces the fixed-width form.
                    MaxHeight = 270; MaxWidth = 430;
                    SizeToContent = SizeToContent.WidthAndHeight;
                    // From here every close attempt is cancelled until the Close button is
                    // clicked. The Cancel button disappears with the old content, so that button
                    // is the only exit.
                    m_allowClose = false;

                    // The name input, error text and Cancel button are all dropped here, so a
                    // second key cannot be requested from this window.
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new CopiableInput("Access Key", result.Value.AccessKey, 260)
                            {
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },

                            new TextBlock
                            {
                                Classes = { "italic", "muted" },
                                Text = "The key will still be visible afterward.",
                                FontSize = 12,
                                Margin = new Thickness(inset,0,0,0)
                            },

                            new CopiableInput("Secret key", result.Value.SecretKey, 260)
                            {
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },

                            new TextBlock
                            {
                                Classes = { "italic", "muted" },
                                Text = "Make sure you copy your new secret API key. You won't be able to see this token again.",
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(inset,0, inset, 0)
                            },

                            new DockPanel
                            {
                                Background = ThemeResources.AlmostWhite,
                                LastChildFill = true,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Children = { doneButton }
                                    }
                                }
                            }
                        }
                    };
                }
                else
                {
                    // Two known errors get their own text and return early. Any other error falls
                    // through to the generic message below.
                    if (result.Error == Error.AAERROR_NOT_INITIALIZED)
                    {
                        m_errorMessage.Text = "Critical issue with the secured keyring file.";
                        return;
                    }

                    if (result.Error == Error.AAERROR_ALREADY_EXIST)
                    {
                        m_errorMessage.Text = "Key with same name as the one given already exists.";
                        return;
                    }

                    m_errorMessage.Text = "Internal error while generating a new API key.";
                }
            }
            else
            {
                // Reached when GetContent gives null or an empty string; nothing is sent to
                // SecretManager.
                m_errorMessage.Text = "No key name provided.";
            }
        }

        /// <summary>
        /// Only reachable before a key is created, while m_allowClose is still true, so this Close
        /// goes through with no result.
        /// </summary>
        private void OnCancel(object? sender, RoutedEventArgs arguments)
        {
            Close();
        }

        /// <summary>
        /// Setting Cancel keeps the window open. The key view relies on this, because the secret
        /// cannot be shown again.
        /// </summary>
        private void OnClosing(object? sender, WindowClosingEventArgs arguments)
        {
            if (!m_allowClose)
                arguments.Cancel = true;
        }
    }
}
