namespace DalvoZa.Windows.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents a visual control used to present a task element.
    /// </summary>
    public class TaskPresenter : Control
    {
        private bool isTemplateApplied;

        static TaskPresenter()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TaskPresenter), new FrameworkPropertyMetadata(typeof(TaskPresenter)));
        }

        /// <summary>Invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate.</summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.ContentControl = this.GetTemplateChild("ContentControl") as ContentControl;

            // The flag is set only after ContentControl is looked up, so updates before the
            // template is applied do nothing.
            this.isTemplateApplied = true;
            // Applies a visibility value that was set before the template existed.
            this.UpdateIsVirtuallyVisible();
        }

        internal ContentControl ContentControl { get; private set; }

        /// <summary>Identifies the IsVirtuallyVisible dependency property.</summary>
        public static readonly DependencyProperty IsVirtuallyVisibleProperty =
            DependencyProperty.Register("IsVirtuallyVisible", typeof(bool), typeof(TaskPresenter),
            new PropertyMetadata(false, OnIsVirtuallyVisibleChanged));

        /// <summary>
        /// Gets or sets a value indicating whether the task represented by this task presenter is visible in the viewport (and thus should be shown).
        /// </summary>
        public bool IsVirtuallyVisible
        {
            get { return (bool)this.GetValue(IsVirtuallyVisibleProperty); }
            set { this.SetValue(IsVirtuallyVisibleProperty, value); }
        }

        private static void OnIsVirtuallyVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var taskPresenter = d as TaskPresenter;
            if (taskPresenter == null)
            {
                return;
            }
            taskPresenter.UpdateIsVirtuallyVisible();
        }

        internal void UpdateIsVirtuallyVisible()
        {
            // Changes arriving before the template is applied are skipped here and picked up once
            // OnApplyTemplate runs.
            if (!this.isTemplateApplied)
            {
                return;
            }

            // Removing the template while out of view drops the content's visual tree, and it is
            // looked up again once the task is back in view; an unresolved resource leaves the
            // template null.
            this.ContentControl.ContentTemplate = this.IsVirtuallyVisible ? this.TryFindResource("TaskPresenterContentDataTemplate") as DataTemplate : null;
            this.ContentControl.Visibility = this.IsVirtuallyVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
