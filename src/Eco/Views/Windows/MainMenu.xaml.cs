/*
 * Feeds the view model's text events into the AnalizerLog box. The constructor casts DataContext
 * to MainMenuViewModel right after InitializeComponent, so the cast throws if the context is
 * missing or of another type.
 */
using Eco.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using static Eco.ViewModels.MainMenuViewModel;


namespace Eco;

/// <summary>
/// Interaction logic for MainMenu.xaml
/// </summary>
public partial class MainMenu : Window
{
	public MainMenu()
	{
		InitializeComponent();
		((MainMenuViewModel)DataContext).AnalizerAddText += MainMenu_AnalizerAppendText;
		((MainMenuViewModel)DataContext).ClearText += MainMenu_ClearAnalizer;
	}

	private void MainMenu_AnalizerAppendText(object sender, string e)
	{
		// Dispatcher.Invoke runs the update on the UI thread, so the view model may raise the
		// event from any thread. If Application.Current is null, the text is dropped.
		Application.Current?.Dispatcher.Invoke(() =>
		{
			AnalizerLog.AppendText(e);
			AnalizerLog.ScrollToEnd();
		});
	}

	private void MainMenu_ClearAnalizer(object sender, string e)
	{
		Application.Current?.Dispatcher.Invoke(() =>
		{
			AnalizerLog.Clear();
		});
	}

	private void ViewModel_PropertyChanged(object s, PropertyChangedEventArgs e)
	{
	}

	private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		DragMove();
	}
}
