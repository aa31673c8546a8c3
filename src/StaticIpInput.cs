using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Torlafen.Common.UI.WPF;
using Torlafen.Print.Modules;

namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>
    /// Holds the static network settings. Every set validates the text; a parsed value is stored in
    /// the matching internal IPAddress property and its normalized text is shown, otherwise the
    /// IPAddress is null.
    /// </summary>
    public class StaticIpInput : ViewModelBase, INotifyDataErrorInfo
    {
        public DictionaryDataErrorProvider<InputErrors> ErrorProvider { get; } = new DictionaryDataErrorProvider<InputErrors>();

        #region Backing Fields
        private string _gatewayIp;
        private string _subnetMask;
        private string _userIp;
        #endregion

        public string GatewayIpSetting
        {
            get => _gatewayIp;
            set
            {
                GatewayIp = ValidateAndCoerceIpString(nameof(GatewayIpSetting), value);
                // When parsing fails, the raw input is kept so the user still sees what was typed.
                _gatewayIp = GatewayIp?.ToString() ?? value;
                OnPropertyChanged(nameof(GatewayIpSetting));
            }
        }
        public bool HasErrors => ErrorProvider.HasErrors;

        public string IpAddressSetting
        {
            get => _userIp;
            set
            {
                IpAddress = ValidateAndCoerceIpString(nameof(IpAddressSetting), value);
                _userIp = IpAddress?.ToString() ?? value;
                OnPropertyChanged(nameof(IpAddressSetting));
            }
        }
        public string SubnetMaskSetting
        {
            get => _subnetMask;
            set
            {
                SubnetMask = ValidateAndCoerceIpString(nameof(SubnetMaskSetting), value);
                _subnetMask = SubnetMask?.ToString() ?? value;
                OnPropertyChanged(nameof(SubnetMaskSetting));
            }
        }

        internal IPAddress GatewayIp { get; set; }
        internal IPAddress IpAddress { get; set; }
        internal IPAddress SubnetMask { get; set; }


        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
        {
            add { ErrorProvider.ErrorsChanged += value; }
            remove { ErrorProvider.ErrorsChanged -= value; }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            return ErrorProvider.GetErrors(propertyName);
        }


        /// <summary>
        /// Validates and coerces the ip string entered by the user into a proper IPAddress.
        /// 
        /// <para>Lists the errors of the ipString in the ErrorProvider instance by category of error: invalid
        /// character, empty string, parsing error.</para>
        /// </summary>
        /// <param name="name">Name of the property for which the IpAddress is set</param>
        /// <param name="ipAddress">the string user input</param>
        private IPAddress ValidateAndCoerceIpString(string name, string ipAddress)
        {
            // Errors for this property are cleared first, so errors from the previous value never
            // linger.
            ErrorProvider.ClearErrors(name);
            bool empty = string.IsNullOrEmpty(ipAddress);
            // char.IsDigit also accepts non-ASCII digits; those pass here and end as ParseError.
            bool validCharacters = ipAddress.All(c => char.IsDigit(c) || c == '.');
            // Empty input splits into 1 section, so it gets WrongSectionCount as well as
            // EmptyInput. "1.2.3" is rejected here even though IPAddress.Parse accepts forms with
            // fewer sections.
            bool validCount = ipAddress.Split('.').Count() == 4;

            if (empty)
            {
                ErrorProvider.AddError(name, InputErrors.EmptyInput);
            }
            if (!validCharacters)
            {
                ErrorProvider.AddError(name, InputErrors.InvalidCharacter);
            }
            if (!validCount)
            {
                ErrorProvider.AddError(name, InputErrors.WrongSectionCount);
            }

            if (!empty && validCharacters && validCount)
            {
                try
                {
                    return IPAddress.Parse(ipAddress);
                }
                catch
                {
                    ErrorProvider.AddError(name, InputErrors.ParseError);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a NetworkConfiguration object with Configuration Mode as Static. Returns null if any
        /// IP Address is missing or invalid.
        /// </summary>
        /// <param name="current">NetworkConfiguration object with the current network configuration of the printer.</param>
        public NetworkConfiguration GetNetworkConfig(NetworkConfiguration current)
        {
            // All three addresses must have parsed. A null means missing or invalid input, and no
            // partial configuration is built.
            if (GatewayIp == null || IpAddress == null || SubnetMask == null)
                return null;

            return current.GetStaticConfig(IpAddress, SubnetMask, GatewayIp);
        }
    }
}
