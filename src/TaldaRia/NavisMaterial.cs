/*
 * Holds a material name and a colour built from 0..1 RGB channels, with alpha set to 255 minus the
 * scaled transparency. An empty name falls back to the colour's name.
 */
using System.Drawing;

namespace TaldaRia
{
    public class NavisMaterial
    {
        public string Name { get; private set; }

        public Color Color { get; private set; }

        public NavisMaterial(string name, double r, double g, double b, double transparency)
        {
            Color = Color.FromArgb(255 - toIntColor(transparency), toIntColor(r), toIntColor(g), toIntColor(b));
            InitialName(name);
        }

        private int toIntColor(double v)
        {
            if (v < 0) return 0;
            // The test is written as !(v < 1), so NaN maps to 255 just as values of 1 or more do.
            // Example: transparency 0.25 gives 63.75, which rounds to 64, so alpha is 191.
            if (!(v < 1)) return 255;
            return (int) System.Math.Round(v*255);
        }

        public void InitialName(string name)
        {
            Name = name;
            if (string.IsNullOrEmpty(Name))
            {
                Name = Color.Name;
            }
        }
    }
}
