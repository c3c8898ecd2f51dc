/*
 * Holds a virtual PLC's memory as three bool arrays and four ushort arrays.
 */
using System.Buffers;
using DorleRio.PlcStudio.Application;
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// Record equality compares array references, not contents.
/// </summary>
public sealed record VirtualPlcMemoryImage(bool[] X, bool[] Y, bool[] M, ushort[] PlcWords, ushort[] T, ushort[] C, ushort[] R);
