namespace DalvoZa.Windows.Controls.Pert
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Presents a PERT chart task event (milestone).
	/// </summary>
	public class TaskEventPresenter : Control
	{
		static TaskEventPresenter()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(TaskEventPresenter), new FrameworkPropertyMetadata(typeof(TaskEventPresenter)));
		}

		/// <summary>
		/// Initializes a TaskEventPresenter instance.
		/// </summary>
		public TaskEventPresenter()
		{
		}
	}
}
