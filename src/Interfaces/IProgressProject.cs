using System.ComponentModel;

namespace VideoConverter.Interfaces
{
    /// <summary>
    /// A conversion run over a list of progress rows, started from the main page's worker.
    /// </summary>
    public interface IProgressProject
    {
        /// <summary>
        /// Runs on the worker thread; sets e.Cancel when stopped.
        /// </summary>
        bool Run(DoWorkEventArgs e);

        /// <summary>
        /// 0..1 over all rows, weighted by duration.
        /// </summary>
        double CompleteProgress { get; }
    }
}
