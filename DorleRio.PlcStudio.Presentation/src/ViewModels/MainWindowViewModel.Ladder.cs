/*
 * Pairs a ladder column's number with its width in a record that compares by value and can be
 * built and unpacked positionally.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed record LadderColumnHeader
{
    public LadderColumnHeader(int Number, double Width)
    {
        this.Number = Number;
        this.Width = Width;
    }

    public int Number { get; init; }

    public double Width { get; init; }

    /// <summary>
    /// Lets callers unpack a header into (number, width) in tuple-style assignments.
    /// </summary>
    public void Deconstruct(out int Number, out double Width)
    {
        Number = this.Number;
        Width = this.Width;
    }
}
