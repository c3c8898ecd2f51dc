/*
 * Lists the ladder and import fields a ladder search can match: instruction, comment, pointer,
 * step and device-comment data.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

internal enum LadderSearchField
{
    Mnemonic,
    Operand,
    InstructionNote,
    Statement,
    RowComment,
    PointerName,
    PointerComment,
    Step,
    DeviceCommentAddress,
    DeviceCommentText,
    ImportError,
    ImportSource
}
