/*
 * Defines an inherited attached TextScale value, default 1.0, that ladder drawings read to scale
 * their text. Set on a container, it reaches descendants that set no value of their own and
 * triggers re-rendering.
 */
using System.Windows;

namespace DorleRio.PlcStudio.Presentation.Views;
public static class LadderDisplaySettings
{
    public static readonly DependencyProperty TextScaleProperty = DependencyProperty.RegisterAttached(
        "TextScale", typeof(double), typeof(LadderDisplaySettings),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    public static double GetTextScale(DependencyObject target) => (double)target.GetValue(TextScaleProperty);
    public static void SetTextScale(DependencyObject target, double value) => target.SetValue(TextScaleProperty, value);
}
