/*
 * Blank filler row whose bindable height clamps negative values to zero and marks itself as a
 * viewport spacer.
 */
using System;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class LadderViewportSpacerViewModel : ObservableObject
{
    private double height;

    public double Height
    {
        get => height;
        set => SetProperty(ref height, Math.Max(0, value));
    }

    public bool IsViewportSpacer { get; } = true;
}
