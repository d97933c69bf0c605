/*
 * Plain reactive holder of an alignment type, icon kind, height and margin; every setter raises a
 * property-change notification only when the value differs, so bound views refresh.
 */
using ReactiveUI;
using System.Windows;
using Fennedor.Controls;
using Fennedor.Reactiv.Events;

namespace Fennedor.Reactiv.ViewModels
{
    public class PITCH_LayoutObj : ReactiveObject
    {
        private Fennedor.Reactiv.Events.SpeechAlignType alignType;
        private Fennedor.Controls.ReactivIconKind layoutIcon;
        private double height;
        private Thickness margin;

        public SpeechAlignType AlignType
        {
            get { return alignType; }
            set { this.RaiseAndSetIfChanged(ref alignType, value); }
        }
        public ReactivIconKind LayoutIcon
        {
            get { return layoutIcon; }
            set { this.RaiseAndSetIfChanged(ref layoutIcon, value); }
        }
        public double Height
        {
            get { return height; }
            set { this.RaiseAndSetIfChanged(ref height, value); }
        }
        /// <summary>
        /// Thickness is a value type, so changing one side means assigning a whole new Margin for
        /// the notification to fire.
        /// </summary>
        public Thickness Margin
        {
            get { return margin; }
            set { this.RaiseAndSetIfChanged(ref margin, value); }
        }
    }
}
