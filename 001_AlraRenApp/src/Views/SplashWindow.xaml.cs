/*
 * Splash window whose SetStatus replaces the text of its status line.
 */
using System.Windows;

namespace AlraRen.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    public void SetStatus(string text)
    {
        StatusText.Text = text;
    }
}
