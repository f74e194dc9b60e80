/*
 * Supplies the UI's shared visual resources: a font, a fixed set of named solid colours, a
 * name-to-colour lookup, two vector icons and the window icon. The colour and icon properties
 * build a new object on every read, so each caller can change or attach its result without
 * affecting other users. Palette holds factories for the same reason. The font and the palette
 * dictionary are each built once, on first access, through Lazy.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;

namespace Companion.UI
{
    public static class Resources
    {
        /// <summary>Global font</summary>
        public static FontFamily Font
        {
            get
            {
                return m_font.Value;
            }
        }

        /// <summary>
        /// Lazy's default thread-safe mode builds the FontFamily once, even when several threads
        /// read Font first at the same time.
        /// </summary>
        private static readonly Lazy<FontFamily> m_font = new Lazy<FontFamily>
        (
            () => new FontFamily("avares://SelbeZa/resources/OpenSans#Open Sans")
        );

        /// <summary>Colors</summary>
        public static SolidColorBrush LightGreen
        {
            get
            {
                // Each read parses the colour and returns a new brush, so two reads give different
                // objects with the same colour; every colour property below works the same way.
                return new SolidColorBrush(Color.Parse("#EBFFE0"));
            }
        }

        public static SolidColorBrush Green
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#6CB644"));
            }
        }

        public static SolidColorBrush DarkGreen
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#3A8611"));
            }
        }

        public static SolidColorBrush DarkerGreen
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#1F5900"));
            }
        }

        public static SolidColorBrush LightRed
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#FFC0BA"));
            }
        }

        public static SolidColorBrush Red
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#E03434"));
            }
        }

        public static SolidColorBrush DarkRed
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#A6000D"));
            }
        }

        public static SolidColorBrush DarkerRed
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#6B0009"));
            }
        }

        public static SolidColorBrush AlmostWhite
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#FAFAFA"));
            }
        }

        public static SolidColorBrush LighterGrey
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#F4F4F4"));
            }
        }

        public static SolidColorBrush LightGrey
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#CCCCCC"));
            }
        }

        public static SolidColorBrush Grey
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#7C7C7C"));
            }
        }

        public static SolidColorBrush DarkGrey
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#4A4A4A"));
            }
        }

        public static SolidColorBrush DarkerGrey
        {
            get
            {
                return new SolidColorBrush(Color.Parse("#373A3E"));
            }
        }

        /// <summary>
        /// Lookup by colour name: Palette["Red"]() returns a new brush equal to Red, and an unknown
        /// name throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public static Dictionary<string, Func<SolidColorBrush>> Palette
        {
            get
            {
                return m_palette.Value;
            }
        }

        private static readonly Lazy<Dictionary<string, Func<SolidColorBrush>>> m_palette = new Lazy<Dictionary<string, Func<SolidColorBrush>>>
        (
            () =>
            {
                // Each entry calls the property of the same name, so every invocation yields a new
                // brush; the keys use the default case-sensitive comparison.
                return new Dictionary<string, Func<SolidColorBrush>>
                {
                    ["LightGreen"]  = () => LightGreen,
                    ["Green"]       = () => Green,
                    ["DarkGreen"]   = () => DarkGreen,
                    ["DarkerGreen"] = () => DarkerGreen,
                    ["LightRed"]    = () => LightRed,
                    ["Red"]         = () => Red,
                    ["DarkRed"]     = () => DarkRed,
                    ["DarkerRed"]   = () => DarkerRed,
                    ["AlmostWhite"] = () => AlmostWhite,
                    ["LighterGrey"] = () => LighterGrey,
                    ["LightGrey"]   = () => LightGrey,
                    ["Grey"]        = () => Grey,
                    ["DarkGrey"]    = () => DarkGrey,
                    ["DarkerGrey"]  = () => DarkerGrey
                };
            }
        );

        /// <summary>Icons and graphical elements</summary>
        public static Avalonia.Controls.Shapes.Path IconCopy
        {
            get
            {
                // Fill reads Grey, so each icon gets its own brush at a fixed 24 by 24 size.
                return new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M5 5v16h12v2H5c-1.103 0-2-.897-2-2V5h2zm11.414-4L21 5.586V17c0 1.103-.897 2-2 2H9c-1.103 0-2-.897-2-2V3c0-1.102.897-2 2-2h7.414zM15 3H9v14h10.001L19 7h-4V3z"),
                    Fill = Grey,
                    Width = 24,
                    Height = 24
                };
            }
        }

        public static Avalonia.Controls.Shapes.Path IconDownload
        {
            get
            {
                // Unlike IconCopy, the fill is an inline colour rather than one of the named
                // properties.
                return new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("m17.707 10.707-1.414-1.414L13 12.586V2h-2v10.586L7.707 9.293l-1.414 1.414L12 16.414l5.707-5.707zM18 18v2H6v-2H4v2c0 1.103.897 2 2 2h12c1.103 0 2-.897 2-2v-2h-2z"),
                    Fill = new SolidColorBrush(Color.Parse("#757575")),
                    Width = 24,
                    Height = 24
                };
            }
        }

        public static WindowIcon IconApplication
        {
            // A new icon is loaded on every read; the using declaration closes the asset stream
            // when the getter returns, after WindowIcon has been built from it.
            get
            {
                using Stream stream = AssetLoader.Open(new Uri("avares://SelbeZa/resources/applicationIcon.ico"));
                return new WindowIcon(stream);
            }
        }
    }
}
