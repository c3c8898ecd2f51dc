/*
 * Numbered kinds of persistent data a virtual PLC keeps.
 */
namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

internal enum VirtualPlcPersistentDataKind
{
    Program = 1,
    Parameters = 2,
    Keep = 3,
}
