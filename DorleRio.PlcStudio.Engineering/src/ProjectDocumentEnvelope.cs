/*
 * Bundles a project manifest with raw content bytes and a checksum string for them.
 */
using System;
using DorleRio.PlcStudio.Domain.Engineering;

namespace DorleRio.PlcStudio.Engineering;

/// <summary>
/// Record equality compares Content by the memory region it points to, not byte by byte.
/// </summary>
public sealed record ProjectDocumentEnvelope(
    ProjectManifest Manifest,
    string ContentChecksum,
    ReadOnlyMemory<byte> Content);
