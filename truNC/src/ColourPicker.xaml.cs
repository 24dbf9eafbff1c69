/*
 * Picks a colour with one slider per channel, starting from the caller's colour; the swatch and
 * the "#RRGGBB" text follow the sliders. OK closes with DialogResult true and Chosen set.
 */
using System.Windows;
using System.Windows.Media;
using truNC.Services;

namespace truNC
{
    /// <summary>The settings window's picker for a colour of its own.</summary>
    public partial class ColourPicker : Window
    {
        /// <summary>The colour the sliders give.</summary>
        public Color Chosen { get; private set; }

        public ColourPicker(Color colour)
        {
            InitializeComponent();
            Chosen = colour;
            RedSlider.Value = colour.R;
            GreenSlider.Value = colour.G;
            BlueSlider.Value = colour.B;
            Show(colour);
            SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        }

        /// <summary>The colour as "#RRGGBB", the form the settings keep colours in: red 255 is "#FF0000".</summary>
        public static string Hex(Color colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Chosen = Color.FromRgb((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
            Show(Chosen);
        }

        private void Show(Color colour)
        {
            Swatch.Background = new SolidColorBrush(colour);
            HexText.Text = Hex(colour);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
