using System.Windows;
using System.Windows.Controls;

namespace TorroVio.Views;

public static class ViewFeedbackHelper
{
    public static void ShowError(TextBlock textBlock, UIElement panel, string message)
    {
        textBlock.Text = message;
        panel.Visibility = Visibility.Visible;
    }

    public static void HideError(UIElement panel)
    {
        panel.Visibility = Visibility.Collapsed;
    }
}
