using System;

namespace TelveLio
{
    public delegate void SliderSelectedValueChangedHander(SliderSelectedValueChangedEventArgs e);

    /// <summary>
    /// The bound of a TextSlider before and after one change; null means no bound.
    /// </summary>
    public class SliderSelectedValueChangedEventArgs : EventArgs
    {
        public double? OldValue { get; set; }
        public double? NewValue { get; set; }
    }
}
