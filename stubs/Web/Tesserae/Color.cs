// Stands in for Tesserae's colour helpers (Color, HSLColor): parse and print CSS colours; CSS variables stay unevaluated.
using System;
using System.Globalization;

namespace Tesserae
{
    public class Color
    {
        private Color(byte a, byte r, byte g, byte b)
        {
            A = a; R = r; G = g; B = b;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color(a, r, g, b);

        public static Color FromArgb(byte r, byte g, byte b) => new Color(255, r, g, b);

        /// <summary>Reads "#rgb", "#rrggbb", "#rrggbbaa" or "rgb(r, g, b)"; anything else gives black.</summary>
        public static Color FromString(string css)
        {
            css = (css ?? "").Trim();
            if (css.StartsWith("#"))
            {
                var hex = css.Substring(1);
                if (hex.Length == 3) hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
                if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
                {
                    byte Part(int i) => byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    return new Color(hex.Length == 8 ? Part(6) : (byte)255, Part(0), Part(2), Part(4));
                }
            }
            else if (css.StartsWith("rgb"))
            {
                var parts = css.Split(new[] { '(', ',', ')' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && byte.TryParse(parts[1].Trim(), out var r) && byte.TryParse(parts[2].Trim(), out var g) && byte.TryParse(parts[3].Trim(), out var b))
                {
                    return new Color(255, r, g, b);
                }
            }
            return new Color(255, 0, 0, 0);
        }

        /// <summary>The value of a CSS variable; there is no style sheet here, so the expression is returned as written.</summary>
        public static string EvalVar(string cssVariable) => cssVariable;

        public string ToHex() => "#" + R.ToString("x2") + G.ToString("x2") + B.ToString("x2") + (A == 255 ? "" : A.ToString("x2"));

        public override string ToString() => ToHex();
    }

    public class HSLColor
    {
        private static readonly Random Rng = new Random();

        private HSLColor(double hue, double saturation, double lightness)
        {
            Hue = hue; Saturation = saturation; Lightness = lightness;
        }

        public double Hue { get; }
        public double Saturation { get; }
        public double Lightness { get; }

        public static HSLColor Random() => new HSLColor(Rng.Next(360), 0.65, 0.45);

        public string ToHex()
        {
            var c = (1 - Math.Abs(2 * Lightness - 1)) * Saturation;
            var x = c * (1 - Math.Abs(Hue / 60 % 2 - 1));
            var m = Lightness - c / 2;
            var (r, g, b) = Hue < 60 ? (c, x, 0.0) : Hue < 120 ? (x, c, 0.0) : Hue < 180 ? (0.0, c, x) : Hue < 240 ? (0.0, x, c) : Hue < 300 ? (x, 0.0, c) : (c, 0.0, x);
            byte B(double v) => (byte)Math.Round((v + m) * 255);
            return Color.FromArgb(B(r), B(g), B(b)).ToHex();
        }
    }
}
