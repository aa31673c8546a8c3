/*
 * Lets the user choose which PTCreate edition to install, or skip it, by comparing the installed
 * Pro and Standard versions with the release version. The constructor reads both installed
 * versions once. It then preselects the edition that is behind and, when both are current, turns
 * installation off. The chosen edition is kept on the shared PTCreateInformation object rather
 * than here, so other pages holding that object see the same choice. Continue moves forward, while
 * Return and Skip both go back, and only Skip clears ShouldInstall.
 */
using System.Globalization;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;

namespace Torlafen.Installer.Application.ViewModel
{
    public class PTCreateVersionViewModel : EditComponentViewModel
    {
        public PTCreateVersionViewModel(PTCreateInformation software, INavigatePages pageNavigator,
            ITrace trace) : base(software, trace)
        {
            PageNavigator = pageNavigator;
            SoftwareInformation = software;
            ProVersion = software.ProInfo.GetInstalledVersion();
            StandardVersion = software.StandardInfo.GetInstalledVersion();

            // Example: Pro current and Standard behind selects Standard, and Standard current and
            // Pro behind selects ProRpl. If both are behind, no branch matches, so the Version
            // already held by the information object is kept.
            if (ProUpToDate && !StandardUpToDate)
            {
                Trace.Info("PTCreate Pro installed, but standard is not up to date. Select Standard by default.");
                Version = PTCreateVersion.Standard;

            }
            else if (StandardUpToDate && !ProUpToDate)
            {
                Trace.Info("PTCreate Standard installed, but Pro is not up to date. Select Pro by default.");
                Version = PTCreateVersion.ProRpl;
            }
            else if (StandardUpToDate && ProUpToDate)
            {
                Trace.Info("Both Standard and Pro up to date. PTCreate should not be installed, but select Pro by default.");
                ShouldInstall = false;
                Version = PTCreateVersion.ProRpl;
            }

            // The link is hidden only when the culture name is exactly ja-JP; any other culture,
            // including neutral ja, shows it.
            ShowMoreInfoLink = (CultureInfo.CurrentCulture.Name != "ja-JP");

            ReturnToChooseComponentsCommand = new RelayCommand(obj =>
            {
                Return();
            });

            ContinueToInstallCommand = new RelayCommand(obj =>
            {
                Continue();
            });

            SkipPTCreateCommand = new RelayCommand(obj =>
            {
                SkipPTCreate();
            });
        }

        #region Commands
        public ICommand ContinueToInstallCommand { get; }
        public ICommand ReturnToChooseComponentsCommand { get; }
        public ICommand SkipPTCreateCommand { get; }
        #endregion

        public INavigatePages PageNavigator { get; }
        public PTCreateInformation SoftwareInformation { get; }
        #region Properties
        public override bool IsUpToDate => ProUpToDate && StandardUpToDate;
        /// <summary>
        /// A version equal to the release version counts as up to date.
        /// </summary>
        public bool ProUpToDate => ProVersion >= ReleaseVersion;
        public System.Version ProVersion { get; }
        public bool ShowMoreInfoLink { get; }

        public bool StandardUpToDate => StandardVersion >= ReleaseVersion;
        public System.Version StandardVersion { get; }
        public PTCreateVersion Version
        {
            // Get and set go through SoftwareInformation so the selection lives on the shared
            // object; every set notifies, even when the value is unchanged.
            get => SoftwareInformation.Version;
            set
            {
                SoftwareInformation.Version = value;
                OnPropertyChanged(nameof(Version));
            }
        }
        #endregion
        #region Actions
        private void Continue()
        {
            Trace.Info($"PTCreate {Version} selected. Continue with installation");
            PageNavigator.NextPage(true);
        }

        private void Return()
        {
            Trace.Info($"PTCreate {Version} selected. Return to component selection.");
            PageNavigator.PreviousPage(false);
        }

        private void SkipPTCreate()
        {
            // Unlike Return, this clears ShouldInstall before going back, so skipping drops
            // PTCreate from the install while Return keeps the earlier choice.
            ShouldInstall = false;
            Trace.Info($"PTCreate {Version} selected. Cancel PTCreate installation.");
            PageNavigator.PreviousPage(false);
        }
        #endregion
    }
}
