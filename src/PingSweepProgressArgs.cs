/*
 * Holds one ping sweep result: the address pinged, with IsOnline true only when the reply status
 * was Success.
 */
using System.Net;

namespace Torlafen.Installer.Application.ViewModel
{
    internal class PingSweepProgressArgs
    {
        public PingSweepProgressArgs(IPAddress ipChecked, bool isOnline)
        {
            IpChecked = ipChecked;
            IsOnline = isOnline;
        }

        public IPAddress IpChecked { get; }
        public bool IsOnline { get; }
    }
}
