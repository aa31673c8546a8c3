/*
 * Builds the component-selection page state for one printer. The driver and each software
 * component are wrapped in editing view models, which are then split into outdated required,
 * outdated optional and up-to-date groups for the view to bind to. A selection change on any
 * wrapper re-raises NextPage, so the navigator's peeked page is read again. Confirming logs which
 * components are marked to install and moves the navigator forward, and Return moves it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command;

namespace Torlafen.Installer.Application.ViewModel
{
    public class ChooseComponentsViewModel : ViewModelBase, ISelectComponentsForPrinter, IDisposable
    {
        public ChooseComponentsViewModel(IPrinterInstallationInfo installationInfo, ITrace trace, INavigatePages pages)
        {
            this.InstallationInfo = installationInfo;
            this.Trace = trace;
            this.PageNavigator = pages;
            // The driver comes first, so it leads every list built from AllComponents and the
            // confirmation log. Concat is lazy, so ComponentsToInstall re-reads each component's
            // ShouldInstall every time it is enumerated.
            this.AllComponents = new IInstallationInfo[] { this.InstallationInfo.DriverComponent }
                .Concat(this.InstallationInfo.SoftwareComponents);

            var edit = this.AllComponents.Select(c =>
                {
                    EditComponentViewModel vm;
                    // PTCreate components get a view model that tracks separate Standard and Pro
                    // installed versions, and every other component gets the general editor. Both
                    // kinds are logged with their installed and release versions as they are
                    // built.
                    if (c is PTCreateInformation ptCreateDownload)
                    {
                        var ptVm = new PTCreateVersionViewModel(ptCreateDownload, pages, trace);
                        this.Trace.Info($"{ptCreateDownload.Title} - Installed [Standard: {ptVm.StandardVersion} : {ptVm.StandardUpToDate}] " +
                            $"[Pro: {ptVm.ProVersion} : {ptVm.ProUpToDate}] - Release [{ptVm.ReleaseVersion}]");

                        vm = ptVm;
                    }
                    else
                    {
                        vm = new EditComponentViewModel(c, Trace);
                        this.Trace.Info($"{vm.ComponentNameEnum} - Installed [{vm.InstalledVersion} : {vm.IsUpToDate}] " +
                            $"- Release [{vm.ReleaseVersion}]");
                    }

                    // A binding on NextPage re-reads PeekNextPage whenever the user ticks or
                    // unticks a component.
                    vm.ShouldInstallChanged += (s, a) => OnPropertyChanged(nameof(NextPage));
                    return vm;
                })
                .ToList();

            // ToList above creates the wrappers once; without it, each enumeration of these groups
            // would build new view models and new event subscriptions. The three groups are lazy
            // filters that re-run on each access. An up-to-date component lands only in
            // UpToDateComponents, whatever its IsRequired value.
            this.RequiredComponents = edit
                .Where(e => e.IsRequired && !e.IsUpToDate);

            this.OptionalComponents = edit
                .Where(e => !e.IsRequired && !e.IsUpToDate);

            this.UpToDateComponents = edit
                .Where(e => e.IsUpToDate);

            this.ReturnCommand = new RelayCommand(Return);
            this.ConfirmInstallationCommand = new RelayCommand(obj => ConfirmInstallation());
        }

        /// <summary>
        /// Provides a list of necessary information about a particular printer
        /// </summary>
        public IPrinterInstallationInfo InstallationInfo { get; }

        /// <summary>
        /// Reference to the navigation service object
        /// </summary>
        public INavigatePages PageNavigator { get; }

        public ITrace Trace { get; }

        #region Commands

        public ICommand ConfirmInstallationCommand { get; }

        /// <summary>
        /// Return to the previous page
        /// </summary>
        public ICommand ReturnCommand { get; }

        public ICommand SkipToRegistrationCommand { get; }

        #endregion Commands

        /// <summary>
        /// Returns true as soon as any outdated required component exists. Otherwise it is true
        /// only if an outdated optional component has ShouldInstall set, so selected up-to-date
        /// components do not count.
        /// </summary>
        public bool HasChosenComponentsToInstall
        {
            get
            {
                if (RequiredComponents.Any())
                {
                    return true;
                }

                return OptionalComponents.Any(p => p.ShouldInstall);
            }
        }

        public bool HasOptionalComponents
        {
            get => OptionalComponents.Any();
        }

        public bool HasRequiredComponents
        {
            get => RequiredComponents.Any();
        }

        public bool HasUpToDateComponents
        {
            get => UpToDateComponents.Any();
        }

        public bool IsAllUpToDate
        {
            // True when both the required and the optional groups are empty, meaning no component
            // is outdated.
            get => !HasRequiredComponents && !HasOptionalComponents;
        }

        public InstallerPage NextPage
        {
            get
            {
                // Unwraps PeekNextPage with Value, so the navigator must have a next page to
                // report whenever this is read.
                return this.PageNavigator.PeekNextPage.Value;
            }
        }

        /// <summary>
        /// Get all optional components
        /// </summary>
        public IEnumerable<EditComponentViewModel> OptionalComponents { get; }
        /// <summary>
        /// Get components that require download or update
        /// </summary>
        public IEnumerable<EditComponentViewModel> RequiredComponents { get; }
        /// <summary>
        /// Get components that are up to date
        /// </summary>
        public IEnumerable<EditComponentViewModel> UpToDateComponents { get; }

        private IEnumerable<IInstallationInfo> AllComponents { get; }
        /// <summary>
        /// Filters the underlying installation info rather than the wrappers, so it reflects
        /// ShouldInstall as stored on each component.
        /// </summary>
        private IEnumerable<IInstallationInfo> ComponentsToInstall => this.AllComponents.Where(c => c.ShouldInstall);

        private void ConfirmInstallation()
        {
            // Aggregate without a seed throws on an empty sequence, so the list is built only
            // after Any() confirms there is at least one entry.
            if (ComponentsToInstall.Any())
            {
                // A software entry contributes its title, the driver contributes its model name
                // plus " Driver", and any other type contributes an empty string. For example, a
                // selected PT2 driver and the PTCreate title give "PT2 Driver, PTCreate".
                var toInstallList = ComponentsToInstall
                    .Select(c => (c as SoftwareInformation)?.Title.ToString() ??
                        (c is PrinterInformation printer ? printer.Model.ToString() + " Driver" : ""))
                    .Aggregate((a, b) => a + ", " + b);

                this.Trace.Info($"Confirming installation selection. [ToInstall: {toInstallList}]");
            }
            else
            {
                this.Trace.Info("No components selected to install. Continue to next page.");
            }

            this.PageNavigator.NextPage(false);
        }

        /// <summary>
        /// Return to the previous page
        /// </summary>
        /// <param name="obj"></param>
        private void Return(object obj)
        {
            this.PageNavigator.PreviousPage(true);
        }
    }
}
