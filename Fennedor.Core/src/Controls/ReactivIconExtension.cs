using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Resources;
using Fennedor.Controls;

namespace Fennedor.Controls
{
    /// <summary>
    /// XAML markup extension that returns a new ReactivIcon. The constructor overloads let markup
    /// pass the kind, or the kind and a size, as positional arguments.
    /// </summary>
    [MarkupExtensionReturnType(typeof(ReactivIcon))]
    public class ReactivIconExtension : MarkupExtension
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ReactivIconExtension" /> class.
        /// </summary>
        public ReactivIconExtension()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReactivIconExtension" /> class.
        /// </summary>
        /// <param name="kind">The kind.</param>
        public ReactivIconExtension(ReactivIconKind kind)
        {
            Kind = kind;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReactivIconExtension" /> class.
        /// </summary>
        /// <param name="kind">The kind.</param>
        /// <param name="size">The size.</param>
        public ReactivIconExtension(ReactivIconKind kind, double size)
        {
            Kind = kind;
            Size = size;
        }

        /// <summary>
        ///     Gets or sets the kind.
        /// </summary>
        /// <value>
        ///     The kind.
        /// </value>
         [ConstructorArgument("kind")]
        public ReactivIconKind Kind { get; set; }
        
        /// <summary>
        ///     Gets or sets the size.
        /// </summary>
        /// <value>
        ///     The size.
        /// </value>
        [ConstructorArgument("size")]
        public double? Size { get; set; }

        /// <inheritdoc />
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // A new icon is built on every call, so each use in markup gets its own element rather
            // than a shared one.
            var icon = new ReactivIcon { Kind = Kind };
            // Size is nullable so that leaving it unset keeps the icon's own Height and Width. A
            // value sets both, which makes the icon square.
            if (Size.HasValue)
            {
                icon.Height = Size.Value;
                icon.Width = Size.Value;
            }
            return icon;
        }
    }
}
