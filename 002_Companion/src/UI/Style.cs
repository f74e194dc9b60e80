/*
 * Registers the app's global look in one pass: Load adds the Fluent theme and then appends style
 * rules for buttons, text boxes, text blocks and windows to Application.Styles. Each rule matches
 * controls by type, style class or pseudo-class. When two matching rules set the same property,
 * the one added later wins, so the order of the Add calls decides precedence. Base rules come
 * first, class variants after them, and pressed rules after hover rules.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Companion.UI;

/// <summary>
/// Defines the <see cref="Style" /> class.
/// </summary>
public static class Style
{
    #region Constants

    /// <summary>
    /// The leading colon makes Class match a state that Avalonia sets on hover and press, not a
    /// style class added by the app.
    /// </summary>
    private const string m_classHover = ":pointerover";
    private const string m_classPressed = ":pressed";
    /// <summary>
    /// This is the name of the content presenter inside the Fluent button template. Hover and
    /// pressed rules reach into the template and style this part, so the string must match the
    /// template's part name or those rules match nothing.
    /// </summary>
    private const string m_presenterTarget = "PART_ContentPresenter";

    #endregion


    #region Private methods

    /// <summary>
    /// Styles text boxes that carry the app-set class "disabled" as read-only fields. This is a
    /// plain style class, not the :disabled pseudo-class, and the rule itself forces IsReadOnly, so
    /// markup only needs to add the class.
    /// </summary>
    private static void LoadStyleTextBox(Application application)
    {
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.OfType<TextBox>().Class("disabled")
        )
        {
            Setters =
            {
                new Setter(TextBox.BorderBrushProperty, Resources.DarkGrey),
                new Setter(TextBox.BackgroundProperty, Resources.LighterGrey),
                new Setter(TextBox.IsReadOnlyProperty, true),
                new Setter(TextBox.FontFamilyProperty, Resources.Font),
            }
        });

        // The hover rule repeats every setter and only darkens the background from LighterGrey to
        // Grey. It is added after the plain rule, so its background wins when both match.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.OfType<TextBox>().Class("disabled").Class(m_classHover)
        )
        {
            Setters =
            {
                new Setter(TextBox.BorderBrushProperty, Resources.DarkGrey),
                new Setter(TextBox.BackgroundProperty, Resources.Grey),
                new Setter(TextBox.IsReadOnlyProperty, true),
                new Setter(TextBox.FontFamilyProperty, Resources.Font),
            }
        });

        // Gives the :focus pseudo-class the same result as hover, so a read-only box that has been
        // clicked into stays grey after the pointer leaves.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.OfType<TextBox>().Class("disabled").Class(":focus")
        )
        {
            Setters =
            {
                new Setter(TextBox.BorderBrushProperty, Resources.DarkGrey),
                new Setter(TextBox.BackgroundProperty, Resources.Grey),
                new Setter(TextBox.IsReadOnlyProperty, true),
                new Setter(TextBox.FontFamilyProperty, Resources.Font),
            }
        });
    }

    /// <summary>
    /// Builds the button palette as a base look plus the classes success, danger, tertiary,
    /// fg-danger and font-regular. Each colour class comes as a triple: a resting rule on the
    /// Button, then a hover rule, then a pressed rule on the template presenter.
    /// </summary>
    private static void LoadStyleButton(Application application)
    {
        // Is matches Button and any type derived from it, so the shared font, 40-unit height and
        // centred content reach subclasses too.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<Button>()
        )
        {
            Setters =
            {
                new Setter(Button.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Button.FontFamilyProperty, Resources.Font),
                new Setter(Button.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Button.HeightProperty, 40D),
                new Setter(Button.BorderThicknessProperty, new Thickness(1)),
                new Setter(Button.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Button.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Default colours are kept in a separate rule from layout. The class variants below are
        // added later, so they replace whichever of these three properties they set.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<Button>()
        )
        {
            Setters =
            {
                new Setter(Button.BorderBrushProperty, Brushes.Black),
                new Setter(Button.BackgroundProperty, Brushes.White),
                new Setter(Button.ForegroundProperty, Resources.DarkGrey)
            }
        });

        // The hover colour is set on the template's presenter rather than on the Button. The
        // Fluent theme's own hover rule targets that same part, and a setter on the Button would
        // not override it.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class(m_classHover)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.DarkGrey),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        // Pressed rules come after hover rules because a pressed button is also under the pointer.
        // Both rules match, and the later one supplies DarkerGrey.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class(m_classPressed)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.DarkerGrey),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        // For a button with class success, both this rule and the default colour rule match. This
        // one is added later, so the green border and fill win.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<Button>().Class("success")
        )
        {
            Setters =
            {
                new Setter(Button.BorderBrushProperty, Resources.Green),
                new Setter(Button.BackgroundProperty, Resources.Green),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        // While a success button is hovered, the generic hover rule (DarkGrey) also matches the
        // presenter. This later rule replaces it with DarkGreen, and the pressed rule below
        // likewise replaces it with DarkerGreen.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("success")
                .Class(m_classHover)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.DarkGreen),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("success")
                .Class(m_classPressed)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.DarkerGreen),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        // The danger class mirrors success with red shades and relies on the same ordering against
        // the generic rules.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<Button>().Class("danger")
        )
        {
            Setters =
            {
                new Setter(Button.BorderBrushProperty, Resources.Red),
                new Setter(Button.BackgroundProperty, Resources.Red),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("danger")
                .Class(m_classHover)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.DarkRed),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("danger")
                .Class(m_classPressed)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.DarkerRed),
                new Setter(Button.ForegroundProperty, Brushes.White)
            }
        });

        // Tertiary is a borderless, text-like button. A zero thickness hides the black border from
        // the default rule; that brush is still set, because this rule leaves BorderBrush alone.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<Button>().Class("tertiary")
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Brushes.Transparent),
                new Setter(Button.ForegroundProperty, Resources.Grey),
                new Setter(Button.BorderThicknessProperty, new Thickness(0))
            }
        });

        // Hovering shows a LighterGrey fill behind the text, and pressing shows LightGrey; the
        // text turns DarkGrey in both states.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("tertiary")
                .Class(m_classHover)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.LighterGrey),
                new Setter(Button.ForegroundProperty, Resources.DarkGrey)
            }
        });

        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("tertiary")
                .Class(m_classPressed)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.BackgroundProperty, Resources.LightGrey),
                new Setter(Button.ForegroundProperty, Resources.DarkGrey)
            }
        });

        // fg-danger only recolours text and is meant to combine with other classes. Its rules come
        // after every colour variant, so red wins the Foreground conflict at rest, on hover and
        // when pressed. Example: a button with classes "tertiary fg-danger" rests as transparent
        // with red text. On hover, the tertiary rule gives a LighterGrey presenter with DarkGrey
        // text, and then the later fg-danger hover rule turns the text red again.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<Button>().Class("fg-danger")
        )
        {
            Setters =
            {
                new Setter(Button.ForegroundProperty, Resources.Red)
            }
        });

        // This rule is needed because the generic hover rule sets the presenter's text to white.
        // Without it, a plain fg-danger button would show white text over a DarkGrey fill while
        // hovered.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("fg-danger")
                .Class(m_classHover)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.ForegroundProperty, Resources.Red)
            }
        });

        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector
                .Is<Button>()
                .Class("fg-danger")
                .Class(m_classPressed)
                .Template()
                .OfType<ContentPresenter>()
                .Name(m_presenterTarget)
        )
        {
            Setters =
            {
                new Setter(Button.ForegroundProperty, Resources.Red)
            }
        });

        // Overrides the SemiBold weight from the first base rule, and wins because it is added
        // after it.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<Button>().Class("font-regular")
        )
        {
            Setters =
            {
                new Setter(Button.FontWeightProperty, FontWeight.Regular)
            }
        });
    }

    /// <summary>
    /// Sets the app font at size 14 for all text blocks, then adds opt-in classes. The classes can
    /// be combined freely, since each one sets a different property.
    /// </summary>
    private static void LoadStyleTextBlock(Application application)
    {
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<TextBlock>()
        )
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resources.Font),
                new Setter(TextBlock.FontSizeProperty, 14D)
            }
        });

        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<TextBlock>().Class("italic")
        )
        {
            Setters =
            {
                new Setter(TextBlock.FontStyleProperty, FontStyle.Italic)
            }
        });

        // bold uses SemiBold, the same weight as buttons, not FontWeight.Bold.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<TextBlock>().Class("bold")
        )
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.Is<TextBlock>().Class("muted")
        )
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resources.Grey)
            }
        });

        // OfType matches TextBlock exactly, unlike Is in the rules above, so a type derived from
        // TextBlock picks up the other classes but not this one. Added after the base rule, so 22
        // replaces 14.
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.OfType<TextBlock>().Class("font-large")
        )
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 22D)
            }
        });
    }

    /// <summary>
    /// Windows opt in with the app-window class. Such windows open centred on screen, show the
    /// shared icon and have a size the user cannot change.
    /// </summary>
    private static void LoadStyleWindow(Application application)
    {
        application.Styles.Add(new Avalonia.Styling.Style(selector =>
            selector.OfType<Window>().Class("app-window")
        )
        {
            Setters =
            {
                new Setter(Window.WindowStartupLocationProperty, WindowStartupLocation.CenterScreen),
                new Setter(Window.IconProperty, Resources.IconApplication),
                new Setter(Window.CanResizeProperty, false)
            }
        });
    }

    #endregion


    #region Methods

    /// <summary>
    /// Loads the style.
    /// </summary>
    /// <param name="application"> The application. </param>
    public static void Load(Application application)
    {
        // The theme goes in first, so every rule added after it outranks the theme's rules for the
        // same property and state.
        application.Styles.Add(new FluentTheme());

        // The helpers style separate control types, so their order among themselves does not
        // change the result. Each helper only appends to Styles, so calling Load a second time
        // adds a duplicate set of rules.
        LoadStyleButton(application);
        LoadStyleTextBox(application);
        LoadStyleTextBlock(application);
        LoadStyleWindow(application);
    }

    #endregion
}
