/*
 * Keeps the log text box scrolled to its newest text on every change and lets the user drag the
 * window by pressing the left mouse button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Eco.Views.Windows;

/// <summary>
/// Interaction logic for Log.xaml
/// </summary>
public partial class Log : Window
{
	public Log()
	{
		InitializeComponent();
		LogBox.TextChanged += LogBox_TextChanged;
	}

	private void LogBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		LogBox.ScrollToEnd();
	}

	private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		DragMove();
	}
}
