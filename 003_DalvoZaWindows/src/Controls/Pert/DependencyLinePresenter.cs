using System.Windows;
using System.Windows.Controls;

namespace DalvoZa.Windows.Controls.Pert
{
	/// <summary>
	/// Presents a dependency line; it has no members of its own and relies on its
	/// template and style.
	/// </summary>
	public class DependencyLinePresenter : Control
	{
		static DependencyLinePresenter()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DependencyLinePresenter), new FrameworkPropertyMetadata(typeof(DependencyLinePresenter)));
		}

		public DependencyLinePresenter()
		{
		}
	}
}
