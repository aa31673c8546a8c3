    namespace Torlafen.Installer.Application.ViewModel
    {
        /// <summary>
        /// A delegate to implement when using the RelativeProgressBar view model and triggering progress
        /// increases relatively to the previous and next checkpoints.
        /// </summary>
        /// <param name="current">Current <see cref="double"/> data point in the sequence.</param>
        /// <param name="from">Last <see cref="double"/> even data point in the sequence.</param>
        /// <param name="to">Next <see cref="double"/> odd data point in the sequence.</param>
        /// <returns>A double representing the current progress percentage at the provided current.</returns>
        public delegate double RateCalculationDelegate(double current, double from, double to);
    }
