/*
 * Exercises two failure paths against the printers handed to WriteSmallLan: setting a static
 * address on a USB printer when the wrong printer, nobody, or a busy printer answers, and reading
 * a serial only from a printer that answers. Each case builds the printer list, creates
 * installation info from the PrintTest base, and calls the static helpers directly with the base's
 * Trace.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Torlafen.Print;
    using Torlafen.Print.Connection;
    using Torlafen.Print.Modules;
    using Xunit;

    public class PrinterErrorPathTests : PrintTest
    {
        /// <summary>
        /// Static set on a USB printer at 127.0.0.21 (its own address, so no ping): another printer
        /// answering there, nobody answering until cancelled, the printer busy.
        /// </summary>
        [Theory]
        [InlineData(true, false, SetStaticIpStates.WrongPrinter)]
        [InlineData(false, false, SetStaticIpStates.Cancelled)]
        [InlineData(false, true, SetStaticIpStates.UnexpectedException)]
        public async Task StaticConfigurationFailsWhenTheRightPrinterDoesNotAnswer(bool otherPrinterThere, bool busy, SetStaticIpStates expected)
        {
            // The Single lookup below needs exactly one printer in the collection with a USB
            // connection, so the printer added for the wrong-printer case must not be one.
            var printers = new List<object> { Printer(ip: "127.0.0.21", usb: true, network: false, busy: busy) };
            if (otherPrinterThere)
            {
                // A second printer with a different serial at the same address; in this case the
                // action hands it back as ResultPrinter.
                printers.Add(Printer("1111111111", "127.0.0.21"));
            }

            WriteSmallLan(printers.ToArray());
            var collection = (PrinterCollection)CreateInfo().Printers;
            await collection.RefreshUsbPrintersAsync();
            var usbPrinter = (IHaveNetworkConnection)collection.GetCollection().Single(p => p.Connection is UsbPrinterApi);
            var states = new Recorder();
            // The six-second token bounds the wait when nobody answers, and that row expects
            // Cancelled as the last reported state.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(6));

            var action = await ConfigureForStaticIpAction.Configure(usbPrinter, collection, IPAddress.Parse("127.0.0.21"), IPAddress.Parse("255.255.255.248"),
                                                                    IPAddress.Parse("127.0.0.17"), Trace, states, cancel.Token);

            Assert.False(action.Success);
            // Only the last reported state is checked; the states reported before it are not
            // constrained.
            Assert.Equal(expected, states.Last());
            Assert.Equal(otherPrinterThere, action.ResultPrinter != null);
        }

        /// <summary>The serial comes from the first printer not offline that can take commands or is on TCP; busy ones give none.</summary>
        [Theory]
        [InlineData(true, true, false, true, "0123456789")]
        [InlineData(true, false, false, false, null)]
        [InlineData(true, true, true, false, null)]
        [InlineData(false, true, true, true, null)]
        public async Task SerialComesOnlyFromAPrinterThatAnswers(bool usb, bool online, bool busy, bool found, string serial)
        {
            // One printer, either USB only or network only. Rows: online USB gives serial
            // 0123456789; offline gives none; busy USB is not chosen at all; a busy network
            // printer is still chosen but gives no serial.
            WriteSmallLan(Printer(usb: usb, network: !usb, online: online, busy: busy));
            var info = CreateInfo();

            Assert.Equal(found, await SerialNumberHelper.GetFirstPrinter(info.Printers, Trace) != null);
            Assert.Equal(serial, await SerialNumberHelper.GetSerialNumberAsync(info.Printers, Trace, CancellationToken.None));
        }

        /// <summary>
        /// Report is called directly rather than through Progress&lt;T&gt;, so each state is added
        /// synchronously and the list keeps the order of the reports.
        /// </summary>
        private class Recorder : List<SetStaticIpStates>, IProgress<SetStaticIpStates>
        {
            public void Report(SetStaticIpStates value) => Add(value);
        }
    }
}
