/*
 * One editable address/comment row. Each actual change to Comment immediately calls the commit
 * callback with the row's address and the new text.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

public sealed class DeviceCommentRowViewModel : ObservableObject
{
    private readonly Action<string, string> commit;
    private string comment;
    public DeviceCommentRowViewModel(string address, string text, Action<string, string> commit)
    { this.commit = commit; comment = text; Address = address; }
    public string Address { get; }
    public string Comment { get => comment; set { if (SetProperty(ref comment, value)) commit(Address, value); } }
}
