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
        /// Builds the connection-choice page. The Next handler routes by selectedMode, which starts
        /// as Bluetooth here; only when it is Wifi does it check the Internet link and branch on
        /// cable versus Wi-Fi.
        /// </summary>
        private void ShowConnectionChoice()
        {
            ResetShell(true);
            selectedMode = SetupMode.Bluetooth;
            TitleLabel("Choose Printer Connection");
            TextLabel("Select the customer's printer connection type first. For F&B install, USB or Wi-Fi are recommended. Bluetooth can also be used when the printer supports it.", 660);

            var panel = Card(0, 166, 720, 230);

            Card connectionCard;
            var usb = ChoiceCard(24, 30, "Connect Printer via LAN / USB", "Recommended for F&B installation. Use LAN for LAN / Ethernet connection. Use the USB adapter / cable provided by the customer only when using a Wi-Fi based connection.", Accent, out connectionCard);
            usb.Width = 338;
            connectionCard.Width = 338;
            usb.Height = 118;
            connectionCard.Height = 118;
            // The handler returns early while this is null, so a selected card must always be
            // assigned before Next can do anything.
            Card selectedCard = connectionCard;

            Card rollCard;
            var roll = ChoiceCard(378, 30, "Install Roll Paper", "Open the printer cover and guide the customer through paper loading.", Color.FromArgb(100, 110, 125), out rollCard);
            roll.Width = 338;
            rollCard.Width = 338;
            roll.Height = 118;
            rollCard.Height = 118;

            panel.Controls.Add(new Label { Text = "Recommended connection:", Font = new Font("Segoe UI Semibold", 12), Location = new Point(24, 24), AutoSize = true });

            AddWifiPrintGuideLink(panel, 24, 166);

            var next = Cta();
            next.Text = "Try Again  →";

            next.Click += async delegate
            {
                if (selectedCard == null)
                    return;

                if (selectedMode == SetupMode.Bluetooth)
                {
                    ShowBluetooth();
                    return;
                }

                if (selectedMode != SetupMode.Wifi)
                {
                    ShowSetupPage();
                    return;
                }

                // Disabled during the async check so repeated clicks cannot start overlapping
                // network checks or navigations.
                next.Enabled = false;
                next.Text = "Checking network...";

                try
                {
                    bool hasInternet = await NetworkHelper.HasInternetAccessAsync();

                    if (!hasInternet)
                    {
                        MessageBox.Show("This computer is not connected to the Internet.\n\nConnect the PC to your Internet router using Wi-Fi or LAN / Ethernet, then click Try Again.", "Connect to Internet", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Restores the label set to "Checking network..." above; the finally block
                        // then re-enables the button so staff can retry.
                        next.Text = "Try Again  →";
                        return;
                    }

                    PrimaryConnectionType primaryType = NetworkHelper.GetPrimaryConnectionType();

                    // A cabled PC is switched to the UsbWifi mode and page rather than the Wi-Fi
                    // search, and selectedMode is updated so later steps see the real mode.
                    if (primaryType == PrimaryConnectionType.Ethernet)
                    {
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

                    // Reached when the link is up but the primary type is neither Ethernet nor
                    // Wi-Fi; the user stays on this page.
                    MessageBox.Show("We could not identify whether this PC is connected through Wi-Fi or LAN / Ethernet.\n\nPlease check the network connection and try again.", "Network Connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    next.Text = "Try Again  →";
                }
                finally
                {
                    // The control may already be torn down when the await resumes: a successful
                    // check navigates to another page, which resets the shell, so the button is
                    // only re-enabled while it is still on a live form.
                    if (!IsDisposed && next.Parent != null)
                        next.Enabled = true;
                }
            };
        }

        /// <summary>
        /// Lists installed printers only when a printer purpose is pending; a null, empty or
        /// whitespace purpose goes to the welcome page instead.
        /// </summary>
        private async Task ShowInstalledPrintersAtStartupAsync()
        {
            if (!string.IsNullOrWhiteSpace(pendingPrinterPurpose))
            {
                var installedPrinters = await GetInstalledPrintersAsync();

                ShowInstalledPrinters(installedPrinters);
            }
            else
            {
                ShowWelcome();
            }
        }

        private void ShowWifiPrinterSearchPage()
        {
            ResetShell(true);
            TitleLabel("Select a Connected Printer");
            TextLabel("The KP-307 Series can be recognized without specifying a passcode.", 610);

            string[] frames = { "◐", "◓", "◑", "◒" };
            int frame = 0;

            var icon = new Label { Text = frames[0], Font = new Font("Segoe UI", 18), AutoSize = true, Location = new Point(0, 122) };
            Controls.Add(icon);

            var status = new Label { AutoSize = true, Location = new Point(40, 132) };
            Controls.Add(status);

            var rescan = LightButton("Scan Again", 130);
            rescan.Location = new Point(590, 124);
            Controls.Add(rescan);

            FlowLayoutPanel printerSelectionPanel = new FlowLayoutPanel();
            printerSelectionPanel.Size = new Size(720, 200);
            printerSelectionPanel.Location = new Point(0, 166);
            printerSelectionPanel.AutoScroll = true;
            printerSelectionPanel.WrapContents = false;
            printerSelectionPanel.FlowDirection = FlowDirection.TopDown;

            Controls.Add(printerSelectionPanel);

            // Spinner advances every 150 ms, cycling the four frames by modulo so frame can grow
            // without indexing past the array.
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += delegate
            {
                if (!icon.IsDisposed)
                    icon.Text = frames[frame++ % frames.Length];
            };
            // The timer is tied to the spinner label's lifetime, so leaving the page, which
            // disposes the label, also stops and releases the timer.
            icon.Disposed += delegate { timer.Dispose(); };

            back.Click += delegate { ShowConnectionChoice(); };

            // One scan pass: clears old results, lists each found printer with a test or setup
            // action, and reports failures in the status line instead of throwing.
            Func<Task> scan = async delegate
            {
                rescan.Enabled = false;
                // Cleared first so a rescan never shows rows from the previous pass next to new
                // ones.
                printerSelectionPanel.Controls.Clear();
                status.Text = "Scanning LAN for PSF-307 printers…";
                status.ForeColor = Muted;

                try
                {
                    List<LanPrinterInfo> printers = await FindLanPrintersAsync();

                    if (printers.Count == 0)
                    {
                        status.Text = "No PSF-307 printer found. Check the LAN cable and printer power, then Scan Again.";
                        status.ForeColor = Color.FromArgb(190, 65, 55);
                        return;
                    }

                    // A single result gets the short message because it may be set up
                    // automatically below.
                    status.Text = printers.Count == 1 ? "1 compatible printer found." : $"{printers.Count} compatible printers found. Choose a Pending printer to set up.";
                    status.ForeColor = Color.FromArgb(35, 145, 75);

                    foreach (var printer in printers)
                    {
                        var item = new Panel { Width = 700, Height = 104, BackColor = Color.FromArgb(248, 249, 251), Margin = new Padding(0, 0, 0, 10) };
                        string name = string.IsNullOrWhiteSpace(printer.Name) ? "PSF-307" : printer.Name;
                        item.Controls.Add(new Label { Text = name, Font = new Font("Segoe UI Semibold", 12), AutoSize = true, Location = new Point(18, 14) });
                        item.Controls.Add(new Label { Text = "IP: " + printer.Ip + "   •   MAC: " + (string.IsNullOrWhiteSpace(printer.Mac) ? "Unknown" : printer.Mac), AutoSize = true, ForeColor = Muted, Location = new Point(18, 44) });

                        var state = new Label
                        {
                            Text = printer.IsInstalled ? "✓ Setup Complete  •  " + printer.QueueName : "● Pending Setup",
                            AutoSize = true,
                            ForeColor = printer.IsInstalled ? Color.FromArgb(35, 145, 75) : Accent,
                            Location = new Point(18, 69)
                        };
                        item.Controls.Add(state);

                        if (printer.IsInstalled)
                        {
                            var test = LightButton("Print Test", 120);
                            test.Location = new Point(555, 34);
                            test.Click += delegate { PrintTestReceipt(null, true, printer.QueueName); };
                            item.Controls.Add(test);
                        }
                        else
                        {
                            var setup = OrangeButton("Setup This Printer", 170);
                            setup.Location = new Point(505, 34);
                            setup.Click += async delegate
                            {
                                // Disabled before the await so a second click cannot start a
                                // duplicate setup for the same printer.
                                setup.Enabled = false;
                                await SetupLanPrinterAsync(printer.Ip);
                            };
                            item.Controls.Add(setup);
                        }

                        printerSelectionPanel.Controls.Add(item);
                    }

                    var pending = printers.Where(x => !x.IsInstalled).ToList();

                    // Auto-starts setup only when exactly one printer was found and it is still
                    // pending; with several printers, or an installed one, staff choose.
                    if (printers.Count == 1 && pending.Count == 1)
                        await SetupLanPrinterAsync(pending[0].Ip);
                }
                catch (Exception ex)
                {
                    status.Text = "LAN scan failed: " + ex.Message;
                    status.ForeColor = Color.FromArgb(190, 65, 55);
                    Log("LAN scan error: " + ex.Message);
                }
                finally
                {
                    // Runs on success, empty result and failure alike, so Scan Again is always
                    // usable once a pass ends.
                    rescan.Enabled = true;
                }
            };

            rescan.Click += async delegate { await scan(); };

            timer.Start();
            // The first scan starts without awaiting so the page appears at once; its own catch
            // handles scan errors.
            _ = scan();
        }
    }
}
