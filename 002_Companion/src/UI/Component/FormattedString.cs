/*
 * Turns a string with bracket tags into Avalonia inlines. [b], [i] and [color=value] wrap the text
 * up to their matching closing tag and can nest, while [br] inserts a line break. The constructor
 * walks the '[' and ']' pairs and emits the text between them as runs. The two parse helpers keep
 * a stack of open tags, each paired with the list it will be added back into. A matched closing
 * tag hands its collected children to the m_tags entry of that name to build a span.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Harmony.Grounds;

namespace Companion.UI.Component
{
    public class FormattedString : TextBlock
    {
        public FormattedString(string content)
        {
            var start = 0;
            var tagStart = content.IndexOf('[');

            var parsedInlines = new List<Inline>();
            var stack = new Stack<(string tagName, string? args, List<Inline> children)>();
            // currentElement is the list that receives new inlines: parsedInlines at top level, or
            // the child list of the innermost open tag.
            var currentElement = parsedInlines;

            while (tagStart >= 0)
            {
                var tagEnd = content.IndexOf(']', tagStart);
                // Searching from tagStart, a found ']' always lies after the '[', so failing this
                // test means no ']' follows.
                if (tagEnd > tagStart)
                {
                    // Example: in "a [b]bold[/b] c", "a " becomes a Run and "b" is pushed; "bold"
                    // goes into the new list, and [/b] wraps it in a bold Span added to
                    // parsedInlines before " c".
                    var tag = content.Substring(tagStart + 1, tagEnd - tagStart - 1).Trim();
                    var isClosingTag = tag.StartsWith('/');

                    if (tagStart > start)
                    {
                        currentElement.Add(new Run(content.Substring(start, tagStart - start)));
                    }

                    if (!isClosingTag)
                        ParseOpeningTag(tag, stack, ref currentElement);
                    else
                    {
                        tag = tag.Substring(1);
                        ParseClosingTag(tag, stack, ref currentElement);
                    }

                    start = tagEnd + 1;
                    tagStart = content.IndexOf('[', start);
                }
                else
                {
                    Logger.WRN("Mismatch of '[]' chars in the given string, unable to fully format it");
                    // Leaves the loop. The text from start on, including the stray '[', is
                    // appended below as plain text.
                    tagStart = -1;
                }
            }

            if (start < content.Length)
                currentElement.Add(new Run(content.Substring(start)));

            // A tag still open at the end closes there, so its text is kept
            while (stack.Count > 0)
                ParseClosingTag(stack.Peek().tagName, stack, ref currentElement);

            if (Inlines is not null)
            {
                foreach (Inline inline in parsedInlines)
                    Inlines.Add(inline);
            }
            else
            {
                // This will never happen by design of the library, but let's be safe
                Logger.WRN("Despite it shouldn't be the case by design of the library: the Inline block of a formatted string was null !");
                Text = content;
            }
        }

        private static void ParseOpeningTag(string tag, Stack<(string, string?, List<Inline>)> stack, ref List<Inline> currentElement)
        {
            // [br] stands alone: it adds a LineBreak and pushes nothing, so no [/br] is needed.
            if (tag == "br")
            {
                currentElement.Add(new LineBreak());
                return;
            }

            string? args = null;
            var splitIndex = tag.IndexOf('=');
            // Splits at the first '=': "color=#ff0000" gives tag "color" and args "#ff0000". An
            // '=' at index 0 is not split.
            if (splitIndex > 0)
            {
                args = tag.Substring(splitIndex + 1);
                tag = tag.Substring(0, splitIndex);
            }

            stack.Push((tag, args, currentElement));
            currentElement = new List<Inline>();
        }

        private static void ParseClosingTag(string tag, Stack<(string, string?, List<Inline>)> stack, ref List<Inline> currentElement)
        {
            // A closing tag acts only when it names the innermost open tag; otherwise it is
            // skipped and the following text stays in the current list.
            if (stack.Count > 0 && stack.Peek().Item1 == tag)
            {
                var (tagName, arguments, children) = stack.Pop();
                var closedChildren = currentElement;
                currentElement = children;

                // A tag name not in m_tags loses its formatting but keeps its children, which are
                // spliced flat into the parent list.
                if (m_tags.TryGetValue(tagName, out var applier))
                    currentElement.Add(applier(closedChildren, arguments));
                else
                    currentElement.AddRange(closedChildren);
            }
        }

        private static Inline ApplyBold(List<Inline> children, string? arguments)
        {
            var span = new Span() { FontWeight = FontWeight.Bold };
            foreach (var child in children)
                span.Inlines.Add(child);
            return span;
        }

        private static Inline ApplyItalic(List<Inline> children, string? arguments)
        {
            var span = new Span() { FontStyle = FontStyle.Italic };
            foreach (var child in children)
                span.Inlines.Add(child);
            return span;
        }

        private static Inline ApplyColor(List<Inline> children, string? arguments)
        {
            var parent = new Span();

            // brush stays null when no argument is given, when the hex value fails to parse, or
            // when the name is not in the palette. In those cases it is assigned as is.
            SolidColorBrush? brush = null;
            if (arguments is not null )
            {
                if (arguments.StartsWith('#'))
                {
                    try
                    {
                        var color = Color.Parse(arguments);
                        brush = new SolidColorBrush(color);
                    }
                    catch (Exception ex)
                    {
                        Logger.ERR($"Failure in parsing the formatted color [{arguments}] into a valid brush: {ex}");
                    }
                }
                else
                {
                    // Palette entries are functions, called here to produce the brush.
                    if (UI.Resources.Palette.TryGetValue(arguments, out var resource))
                    {
                        brush = resource();
                    }
                    else
                    {
                        Logger.WRN($"Unexpected color [{arguments}] will NOT apply any coloring to the formatted text");
                    }
                }
            }

            parent.Foreground = brush;
            foreach (var child in children)
                parent.Inlines.Add(child);

            return parent;
        }

        private static readonly Dictionary<string, Func<List<Inline>, string?, Inline>> m_tags = new()
        {
            { "b", ApplyBold },
            { "i", ApplyItalic },
            { "color", ApplyColor }
        };
    }
}
