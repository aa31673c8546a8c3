/*
 * Tracks the download step of an install run as an Operation. A downloader reports events through
 * IProgress, and Report turns each one into a State change and, while bytes are flowing, into byte
 * counts and a progress target. Each setter raises PropertyChanged so bound views follow the
 * transfer.
 */
using System;

using Torlafen.WEB;

namespace Torlafen.Installer.Application.ViewModel
{
    public class DownloadOperation : Operation, IProgress<DownloadProgress>
    {
        private long bytesDownloaded = 0;
        private FileOperationError error = FileOperationError.NoError;
        private long totalBytes = 0;

        public DownloadOperation(int relativeLength)
        : base("Download Files", relativeLength)
        { }

        /// <summary>
        /// Accumulation of bytes downloaded during operation
        /// </summary>
        public long BytesDownloaded
        {
            get => this.bytesDownloaded;
            set
            {
                this.bytesDownloaded = value;
                OnPropertyChanged(nameof(this.BytesDownloaded));
            }
        }

        public FileOperationError Error
        {
            get => this.error;
            set
            {
                this.error = value;
                OnPropertyChanged(nameof(this.Error));
            }
        }

        /// <summary>
        /// Total byte amount for all files targeted for download
        /// </summary>
        public long TotalBytes
        {
            get => this.totalBytes;
            set
            {
                this.totalBytes = value;
                OnPropertyChanged(nameof(this.TotalBytes));
            }
        }

        public void Report(DownloadProgress downloadProgress)
        {
            // Events not listed leave the operation unchanged. Starting only marks the step in
            // progress, which is what makes OperationHost choose it as the active operation.
            switch (downloadProgress.DownloadEvent)
            {
                case DownloadProgress.EventType.Starting:
                    this.State = ActionState.InProgress;
                    break;

                case DownloadProgress.EventType.Downloading:
                    this.State = ActionState.InProgress;
                    // Only Downloading events carry totals and percentages. Starting and Completed
                    // leave them alone, so the last reported numbers remain.
                    UpdateProgress(downloadProgress);
                    break;

                case DownloadProgress.EventType.Cancelled:
                    this.State = ActionState.Cancelled;
                    break;

                case DownloadProgress.EventType.Failed:
                    // The error and its message are stored before State, so handlers reacting to
                    // the Failed state can already read them.
                    this.Error = downloadProgress.Error;
                    this.ErrorMessage = downloadProgress.ErrorMessage;
                    this.State = ActionState.Failed;
                    break;

                case DownloadProgress.EventType.Completed:
                    this.State = ActionState.Finished;
                    break;
            }
        }

        public void UpdateProgress(DownloadProgress progress)
        {
            this.TotalBytes = progress.TotalBytes;
            this.BytesDownloaded = progress.BytesDownloaded;
            // PercentDownloaded is passed on as given, and the step animates toward it at
            // StaticRate. A change within 0.03 of the current value is applied directly by
            // SetProgressPercentage.
            SetProgressPercentage(progress.PercentDownloaded, PercentAnimation.StaticRate);
        }
    }
}
