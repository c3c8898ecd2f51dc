/*
 * Defines two asynchronous runtime contracts: one runs a raw program image and returns an
 * operation result, the other reads a batch of named symbols into a dictionary.
 */
using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Runtime.VirtualPlc;

namespace DorleRio.PlcStudio.Runtime;

public interface ISimulator
{
    Task<OperationResult> RunAsync(ReadOnlyMemory<byte> programImage, CancellationToken cancellationToken);
}

public interface IOnlineMonitor
{
    Task<IReadOnlyDictionary<string, object>> ReadBatchAsync(IReadOnlyCollection<string> symbols, CancellationToken cancellationToken);
}
