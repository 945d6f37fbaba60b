using System.ComponentModel;
using VideoConverter.Classes;
using VideoConverter.Enumerations;

namespace VideoConverter.Interfaces
{
    /// <summary>
    /// One row of the progress list. Raises "Progress" while converting and "IndexPriority" when
    /// its place in the queue changes.
    /// </summary>
    public interface IProgressBaseItem : INotifyPropertyChanged
    {
        bool Convert(FormatProfile profile, Peru.Uri target);

        bool Convert(FormatProfile profile, Peru.Uri target, out string outputPath);

        /// <summary>
        /// outputPath is the URI string of the written file.
        /// </summary>
        bool Convert(FormatProfile profile, Peru.Uri target, out string outputPath, int audioQualityIndex);

        EncoderPhases.EncoderPhase Phase { get; set; }

        /// <summary>
        /// Called on the UI thread once the row is done.
        /// </summary>
        void RunFinish();

        bool HasError { get; }

        string Label { get; }

        /// <summary>
        /// Seconds.
        /// </summary>
        double ItemDuration { get; }

        /// <summary>
        /// 0..1.
        /// </summary>
        double Progress { get; }

        FormatProfile Profile { get; }

        int IndexPriority { get; set; }
    }
}
