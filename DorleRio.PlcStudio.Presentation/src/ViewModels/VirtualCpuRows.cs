/*
 * Observable rows for a virtual CPU view: an I/O point holds one on/off bit with an octal address
 * and text, and a channel row exposes a channel state that Update swaps out.
 */
using DorleRio.PlcStudio.Application.Contracts;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class VirtualCpuIoPoint : ObservableObject
{
    private bool on;

    public VirtualCpuIoPoint(int index, bool output)
    {
        Index = index;
        Output = output;
    }

    public int Index { get; }

    public bool Output { get; }

    /// <summary>
    /// The index is written in octal, so output index 10 gives "Y12" and input 8 gives "X10".
    /// </summary>
    public string Address => (Output ? "Y" : "X") + Convert.ToString(Index, 8);

    public bool On
    {
        get => on;
        set
        {
            // Value is computed from On, so it is re-notified only when SetProperty reports an
            // actual change.
            if (SetProperty(ref on, value)) OnPropertyChanged(nameof(Value));
        }
    }

    public string Value => On ? "ON" : "OFF";
}

public sealed class VirtualCpuChannelRow : ObservableObject
{
    private VirtualPlcChannelState state;

    public VirtualCpuChannelRow(VirtualPlcChannelState state) => this.state = state;

    public VirtualPlcChannelConfiguration Configuration => state.Configuration;

    public string Name => state.Name;

    public string Mode => state.ModeText;

    public string Status => state.Status;

    public void Update(VirtualPlcChannelState value)
    {
        state = value;
        OnPropertyChanged(nameof(Configuration));
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(Status));
    }
}
