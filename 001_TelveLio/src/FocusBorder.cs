/*
 * A content control whose template supplies a Border part named FocusBorder. That border shows
 * FocusBorderBrush while focus is on it or on an element inside it, and a transparent brush
 * otherwise. The static constructor registers the two dependency properties and points the default
 * style key at this type, so the theme style for FocusBorder is used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelveLio
{
    public class FocusBorder : ContentControl
    {
        #region DependencyProperties
        public static readonly DependencyProperty FocusBorderBrushProperty;
        public static readonly DependencyProperty FocusBorderThicknessProperty;
        #endregion

        #region Properties
        public Brush FocusBorderBrush
        {
            get { return (Brush)GetValue(FocusBorderBrushProperty); }
            set { SetValue(FocusBorderBrushProperty, value); }
        }
        public Thickness FocusBorderThickness
        {
            get { return (Thickness)GetValue(FocusBorderThicknessProperty); }
            set { SetValue(FocusBorderThicknessProperty, value); }
        }
        #endregion

        #region Constructor
        static FocusBorder()
        {
            // Both defaults are single shared instances: an empty SolidColorBrush and a zero
            // Thickness.
            FocusBorderBrushProperty = DependencyProperty.Register("FocusBorderBrush", typeof(Brush), typeof(FocusBorder), new UIPropertyMetadata(new SolidColorBrush()));
            FocusBorderThicknessProperty = DependencyProperty.Register("FocusBorderThickness", typeof(Thickness), typeof(FocusBorder), new UIPropertyMetadata(new Thickness()));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FocusBorder), new FrameworkPropertyMetadata(typeof(FocusBorder)));
        }
        private SolidColorBrush clearBrush;
        public FocusBorder()
        {
            clearBrush=new SolidColorBrush(Colors.Transparent);
        }
        #endregion

        #region Overrides
        /// <summary>
        /// The template must contain an element named FocusBorder of type Border, or the cast or
        /// the handler subscription throws. GotFocus and LostFocus bubble, so focus moving into
        /// content inside the border triggers them too. The brush is read at focus time, so a later
        /// FocusBorderBrush change shows on the next focus.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Get a reference to the template's FocusBorder control
            //    In order for this to work, the FocusBorderThickness propery must
            //    be bound to the FocusBorder control within the ControlTemplate XAML.
            
            // Add event handlers for GotFocus and LostFocus to control 
            //    visibility of the FocusBorder 
            ((Border)GetTemplateChild ("FocusBorder")).GotFocus +=
                new RoutedEventHandler((s, e) => ((Border)s).BorderBrush = FocusBorderBrush);

            ((Border)GetTemplateChild ("FocusBorder")).LostFocus +=
                new RoutedEventHandler((s, e) => ((Border)s).BorderBrush = clearBrush);
        }
        #endregion
    }
}
