/*
 * Holds a canvas text item's text and its typography as change-notifying properties that a view
 * can bind to.
 */
using System.Windows;
using System.Windows.Media;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>A text item on the canvas: the text and how TextItemView draws it.</summary>
    public class TextViewModel : MediaItemViewModel
    {
        /// <summary>
        /// Null until set.
        /// </summary>
        private string text;
        /// <summary>
        /// The defaults give black 24-unit Segoe UI, normal style and weight, left-aligned and
        /// wrapping.
        /// </summary>
        private FontFamily fontFamily = new FontFamily("Segoe UI");
        private double fontSize = 24;
        private FontStyle fontStyle = FontStyles.Normal;
        private FontWeight fontWeight = FontWeights.Normal;
        /// <summary>
        /// Brushes.Black is a shared frozen brush, so change the colour by assigning a new Brush
        /// rather than modifying this one.
        /// </summary>
        private Brush color = Brushes.Black;
        private TextAlignment textAlignment = TextAlignment.Left;
        private TextWrapping textWrapping = TextWrapping.Wrap;

        public string Text { get => text; set => this.RaiseAndSetIfChanged(ref text, value); }

        public FontFamily FontFamily { get => fontFamily; set => this.RaiseAndSetIfChanged(ref fontFamily, value); }

        /// <summary>
        /// In device-independent units of 1/96 inch, as WPF uses; no range check is made here.
        /// </summary>
        public double FontSize { get => fontSize; set => this.RaiseAndSetIfChanged(ref fontSize, value); }

        public FontStyle FontStyle { get => fontStyle; set => this.RaiseAndSetIfChanged(ref fontStyle, value); }

        public FontWeight FontWeight { get => fontWeight; set => this.RaiseAndSetIfChanged(ref fontWeight, value); }

        public Brush Color { get => color; set => this.RaiseAndSetIfChanged(ref color, value); }

        public TextAlignment TextAlignment { get => textAlignment; set => this.RaiseAndSetIfChanged(ref textAlignment, value); }

        public TextWrapping TextWrapping { get => textWrapping; set => this.RaiseAndSetIfChanged(ref textWrapping, value); }
    }
}
