using System;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.Logging;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// View model to manage decorating the installation option for a component.
    /// </summary>
    public class EditComponentViewModel : ViewModelBase
    {
        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public EditComponentViewModel(IInstallationInfo component, ITrace trace)
        {
            // ComponentNameEnum stays null when the component is neither a SoftwareInformation nor
            // a PrinterInformation.
            Component = component;
            Trace = trace;
            if (component is SoftwareInformation softComp)
            {
                this.ComponentNameEnum = softComp.Title;
            }
            else if (component is PrinterInformation prtComp)
            {
                this.ComponentNameEnum = prtComp.Model;
            }
            // InstalledVersion must be set before ShouldInstall, because IsUpToDate reads it.
            InstalledVersion = Component.GetInstalledVersion();
            // Nothing installed gives a null InstalledVersion. A release version compared with
            // null by <= is false, so a missing component starts out selected.
            ShouldInstall = !IsUpToDate;
        }

        /// <summary>
        /// Invokes when the <see cref="ShouldInstall"/> flag has changed.
        /// </summary>
        public event EventHandler<bool> ShouldInstallChanged;

        public System.Enum ComponentNameEnum { get; }

        /// <summary>
        /// Gets the currently installed component information.
        /// </summary>
        public Version InstalledVersion { get; }

        /// <summary>
        /// Gets a flag indicating whether or not this component installer is up to date.
        /// </summary>
        public virtual bool IsUpToDate => this.ReleaseVersion <= InstalledVersion;
        
        /// <summary>
        /// Gets a flag indicating if the <see cref="Component"/> is required for install.
        /// </summary>
        public bool IsRequired => Component.IsRequired;

        /// <summary>
        /// Gets or sets a flag indicating whether or not <see cref="Component"/> should be installed or
        /// updated.
        /// </summary>
        public bool ShouldInstall
        {
            get => Component.ShouldInstall;
            set
            {
                // Only a real change reaches the component and raises PropertyChanged and
                // ShouldInstallChanged, so setting the same value twice fires nothing.
                if (this.ShouldInstall != value)
                {
                    Component.ShouldInstall = value;
                    OnPropertyChanged(nameof(ShouldInstall));

                    // Handlers receive the value now stored on the component, not the field of
                    // this wrapper.
                    this.ShouldInstallChanged?.Invoke(this, Component.ShouldInstall);
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="Version"/> for <see cref="Component"/>.
        /// </summary>
        public Version ReleaseVersion => Component.Version;

        /// <summary>
        /// Gets the view model's trace.
        /// </summary>
        public ITrace Trace { get; }
        
        /// <summary>
        /// Gets a reference to the component of the wrapper.
        /// </summary>
        public IInstallationInfo Component { get; }
    }
}
