/*
 * Chooses which setup wizard page to show. The connection-choice Next button dispatches on
 * selectedMode; for Wi-Fi, it checks Internet access and the PC's primary link before picking a
 * page. At startup, installed printers are shown only when pendingPrinterPurpose has text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValmeBex
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The Next of the connection-choice page routes by selectedMode; only when it is Wifi does it
        /// check the Internet link and branch on cable versus Wi-Fi.
        /// </summary>
        private async void ShowNextForConnection()
        {
            if (selectedMode == SetupMode.Bluetooth)
            {
                ShowBluetooth();
                return;
            }

            // Any mode other than Bluetooth and Wifi goes straight to the setup page, skipping the
            // network checks below.
            if (selectedMode != SetupMode.Wifi)
            {
                ShowSetupPage();
                return;
            }

            // Without Internet access the user stays on the current page, and the message asks
            // them to connect and retry.
            if (!await NetworkHelper.HasInternetAccessAsync())
            {
                MessageBox.Show("This computer is not connected to the Internet.\n\nConnect the PC to your Internet router using Wi-Fi or LAN / Ethernet, then click Try Again.", "Connect to Internet", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            PrimaryConnectionType primaryType = NetworkHelper.GetPrimaryConnectionType();

            if (primaryType == PrimaryConnectionType.Ethernet)
            {
                // A cable-connected PC switches selectedMode to UsbWifi, so later steps follow the
                // USB-to-Wi-Fi path instead of the Wifi one.
                selectedMode = SetupMode.UsbWifi;
                ShowUsbToWifiPage();
                return;
            }

            if (primaryType == PrimaryConnectionType.Wifi)
            {
                selectedMode = SetupMode.Wifi;
                ShowWifiPrinterSearchPage();
                return;
            }

            // Reached for any other primary type, and the page does not change.
            MessageBox.Show("We could not identify whether this PC is connected through Wi-Fi or LAN / Ethernet.\n\nPlease check the network connection and try again.", "Network Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async Task ShowInstalledPrintersAtStartupAsync()
        {
            // A purpose that is only whitespace counts as none, so startup shows the welcome page.
            if (!string.IsNullOrWhiteSpace(pendingPrinterPurpose))
            {
                ShowInstalledPrinters(await GetInstalledPrintersAsync());
            }
            else
            {
                ShowWelcome();
            }
        }
    }
}
