namespace SensorEvaluation.Themes
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// The colors of the chart series.
    /// </summary>
    public class CustomColor
    {
        /// <summary>
        /// Colors repeat every eight series, so GetColor(9) gives OrangeRed. The index must be
        /// non-negative, since % keeps the sign.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Colors.DodgerBlue, Colors.OrangeRed, Colors.LimeGreen, Colors.Gold,
            Colors.MediumOrchid, Colors.Turquoise, Colors.HotPink, Colors.Peru
        };

        public static CustomColor GetInstance { get; } = new CustomColor();

        /// <summary>
        /// The color of the index-th series.
        /// </summary>
        public Color GetColor(int index) => Palette[index % Palette.Length];

        /// <summary>
        /// The sensor's color, lighter for each further data descriptor of the sensor.
        /// </summary>
        public Color GetGradientColor(int sensor, int dataDescriptor)
        {
            var color = this.GetColor(sensor);
            // Each descriptor moves 20% toward white, capped at 80%: descriptor 2 gives 0.4.
            var lighter = Math.Min(dataDescriptor * 0.2, 0.8);
            return Color.FromRgb(Lighten(color.R, lighter), Lighten(color.G, lighter), Lighten(color.B, lighter));
        }

        /// <summary>
        /// Stays within 255 while lighter is at most 1, e.g. 100 + 155 × 0.4 = 162.
        /// </summary>
        private static byte Lighten(byte value, double lighter) => (byte)(value + ((255 - value) * lighter));
    }
}
