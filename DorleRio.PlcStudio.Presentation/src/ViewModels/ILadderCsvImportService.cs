/*
 * Declares an importer for ladder CSV data whose save and confirm-then-import steps have default
 * bodies built on the two core methods.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public interface ILadderCsvImportService
{
    Task<LadderCsvImportResult> ImportAsync(int columns, bool hasUnsavedChanges, IProgress<LadderImportProgress>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Implementations that don't override this report false.
    /// </summary>
    Task<bool> SaveAsync(string content, CancellationToken cancellationToken = default) => Task.FromResult(false);
    /// <summary>
    /// Builds the content first, then saves it. The token is not passed to prepareContent.
    /// </summary>
    async Task<bool> SavePreparedAsync(Func<Task<string>> prepareContent, CancellationToken cancellationToken = default)
    {
        string content = await prepareContent().ConfigureAwait(true);
        return await SaveAsync(content, cancellationToken).ConfigureAwait(true);
    }
    /// <summary>
    /// Returns null when confirmation is declined. After a yes it imports with hasUnsavedChanges
    /// false, since replacement was already agreed.
    /// </summary>
    public async Task<LadderCsvImportResult?> ImportConfirmedAsync(int columns, Func<Task<bool>> confirmReplacement, IProgress<LadderImportProgress>? progress = null, CancellationToken cancellationToken = default) =>
        await confirmReplacement().ConfigureAwait(true) ? await ImportAsync(columns, hasUnsavedChanges: false, progress, cancellationToken).ConfigureAwait(true) : null;
}
