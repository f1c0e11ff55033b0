/*
 * Defines the records that carry drives, found files with optional data runs, and scan progress
 * snapshots, plus an IProgress that calls its delegate directly.
 */
using System;
using System.Collections.Generic;

namespace Undelete4Free
{
    internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        private readonly Action<T> report = report;

        /// <summary>
        /// Runs the delegate synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured context.
        /// </summary>
        public void Report(T value) => report(value);
    }

    public sealed record DriveItem(string Root, string Label, string Format, long Size, long Free)
    {
        /// <summary>
        /// Bytes divided by 1024 three times, so 500107862016 bytes shows as 465.8 GB.
        /// </summary>
        public override string ToString() =>
            $"{Root}  {(string.IsNullOrWhiteSpace(Label) ? L.T("GenericDrive") : Label)}  •  {Format}  •  {Size / 1024.0 / 1024 / 1024:0.0} GB";
    }

    public sealed record DataRun(long Offset, long Length);

    public sealed record FoundFile(
        long Offset,
        long Length,
        string Type,
        string SuggestedName,
        string Status,
        string OriginalPath = "",
        IReadOnlyList<DataRun>? Runs = null,
        RecoverySource Source = RecoverySource.DeepScan,
        IntegrityState Integrity = IntegrityState.Unknown)
    {
        /// <summary>
        /// A name beginning with "recovered_", in any letter case, counts as generated.
        /// </summary>
        public bool HasOriginalName => !SuggestedName.StartsWith("recovered_", StringComparison.OrdinalIgnoreCase);
    }

    public readonly record struct ScanProgress(long Position, long Total, int Percent, string Phase);
}
