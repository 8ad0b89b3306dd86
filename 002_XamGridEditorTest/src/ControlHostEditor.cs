namespace XamGridEditorTest
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using Infragistics.Windows.Editors;
    using Infragistics.Windows.Controls;
    using System.Windows.Controls;
    using System.ComponentModel;
    using Infragistics;
    using Infragistics.Windows.DataPresenter;
    using Infragistics.Windows.Utilities;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// DataPresenter editor that hosts a control provided through data templates
    /// </summary>
    [TemplatePart(Name = "PART_FocusBefore", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_FocusAfter", Type = typeof(FrameworkElement))]
    public class ControlHostEditor : ValueEditor
    {
        #region Member Variables

        private FrameworkElement _focusBefore;
        private FrameworkElement _focusAfter;
        private IInputElement _focusSite;

        private static readonly DependencyPropertyKey HasRenderDataTemplatePropertyKey = DependencyProperty.RegisterReadOnly("HasRenderDataTemplate", typeof(bool), typeof(ControlHostEditor), new FrameworkPropertyMetadata(KnownBoxes.FalseBox));
        /// <summary>
        /// Identifies the <see cref="HasRenderDataTemplate"/> dependency property
        /// </summary>
        public static readonly DependencyProperty HasRenderDataTemplateProperty = HasRenderDataTemplatePropertyKey.DependencyProperty;
        /// <summary>
        /// Identifies the <see cref="RenderDataTemplate"/> dependency property
        /// </summary>
        public static readonly DependencyProperty RenderDataTemplateProperty = DependencyProperty.Register("RenderDataTemplate", typeof(DataTemplate), typeof(ControlHostEditor), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnRenderDataTemplateChanged)));
        private static readonly DependencyPropertyKey HasEditDataTemplatePropertyKey = DependencyProperty.RegisterReadOnly("HasEditDataTemplate", typeof(bool), typeof(ControlHostEditor), new FrameworkPropertyMetadata(KnownBoxes.FalseBox));
        /// <summary>
        /// Identifies the <see cref="HasEditDataTemplate"/> dependency property
        /// </summary>
        public static readonly DependencyProperty HasEditDataTemplateProperty = HasEditDataTemplatePropertyKey.DependencyProperty;
        /// <summary>
        /// Identifies the <see cref="EditDataTemplate"/> dependency property
        /// </summary>
        public static readonly DependencyProperty EditDataTemplateProperty = DependencyProperty.Register("EditDataTemplate", typeof(DataTemplate), typeof(ControlHostEditor), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnEditDataTemplateChanged)));
        /// <summary>
        /// Inherited attached property, so any element inside the hosted templates can reach its
        /// owning editor through GetEditor; OverridesInheritanceBehavior lets the value flow across
        /// boundaries such as popups that would normally stop inheritance.
        /// </summary>
        private static readonly DependencyPropertyKey EditorPropertyKey = DependencyProperty.RegisterAttachedReadOnly("Editor", typeof(ControlHostEditor), typeof(ControlHostEditor), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.OverridesInheritanceBehavior));
        /// <summary>
        /// Identifies the <see cref="EditorProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EditorProperty = EditorPropertyKey.DependencyProperty;
        #endregion Member Variables

        #region Constructor
        static ControlHostEditor()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ControlHostEditor), new FrameworkPropertyMetadata(typeof(ControlHostEditor)));




            // Stretch by default so the hosted template fills the whole cell instead of being
            // sized to its content.
            Control.HorizontalContentAlignmentProperty.OverrideMetadata(typeof(ControlHostEditor), new FrameworkPropertyMetadata(KnownBoxes.HorizontalAlignmentStretchBox));
            Control.VerticalContentAlignmentProperty.OverrideMetadata(typeof(ControlHostEditor), new FrameworkPropertyMetadata(KnownBoxes.VerticalAlignmentStretchBox));
            // Values of any type are accepted, which matches CanEditType and CanRenderType always
            // returning true.
            ValueEditor.ValueTypeProperty.OverrideMetadata(typeof(ControlHostEditor), new FrameworkPropertyMetadata(typeof(object)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControlHostEditor"/> class.
        /// </summary>
        public ControlHostEditor()
        {
            // Set on the instance so every descendant inherits a reference to this editor.
            this.SetValue(EditorPropertyKey, this);
        }

        #endregion Constructor

        #region Base class overrides

        /// <summary>
        /// Determines if the <see cref="ValueEditor"/> supports editing the specified data type
        /// </summary>
        /// <param name="type">The type to check</param>
        /// <returns>True if this editor can be used to edit values of the specified type.</returns>
        /// <remarks>
        /// <para class="body">The logic in this method should be the same as the CreateEditor method since this method
        /// indicates which datatypes are supported by this editor and the CreateEditor method provides an
        /// implementation that works with the datatypes this editor supports.</para>
        /// </remarks>
        public override bool CanEditType(Type type)
        {
            // The content comes from the templates, so no value type is rejected.
            return true;
        }

        /// <summary>
        /// Determines if the <see cref="ValueEditor"/> supports rendering the specified data type
        /// </summary>
        /// <param name="type">The type to check</param>
        /// <returns>True if this editor can be used to render values of the specified type.</returns>
        /// <remarks>
        /// <para class="body">This method indicates if the editor can be used to render a value in the data area of
        /// an item within a data record. If editing is enabled, the ValueEditor
        /// can also be used to edit a value of the specified type.</para>
        /// </remarks>
        public override bool CanRenderType(Type type)
        {
            return true;
        }

        /// <summary>
        /// Called when the visual tree has been generated.
        /// </summary>
        /// <seealso cref="FrameworkElement.OnApplyTemplate"/>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Both parts are optional; a template without them still works, and the null checks
            // below and in OnKeyDown cope with their absence.
            _focusBefore = this.GetTemplateChild("PART_FocusBefore") as FrameworkElement;
            _focusAfter = this.GetTemplateChild("PART_FocusAfter") as FrameworkElement;
            // The boundary parts only serve as tab stops at the edges of a grid cell; a standalone
            // editor collapses them so they take no space and are not reached by Tab.
            if (false == IsEmbedded)
            {
                if (null != _focusBefore)
                    _focusBefore.Visibility = Visibility.Collapsed;
                if (null != _focusAfter)
                    _focusAfter.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Called when the editor's FocusSite property has changed.
        /// </summary>
        protected override void OnFocusSiteChanged()
        {
            base.OnFocusSiteChanged();

            // Unhook the old site before taking the new one so a replaced focus site no longer
            // redirects focus.
            if (null != _focusSite)
            {
                _focusSite.GotKeyboardFocus -= this.OnFocusSiteGotKeyboardFocus;
                _focusSite = null;
            }

            // FocusSite may not be an IInputElement; then no handler is attached and entering
            // focus is not forwarded.
            _focusSite = this.FocusSite as IInputElement;

            if (null != _focusSite)
            {
                _focusSite.GotKeyboardFocus += this.OnFocusSiteGotKeyboardFocus;
            }
        }

        /// <summary>
        /// Called when the KeyDown event is fired.
        /// </summary>
        /// <param name="e">Key event args object</param>
        /// <seealso cref="UIElement.OnKeyDown"/>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Outside a grid the normal WPF tab handling applies, so custom traversal is limited
            // to embedded editors.
            if (e.Key == Key.Tab && this.IsEmbedded)
            {
                bool next;

                // Only plain Tab and Shift+Tab are handled; any other modifier combination returns
                // without calling the base handler.
                if (ModifierKeys.None == Keyboard.Modifiers)
                    next = true;
                else if (ModifierKeys.Shift == Keyboard.Modifiers)
                    next = false;
                else
                    return;

                IInputElement prevFocus = Keyboard.FocusedElement;

                // Focus is moved from the currently focused element rather than from the editor,
                // so Tab steps between the hosted controls in their own tab order.
                if (MoveFocus(prevFocus, next))
                {
                    // Mark the key handled only when focus really moved to a different element
                    // that is not one of the boundary parts; landing on PART_FocusBefore or
                    // PART_FocusAfter means the tab left the hosted content, so the key is passed
                    // on to the grid to move to the next cell.
                    if (!ReferenceEquals(prevFocus, Keyboard.FocusedElement) && !ReferenceEquals(Keyboard.FocusedElement, _focusBefore) && !ReferenceEquals(Keyboard.FocusedElement, _focusAfter))
                    {
                        e.Handled = true;
                    }
                }
            }


            base.OnKeyDown(e);
        }

        #endregion Base class overrides

        #region Properties

        #region HasRenderDataTemplate

        /// <summary>
        /// Returns a boolean indicating if the RenderDataTemplate was set.
        /// </summary>
        /// <seealso cref="HasRenderDataTemplateProperty"/>
        [Description("Returns a boolean indicating if the RenderDataTemplate was set.")]
        [ReadOnly(true)]
        [Category("Behavior")]
        [Bindable(true)]
        public bool HasRenderDataTemplate
        {
            get
            {
                return (bool)this.GetValue(ControlHostEditor.HasRenderDataTemplateProperty);
            }
        }

        private static void OnRenderDataTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The read-only flag is cleared back to its default with UnsetValue rather than
            // storing a boxed false, so a null template leaves no local value behind.
            d.SetValue(HasRenderDataTemplatePropertyKey, e.NewValue != null ? KnownBoxes.TrueBox : DependencyProperty.UnsetValue);
        }

        #endregion //HasRenderDataTemplate

        #region RenderDataTemplate

        /// <summary>
        /// Returns or sets the template used to provide the template when in edit mode
        /// </summary>
        /// <seealso cref="RenderDataTemplateProperty"/>
        [Category("Behavior")]
        [Bindable(true)]
        [Description("Returns or sets the template used to provide the template when in edit mode")]
        public DataTemplate RenderDataTemplate
        {
            get
            {
                return (DataTemplate)this.GetValue(ControlHostEditor.RenderDataTemplateProperty);
            }
            set
            {
                this.SetValue(ControlHostEditor.RenderDataTemplateProperty, value);
            }
        }

        #endregion //RenderDataTemplate

        #region HasEditDataTemplate

        /// <summary>
        /// Returns a boolean indicating if the EditDataTemplate was set.
        /// </summary>
        /// <seealso cref="HasEditDataTemplateProperty"/>
        [Category("Behavior")]
        [ReadOnly(true)]
        [Description("Returns a boolean indicating if the EditDataTemplate was set.")]
        [Bindable(true)]
        public bool HasEditDataTemplate
        {
            get
            {
                return (bool)this.GetValue(ControlHostEditor.HasEditDataTemplateProperty);
            }
        }

        private static void OnEditDataTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Same rule as HasRenderDataTemplate: true only while a non-null template is set.
            d.SetValue(HasEditDataTemplatePropertyKey, e.NewValue != null ? KnownBoxes.TrueBox : DependencyProperty.UnsetValue);
        }

        #endregion //HasEditDataTemplate

        #region EditDataTemplate

        /// <summary>
        /// Returns or sets the template used to provide the template when in edit mode
        /// </summary>
        /// <seealso cref="EditDataTemplateProperty"/>
        [Category("Behavior")]
        [Description("Returns or sets the template used to provide the template when in edit mode")]
        [Bindable(true)]
        public DataTemplate EditDataTemplate
        {
            get
            {
                return (DataTemplate)this.GetValue(ControlHostEditor.EditDataTemplateProperty);
            }
            set
            {
                this.SetValue(ControlHostEditor.EditDataTemplateProperty, value);
            }
        }


        #endregion //EditDataTemplate

        #region Editor

        /// <summary>
        /// Returns the value of the Editor attached property.
        /// </summary>
        public static ControlHostEditor GetEditor(DependencyObject d)
        {
            return (ControlHostEditor)d.GetValue(EditorProperty);
        }

        #endregion //Editor

        #endregion //Properties

        #region Private/Internal Methods

        /// <summary>
        /// Maps the Tab direction to sequential Next or Previous traversal.
        /// </summary>
        private static bool MoveFocus(IInputElement src, bool next)
        {
            return MoveFocus(src, next ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous);
        }

        /// <summary>
        /// Returns false when the source is neither a FrameworkElement nor a
        /// FrameworkContentElement, for example when nothing has focus, so no traversal is
        /// attempted.
        /// </summary>
        private static bool MoveFocus(IInputElement src, FocusNavigationDirection direction)
        {
            FrameworkElement fe = src as FrameworkElement;
            TraversalRequest tr = new TraversalRequest(direction);

            if (null != fe)
                return fe.MoveFocus(tr);
            else
            {
                FrameworkContentElement fce = src as FrameworkContentElement;

                if (null != fce)
                    return fce.MoveFocus(tr);
            }

            return false;
        }

        private void OnFocusSiteGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only react when the site itself received focus; focus arriving on a descendant is
            // already where the user wants it and must not be redirected again.
            if (ReferenceEquals(e.NewFocus, _focusSite))
            {
                // Shift+Tab still held while focus lands on the site means the user entered
                // backwards, so focus goes to the last inner control; any other entry, including
                // by mouse, goes to the first.
                FocusNavigationDirection direction = Keyboard.IsKeyDown(Key.Tab) && Keyboard.Modifiers == ModifierKeys.Shift
                    ? FocusNavigationDirection.Last
                    : FocusNavigationDirection.First;

                ControlHostEditor.MoveFocus(_focusSite, direction);
            }
        }

        #endregion Private/Internal Methods
    }
}
