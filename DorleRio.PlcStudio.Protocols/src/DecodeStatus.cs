/*
 * Outcome of a decode attempt: finished, short of bytes, or rejected.
 */
namespace DorleRio.PlcStudio.Protocols;

public enum DecodeStatus
{
    Complete,
    NeedMoreData,
    Invalid
}
