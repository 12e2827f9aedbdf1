namespace DalvoZa.Windows.Controls.Pert
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Presents a network diagram task box.
	/// </summary>
	public class NetworkTaskPresenter : Control
	{
		static NetworkTaskPresenter()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(NetworkTaskPresenter), new FrameworkPropertyMetadata(typeof(NetworkTaskPresenter)));
		}
	}
}
