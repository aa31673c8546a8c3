/*
 * Tracks the extraction step as an Operation fed by IProgress events. Preparing supplies the
 * package's total size, and each Extracting event reports one entry's bytes so far. The percentage
 * is the sum over all entries divided by that total, and State follows the event type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Torlafen.WEB;

namespace Torlafen.Installer.Application.ViewModel
{
    public class ExtractOperation : Operation, IProgress<ExtractProgress>
    {
        /// <summary>
        /// Holds the latest byte count for each entry file name. A new report for an entry replaces
        /// its old count rather than adding to it.
        /// </summary>
        private Dictionary<string, long> BytesTransferredByEntry { get; }
            = new Dictionary<string, long>();

        private long _totalBytesToTransfer = 0;

        public ExtractOperation(int relativeLength)
        : base("Extract Files", relativeLength)
        { }

        /// <summary>
        /// Accumulation of bytes downloaded during operation
        /// </summary>
        public long BytesTransferred => this.BytesTransferredByEntry.Values.ToList().Sum();

        /// <summary>
        /// Total byte amount for all files targeted for extraction
        /// </summary>
        public long TotalBytesToTransfer
        {
            get => this._totalBytesToTransfer;
            set
            {
                this._totalBytesToTransfer = value;
                OnPropertyChanged(nameof(this.TotalBytesToTransfer));
            }
        }

        public void Report(ExtractProgress extractProgress)
        {
            switch (extractProgress.ExtractEvent)
            {
                case ExtractProgressEvents.Starting:
                    this.State = ActionState.InProgress;
                    break;

                case ExtractProgressEvents.Preparing:
                    this.State = ActionState.InProgress;
                    // The total has to arrive here before any Extracting event, because
                    // UpdateProgress divides by it.
                    this.TotalBytesToTransfer = extractProgress.PackageTotalBytes;
                    break;

                case ExtractProgressEvents.Cancelled:
                    this.State = ActionState.Cancelled;
                    break;

                case ExtractProgressEvents.Extracting:
                    this.State = ActionState.InProgress;
                    UpdateProgress(extractProgress);
                    break;

                case ExtractProgressEvents.Failed:
                    this.ErrorMessage = extractProgress.ErrorMessage;
                    this.State = ActionState.Failed;
                    break;

                case ExtractProgressEvents.Completed:
                    this.State = ActionState.Finished;
                    break;
            }
        }

        public void UpdateProgress(ExtractProgress progress)
        {
            // Overwriting by entry keeps cumulative counts from being counted twice. For example,
            // if entry a reports 100 and then 250 and entry b reports 50, BytesTransferred is 300;
            // with a total of 1000 the target becomes 0.3.
            BytesTransferredByEntry[progress.EntryFileName] = progress.EntryBytesTransferred;
            // BytesTransferred is computed rather than stored, so its change has to be announced
            // by hand here.
            OnPropertyChanged(nameof(BytesTransferred));
            SetProgressPercentage((double)BytesTransferred / TotalBytesToTransfer, PercentAnimation.StaticRate);
        }
    }
}
