using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Common
{
    /// <summary>
    /// Structure represents an ARGB (alpha, red, green, blue) color.
    /// </summary>
    [Serializable]
    public struct LfColor : IEquatable<LfColor>
    {
        #region Member Variables

        /// <summary>
        /// Each channel is stored as a byte, so every value is held to 0-255 when the color is
        /// built.
        /// </summary>
        private byte a;
        private byte r;
        private byte g;
        private byte b;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the current color without alpha channel.
        /// </summary>
        public LfColor BaseColor => new LfColor(255, r, g, b);

        /// <summary>
        /// Gets the alpha (transparency) ARGB component.
        /// </summary>
        public byte A => a;

        /// <summary>
        /// Gets the red ARGB component.
        /// </summary>
        public byte R => r;

        /// <summary>
        /// Gets the green ARGB component.
        /// </summary>
        public byte G => g;

        /// <summary>
        /// Gets the blue ARGB component.
        /// </summary>
        public byte B => b;

        #endregion

        #region Constructors

        /// <summary>
        /// The constructor is private, so colors come only from the factory methods and the
        /// predefined fields.
        /// </summary>
        private LfColor(byte a, byte r, byte g, byte b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Creates LfColor from RGB triple.
        /// </summary>
        /// <param name="rgb">RGB color value.</param>
        /// <returns>A new LfColor structure.</returns>
        public static LfColor FromRgb(int rgb) =>
            new LfColor(255, (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));

        /// <summary>
        /// Creates LfColor from BGR triple.
        /// </summary>
        /// <param name="bgr">BGR color value.</param>
        /// <returns>A new LfColor structure.</returns>
        public static LfColor FromBgr(int bgr) =>
            new LfColor(255, (byte)(bgr & 0xFF), (byte)((bgr >> 8) & 0xFF), (byte)((bgr >> 16) & 0xFF));

        /// <summary>
        /// Creates LfColor from ARGB color value.
        /// </summary>
        /// <param name="argb">32-bit ARGB color value.</param>
        /// <returns>A new LfColor structure.</returns>
        public static LfColor FromArgb(int argb) =>
            new LfColor((byte)((argb >> 24) & 0xFF), (byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF));

        /// <summary>
        /// Creates LfColor using alpha and base color.
        /// </summary>
        /// <param name="alpha">Alpha channel value, accepted range 0-255.</param>
        /// <param name="baseColor">Base RGB color.</param>
        /// <returns>A new LfColor structure.</returns>
        public static LfColor FromArgb(int alpha, LfColor baseColor) =>
            FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);

        /// <summary>
        /// Creates LfColor from RGB values.
        /// </summary>
        /// <param name="red">Red component value.</param>
        /// <param name="green">Green component value.</param>
        /// <param name="blue">Blue component value.</param>
        /// <returns>A new LfColor structure.</returns>
        public static LfColor FromRgb(int red, int green, int blue) =>
            FromArgb(255, red, green, blue);

        /// <summary>
        /// Creates LfColor from ARGB values.
        /// </summary>
        /// <param name="alpha">Alpha component value.</param>
        /// <param name="red">Red component value.</param>
        /// <param name="green">Green component value.</param>
        /// <param name="blue">Blue component value.</param>
        /// <returns>A new LfColor structure.</returns>
        public static LfColor FromArgb(int alpha, int red, int green, int blue) =>
            new LfColor((byte)(alpha & 0xFF), (byte)(red & 0xFF), (byte)(green & 0xFF), (byte)(blue & 0xFF));

        /// <summary>
        /// Creates LfColor from ABGR color value.
        /// </summary>
        /// <param name="abgr">ABGR color value.</param>
        /// <returns>A new LfColor structure.</returns>
        public static LfColor FromAbgr(int abgr) =>
            new LfColor((byte)((abgr >> 24) & 0xFF), (byte)(abgr & 0xFF), (byte)((abgr >> 8) & 0xFF), (byte)((abgr >> 16) & 0xFF));

        #endregion

        #region Static Colors

        /// <summary>
        /// Gets the black predefined color.
        /// </summary>
        public static readonly LfColor BLACK = new LfColor(255, 0, 0, 0);

        /// <summary>
        /// Gets the white predefined color.
        /// </summary>
        public static readonly LfColor WHITE = new LfColor(255, 255, 255, 255);

        /// <summary>
        /// Gets the yellow predefined color.
        /// </summary>
        public static readonly LfColor YELLOW = new LfColor(255, 255, 255, 0);

        /// <summary>
        /// Gets the red predefined color.
        /// </summary>
        public static readonly LfColor RED = new LfColor(255, 255, 0, 0);

        /// <summary>
        /// Gets the blue predefined color.
        /// </summary>
        public static readonly LfColor BLUE = new LfColor(255, 0, 0, 255);

        /// <summary>
        /// Gets the green predefined color.
        /// </summary>
        public static readonly LfColor GREEN = new LfColor(255, 0, 255, 0);

        /// <summary>
        /// Gets the transparent (alpha value is 0) predefined color.
        /// </summary>
        public static readonly LfColor TRANSPARENT = new LfColor(0, 255, 255, 255);

        #endregion

        #region Methods

        /// <summary>
        /// Converts the color to 32-bit ARGB color.
        /// </summary>
        /// <returns>Color as ARGB value.</returns>
        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;

        /// <summary>
        /// Converts the color to 32-bit ABGR color.
        /// </summary>
        /// <returns>Color as ABGR value.</returns>
        public int ToAbgr() => (A << 24) | (B << 16) | (G << 8) | R;

        /// <summary>
        /// Converts the color to RGB triple.
        /// </summary>
        /// <returns>Color as RGB value.</returns>
        public int ToRgb() => (R << 16) | (G << 8) | B;

        /// <summary>
        /// Converts the color to BGR triple.
        /// </summary>
        /// <returns>Color as BGR value.</returns>
        public int ToBgr() => (B << 16) | (G << 8) | R;

        /// <summary>
        /// Gets the luminosity of the RGB component (A is ignored) of the color.
        /// </summary>
        /// <returns>Luminosity of RGB component in the range 0 - 1.</returns>
        public float GetLuma()
        {
            // https://en.wikipedia.org/wiki/Luma_(video)
            return (0.299f * this.R + 0.587f * this.G + 0.114f * this.B) / 255;
        }


        /// <summary>
        /// Gets the hue of the RGB component (A is ignored) of the color.
        /// </summary>
        /// <returns>Hue of RGB component, in the range 0 - 360.</returns>
        public float GetHue()
        {
            // https://en.wikipedia.org/wiki/HSL_and_HSV#Hue_and_chroma
            byte max = Math.Max(this.R, Math.Max(this.G, this.B));
            // Hue follows the usual sector formula, measured from whichever channel is largest.
            byte min = Math.Min(this.R, Math.Min(this.G, this.B));

            // A gray has no chroma, so the hue is reported as 0 and no division by zero can
            // happen.
            if (max == min)
            {
                return 0.0f;
            }
            else if (max == this.R)
            {
                // Only the red sector can come out negative, because G may be less than B. For
                // example, R=255, G=0, B=128 gives -30.1, which is wrapped to 329.9.
                float hue = (60f * ((float)(this.G - this.B) / (max - min))) % 360f;
                return hue < 0f ? hue + 360f : hue;
            }
            else if (max == this.G)
            {
                // The green sector always falls in 60-180. For example, R=0, G=255, B=0 gives 120.
                return (60f * ((float)(this.B - this.R) / (max - min))) + 120f;
            }
            else
            {
                // The blue sector always falls in 180-300. For example, R=0, G=0, B=255 gives 240.
                return (60f * ((float)(this.R - this.G) / (max - min))) + 240f;
            }
        }

        /// <summary>
        /// Gets the saturation of the RGB component (A is ignored) of the color.
        /// </summary>
        /// <returns>Saturation of RGB component, in the range 0 - 1</returns>
        public float GetSaturation()
        {
            // HSL saturation
            byte max = Math.Max(this.R, Math.Max(this.G, this.B));
            // This is HSL saturation, so it depends on lightness and differs from HSV saturation.
            byte min = Math.Min(this.R, Math.Min(this.G, this.B));

            // A gray returns 0 before l is used. This also prevents the division by zero that l=0
            // would otherwise cause.
            if (max == min)
                return 0.0f;

            // l is the HSL lightness in 0-1. For example, max=200 and min=100 give 300/510, about
            // 0.588.
            float l = ((float)max + (float)min) / (2f * 255);
            // Past half lightness the divisor uses 2-2l. For the values above that gives
            // 100/(255*0.824), about 0.476.
            if (l <= 0.5f)
                return ((float)max - (float)min) / (2f * 255 * l);
            else
                return ((float)max - (float)min) / (255 * (2f - 2f * l));
        }


        /// <summary>
        /// Gets the brightness of the RGB component (A is ignored) of the color.
        /// </summary>
        /// <returns>Brighteness of RGB component, in the range 0 - 1</returns>
        public float GetBrightness()
        {
            // Brightness here is HSL lightness, (max+min)/2 scaled to 0-1. It is not HSV value.
            byte max = Math.Max(this.R, Math.Max(this.G, this.B));
            byte min = Math.Min(this.R, Math.Min(this.G, this.B));

            return ((float)max + (float)min) / (2 * 255);
        }

        /// <summary>
        /// Comparison operator for LfColor structures.
        /// </summary>
        /// <param name="c1">Color value to compare.</param>
        /// <param name="c2">Color value to compare.</param>
        /// <returns>True if all ARGB components of two LfColors are the same, false otherwise.</returns>
        public static bool operator ==(LfColor c1, LfColor c2) =>
               c1.A == c2.A
            && c1.R == c2.R
            && c1.G == c2.G
            && c1.B == c2.B;


        /// <summary>
        /// Comparison (not-equals) operator.
        /// </summary>
        /// <param name="c1">Color value to compare.</param>
        /// <param name="c2">Color value to compare.</param>
        /// <returns>True if not all ARGB components of two LfColors are the same, false otherwise.</returns>
        public static bool operator !=(LfColor c1, LfColor c2) =>
            c1.A != c2.A || c1.R != c2.R || c1.G != c2.G || !(c1.B == c2.B);

        /// <summary>
        /// Tests whether or not the LfColor structure is equal to another LfColor structure.
        /// </summary>
        /// <param name="obj">Other LfColor structure.</param>
        /// <returns>True if the LfColor structures are equal, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            // Boxed values of other types, and null, compare unequal and never throw.
            if (!(obj is LfColor))
                return false;

            return this == (LfColor)obj;
        }

        /// <summary>
        /// Tests whether or not the LfColor structure is equal to another LfColor structure.
        /// </summary>
        /// <param name="other">Other LfColor structure.</param>
        /// <returns>True if the LfColor structures are equal, false otherwise.</returns>
        public bool Equals(LfColor other)
        {
            return this == other;
        }

        /// <summary>
        /// Gets the hash code for the current the LfColor structure.
        /// </summary>
        /// <returns>Hash code value.</returns>
        public override int GetHashCode()
        {
            // The packed ARGB value is unique for each color, so equal colors always hash the same
            // and distinct colors never collide.
            return ToArgb();
        }

        /// <summary>
        /// Converts an LfColor structure to a string.
        /// </summary>
        /// <returns>String value of the color.</returns>
        public override string ToString()
        {
            // Formats as eight uppercase hex digits in AARRGGBB order. For example, opaque red
            // gives "#FFFF0000".
            return string.Format(CultureInfo.InvariantCulture, "#{0:X08}", ToArgb());
        }

        #endregion
    }
}
