using System.Windows;

namespace Velbelor.Windows.Updater
{
	/// <summary>
	/// Interaction logic for LoadingView.xaml
	/// </summary>
	public sealed partial class LoadingView : Window
	{
		public LoadingView()
		{
			// This loads the window content defined in the XAML markup.
			this.InitializeComponent();
		}
	}
}
