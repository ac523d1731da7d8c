/*
 * Shows one image that can be zoomed with the mouse wheel from 1x to 5x in 0.2 steps and panned by
 * dragging while zoomed. Returning to 1x, by wheel or double click, also clears the pan. A drag
 * captures the mouse so moves outside the window still arrive.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Dalmenix.Shop.Views;

public partial class ImageZoomWindow
{
    private Point _start;
    private bool _dragging;

    public ImageZoomWindow(ImageSource source)
    {
        InitializeComponent();
        ZoomImage.Source = source;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // For example, at 4.9 one notch up gives 5.1, which is clamped to 5.
        double scale = Math.Clamp(Scale.ScaleX + (e.Delta > 0 ? 0.2 : -0.2), 1, 5);
        Scale.ScaleX = Scale.ScaleY = scale;
        if (scale == 1) { Translate.X = Translate.Y = 0; }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { Scale.ScaleX = Scale.ScaleY = 1; Translate.X = Translate.Y = 0; return; }
        _start = e.GetPosition(this); _dragging = true; CaptureMouse();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        // Dragging does nothing at 1x, so the unzoomed image can't drift.
        if (!_dragging || Scale.ScaleX <= 1) return;
        var p = e.GetPosition(this);
        Translate.X += p.X - _start.X;
        Translate.Y += p.Y - _start.Y;
        // Moving the start point makes each event add only the movement since the previous one.
        _start = p;
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { _dragging = false; ReleaseMouseCapture(); }
}
