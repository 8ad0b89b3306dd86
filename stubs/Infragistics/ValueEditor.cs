// Stand-in for the Infragistics WPF editor assembly, which no package registry here serves. It
// holds only what ControlHostEditor and its default template use, so the editor builds and runs
// standalone; it is not the real library, and there is no grid here to host an editor in a cell.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Infragistics
{
    /// <summary>
    /// Boxed values kept once, so metadata and setters do not box a new object each time.
    /// </summary>
    public static class KnownBoxes
    {
        public static readonly object FalseBox = false;
        public static readonly object TrueBox = true;
        public static readonly object HorizontalAlignmentStretchBox = HorizontalAlignment.Stretch;
        public static readonly object VerticalAlignmentStretchBox = VerticalAlignment.Stretch;
    }
}

namespace Infragistics.Windows.Editors
{
    /// <summary>
    /// Base of an editor that shows and edits one value, standalone or in a grid cell.
    /// </summary>
    public abstract class ValueEditor : Control
    {
        public static readonly DependencyProperty ValueTypeProperty = DependencyProperty.Register("ValueType", typeof(Type), typeof(ValueEditor), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(ValueEditor), new FrameworkPropertyMetadata(KnownBoxes.FalseBox));

        public bool IsInEditMode
        {
            get { return (bool)GetValue(IsInEditModeProperty); }
            set { SetValue(IsInEditModeProperty, value); }
        }

        /// <summary>
        /// True only while a grid hosts the editor in a cell; the grid sets it, so a standalone
        /// editor keeps false.
        /// </summary>
        public bool IsEmbedded { get; internal set; }

        /// <summary>
        /// The template's PART_FocusSite: the element that takes focus for the editor.
        /// </summary>
        public FrameworkElement FocusSite { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            FrameworkElement focusSite = GetTemplateChild("PART_FocusSite") as FrameworkElement;
            if (!ReferenceEquals(focusSite, FocusSite))
            {
                FocusSite = focusSite;
                OnFocusSiteChanged();
            }
        }

        protected virtual void OnFocusSiteChanged()
        {
        }

        public abstract bool CanEditType(Type type);

        public abstract bool CanRenderType(Type type);
    }
}

// ControlHostEditor imports these namespaces without using anything from them. A namespace
// reaches another assembly only through a type in it, so each holds one empty internal class.
namespace Infragistics.Windows.Controls
{
    internal static class NamespaceMarker
    {
    }
}

namespace Infragistics.Windows.DataPresenter
{
    internal static class NamespaceMarker
    {
    }
}

namespace Infragistics.Windows.Utilities
{
    internal static class NamespaceMarker
    {
    }
}
