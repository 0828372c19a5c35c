/*
 * Plain settable data for one step: a target UIElement, message text, and WPF placement with
 * offsets, defaulting to Bottom and zero.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Selmelia
{
    public class GuidedTourStep
    {
        public UIElement Target { get; set; }
        public string Message { get; set; }
        public PlacementMode Placement { get; set; } = PlacementMode.Bottom;
        public double HorizontalOffset { get; set; } = 0;
        public double VerticalOffset { get; set; } = 0;
    }
}
