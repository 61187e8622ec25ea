namespace DataTypes
{
    /// <summary>
    /// Colour conversions.
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// HSV to RGB with all values 0 to 255; the hue 0 to 255 spans the full circle (0 red, 85
        /// green, 170 blue). The result goes into rgb[0..2].
        /// </summary>
        public static void HsvToRgb(byte h, byte s, byte v, byte[] rgb)
        {
            if (s == 0)
            {
                rgb[0] = v; rgb[1] = v; rgb[2] = v;
                return;
            }

            int region = h / 43;
            int remainder = (h - region * 43) * 6;

            byte p = (byte)((v * (255 - s)) >> 8);
            byte q = (byte)((v * (255 - ((s * remainder) >> 8))) >> 8);
            byte t = (byte)((v * (255 - ((s * (255 - remainder)) >> 8))) >> 8);

            switch (region)
            {
                case 0: rgb[0] = v; rgb[1] = t; rgb[2] = p; break;
                case 1: rgb[0] = q; rgb[1] = v; rgb[2] = p; break;
                case 2: rgb[0] = p; rgb[1] = v; rgb[2] = t; break;
                case 3: rgb[0] = p; rgb[1] = q; rgb[2] = v; break;
                case 4: rgb[0] = t; rgb[1] = p; rgb[2] = v; break;
                default: rgb[0] = v; rgb[1] = p; rgb[2] = q; break;
            }
        }
    }
}
