/*
 * Records the printer installation type chosen through SelectInstallTypeCommand and moves the
 * wizard forward. The command passes the chosen type to SelectInstallType, which logs it and
 * stores it. Setting InstallType raises PropertyChanged, so bindings see the new choice.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Torlafen.Common.Logging;
using Torlafen.Common.UI.WPF;
using Torlafen.Common.UI.WPF.Command.Generic;
using Torlafen.Print;
using Torlafen.Print.Modules;

namespace Torlafen.Installer.Application.ViewModel
{
    public class SelectPrinterInstallationViewModel : ViewModelBase
    {
        private PrinterInstallType _installType;


        public SelectPrinterInstallationViewModel(INavigatePages pages,
            ITrace trace)
        {
            Navigator = pages;
            Trace = trace;
            SelectInstallTypeCommand = new RelayCommand<PrinterInstallType>(SelectInstallType);
        }


        private INavigatePages Navigator { get; }
        private ITrace Trace { get; }


        public ICommand SelectInstallTypeCommand { get; }
        public PrinterInstallType InstallType
        {
            get => _installType;
            set 
            {
                _installType = value;
                OnPropertyChanged();
            }
        }
        

        private void SelectInstallType(PrinterInstallType type)
        {
            Trace.Info($"Selected installation type. Navigating. [InstallType: {type}]");
            // The type is stored before navigating, so it is already set when the navigator moves
            // to the next page.
            InstallType = type;
            Navigator.NextPage(false);
        }
    }
}
