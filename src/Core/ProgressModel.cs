/*
 * Holds the data the update flow passes around: a progress snapshot with byte, file and status
 * counters, a manifest error that carries a failure reason on top of an IOException, and a plan
 * listing files to download and paths to delete with their total size.
 */
using System;
using System.Collections.Generic;

namespace MuLauncher.Core
{
    /// <summary>
    /// Состояние прогресса обновления.
    /// </summary>
    public class ProgressInfo
    {
        public double Total;
        public double Current;
        public double SpeedBps;
        public long DoneBytes;
        public long TotalBytes;
        public double Files;
        public int FilesDone;
        public int FilesTotal;
        public string Status = "";
        public string File = "";
    }

    /// <summary>Ошибка разбора или проверки манифеста.</summary>
    public class ManifestException : System.IO.IOException
    {
        public readonly ManifestFailure Reason;

        /// <summary>
        /// The class derives from IOException, so code that catches IOException also catches
        /// manifest failures, and Reason tells those failures apart.
        /// </summary>
        public ManifestException(ManifestFailure reason, string message, Exception inner = null)
            : base(message, inner)
        {
            Reason = reason;
        }
    }

    /// <summary>
    /// План обновления: что скачать и что удалить.
    /// </summary>
    public class UpdatePlan
    {
        public List<ManifestFile> Download = new List<ManifestFile>();
        public List<string> Delete = new List<string>();
        public Manifest Manifest;
        public long TotalBytes;

        /// <summary>Нужно ли вообще что-то менять.</summary>
        public bool NeedsUpdate
        {
            get { return Download.Count > 0 || Delete.Count > 0; }
        }
    }
}
