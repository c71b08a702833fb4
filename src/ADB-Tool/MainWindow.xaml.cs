/*
 * Connects a local adb server to Android devices and drives one app on them from this window. The
 * constructor reads client addresses from the registry into spaceDIPs, starts the adb server,
 * connects to each address and reports the devices found. It then starts a 2-second timer that
 * keeps a DeviceMonitor running; each device the monitor reports as connected gets the app
 * launched. Buttons list devices, start, stop or restart the app, reboot devices, add addresses by
 * hand and switch monitoring off or on. Every caught exception is appended to xBox, followed by a
 * blank line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using SharpAdbClient;
using Microsoft.Win32;



namespace ADB_Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each tick calls MonitorConnections; only TikTok starts this timer and only TikTokStop
        /// stops it.
        /// </summary>
        DispatcherTimer dtClockTime = new DispatcherTimer();
        /// <summary>
        /// Null until the first tick; MonitorConnections creates a new one only when this is null
        /// or not running.
        /// </summary>
        private DeviceMonitor monitor;
        /// <summary>
        /// Filled once by GetSpaceDIps before StartServer reads it. Entries can be empty strings
        /// when a description had no colon.
        /// </summary>
        private List<string> spaceDIPs = new List<string>();
        /// <summary>
        /// The 64-bit view makes the lookup read the 64-bit hive even if the process runs as
        /// 32-bit.
        /// </summary>
        private RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public MainWindow()
        {
            InitializeComponent();
            // Order matters: GetSpaceDIps must fill spaceDIPs before StartServer connects to those
            // addresses, and both write to xBox, which InitializeComponent creates.
            GetSpaceDIps();
            StartServer();
            TikTok();

        }
        private void TikTok()
        {
            dtClockTime.Interval = TimeSpan.FromMilliseconds(2000);
            // Removing the handler before adding it keeps a single subscription, so pressing Start
            // again does not make each tick run MonitorConnections twice.
            dtClockTime.Tick -= timer_Elapsed;
            dtClockTime.Tick += timer_Elapsed;
            if (!dtClockTime.IsEnabled) dtClockTime.Start();
        }
        public void TikTokStop()
        {
            if (dtClockTime.IsEnabled) dtClockTime.Stop();
            // Disposing the monitor stops connect events, so no app launch happens while
            // monitoring is off.
            if (monitor != null) monitor.Dispose();
        }
        private void MonitorConnections()
        {
            if (monitor != null && monitor.IsRunning) return; // keep the running monitor: a new one reports every device again
            try
            {
                // The monitor talks to the adb server on the loopback address and default port, so
                // StartServer must have started it. If construction or Start throws, the monitor
                // is still null or not running, so the next tick tries again.
                monitor = new DeviceMonitor(new AdbSocket(new IPEndPoint(IPAddress.Loopback, AdbClient.AdbServerPort)));
                monitor.DeviceConnected += this.OnDeviceConnected;
                monitor.Start();
            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }

        }
        private void OnDeviceConnected(object sender, DeviceDataEventArgs e)
        {
            ConsoleOutputReceiver receiver = new ConsoleOutputReceiver();
            // Sends one monkey launch event for the package's launcher activity to the newly
            // connected device; the receiver's output is not read.
            AdbClient.Instance.ExecuteRemoteCommand("monkey -p " + "ph.spacedesk.beta -c android.intent.category.LAUNCHER 1", e.Device, receiver);

        }
        private void timer_Elapsed(object sender, EventArgs e)
        {

            MonitorConnections();

        }
        /// <summary>
        /// Reads the ClientDescription value under each subkey of the registry key and keeps the
        /// address part.
        /// </summary>
        private void GetSpaceDIps()
        {
            // Client IP Addresses are stored in registry
            // This is done in order to read them into a List<>
            // SpaceD needs to be installed on the server for the code below to work
            // From that list we will try to connect to devices
            // Registry Key location in x64 machine: HKEY_LOCAL_MACHINE\SOFTWARE\datronicsoft\spacedesk
            RegistryKey rkc, subKey;
            string clientSubKeysLocation;

            rkc = hklm.OpenSubKey(@"SOFTWARE\datronicsoft\spacedesk");

            try
            {
                if (rkc != null)
                {
                    string[] clientSubKeys = rkc.GetSubKeyNames();

                    foreach (string subKeyName in clientSubKeys)
                    {
                        clientSubKeysLocation = @"SOFTWARE\datronicsoft\spacedesk\" + subKeyName;
                        subKey = hklm.OpenSubKey(clientSubKeysLocation);
                        if (subKey.GetValue("ClientDescription") != null)
                        {
                            string value = subKey.GetValue("ClientDescription").ToString();
                            string tmpIP = Regex.Match(value, @"\S*(?=:)").ToString();
                            // Empty results are added too; StartServer skips them by length, but
                            // StartCheck still counts them.
                            spaceDIPs.Add(tmpIP);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }
        }
        private void StartServer()
        {
            try
            {
               
                AdbServer server = new AdbServer();
                // With restartServerIfNewer false, a server that is already running is kept as it
                // is.
                server.StartServer(@"C:\apps\ADBTool\exe\adb.exe", restartServerIfNewer: false);

                foreach (string aSpaceDIP in spaceDIPs)
                {
                    // Skips the empty entries left by descriptions without a colon.
                    if (aSpaceDIP.Length > 0)
                        AdbClient.Instance.Connect(aSpaceDIP);
                }

                // Runs only if the server start and every connect succeed; any exception skips the
                // device check.
                StartCheck();
            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }

        }
        private void StartCheck() // startup - check for active devices
        {
            var devices = AdbClient.Instance.GetDevices();

            int registryCount = 0; // we will count clients in Registry
            int connectedCount = 0; // and connected clients

            // This count includes empty entries, so it can be nonzero even if no address was
            // usable.
            foreach (string address in spaceDIPs) { registryCount++; } // count how many IPs in registry list 

            foreach (DeviceData device in devices) { connectedCount++; } // count connected devices

            // The hint to add clients by hand appears only when the registry gave no entries and
            // adb lists no devices.
            if (registryCount == 0 && connectedCount == 0)
            {
                // connection failed 

                xBox.Items.Add(registryCount.ToString() + " clients connected");
                xBox.Items.Add("Try adding them " + "manually");
                xBox.Items.Add("Repeat for each client");
                xBox.Items.Add("");
            }
            else
            {
                xBox.Items.Add(connectedCount.ToString() + " clients connected to system");

                // CheckClients clears xBox first, so its device list replaces the count line just
                // added.
                CheckClients();  // check for devices

            }
        }
        private void CheckClients()
        {
            try
            {
                // Clearing here also drops earlier errors and messages each time Check is pressed.
                xBox.Items.Clear(); 
                var devices = AdbClient.Instance.GetDevices();

                foreach (DeviceData device in devices)
                {
                    xBox.Items.Add(device.Name + " " + device.Serial);
                }

                int i = 0;
                
                // Counts the same collection listed above, so the total matches the lines shown.
                foreach (DeviceData device in devices) { i++; }

                xBox.Items.Add(i.ToString() + " clients connected");
                xBox.Items.Add("");

            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }

        }

        /// <summary>
        /// The 400 ms delay yields to the dispatcher so the status line is drawn before the device
        /// commands start.
        /// </summary>
        private async Task StartSpaceD()
        {
            xBox.Items.Add("Starting SpaceD...");
            await Task.Delay(400);
            try
            {
                var devices = AdbClient.Instance.GetDevices();

                foreach (DeviceData device in devices)
                {
                    ConsoleOutputReceiver receiver = new ConsoleOutputReceiver();
                    // Task.Run moves the blocking adb call off the UI thread. Awaiting each call
                    // in turn handles devices one at a time and resumes on the UI thread for the
                    // later xBox updates.
                    await Task.Run(() => {
                        AdbClient.Instance.ExecuteRemoteCommand("monkey -p " + "ph.spacedesk.beta -c android.intent.category.LAUNCHER 1", device, receiver);
                    });
                }
                xBox.Items.Add("SpaceD started");
                xBox.Items.Add("");
            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }

        }
        private async Task StopSpaceD()
        {

            xBox.Items.Clear();
            xBox.Items.Add("Stopping SpaceD...");
            await Task.Delay(500);

            try
            {
                var devices = AdbClient.Instance.GetDevices();

                foreach (DeviceData device in devices)
                {
                    ConsoleOutputReceiver receiver = new ConsoleOutputReceiver();
                    await Task.Run(() => {
                        // force-stop ends the package's processes on each device; the loop works
                        // like the one in StartSpaceD.
                        AdbClient.Instance.ExecuteRemoteCommand("am force-stop " + "ph.spacedesk.beta", device, receiver);
                    });
                }

                xBox.Items.Add("SpaceD stopped");
                xBox.Items.Add("");
            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }

        }

        private async Task RebootDevices()
        {
            xBox.Items.Clear();
            xBox.Items.Add("Rebooting devices...");
            await Task.Delay(400);
            try
            {
                var devices = AdbClient.Instance.GetDevices();

                foreach (DeviceData device in devices)
                {
                    ConsoleOutputReceiver receiver = new ConsoleOutputReceiver();
                    // Unlike the start and stop loops, each reboot command runs directly on the UI
                    // thread, one device after another.
                    AdbClient.Instance.ExecuteRemoteCommand(@"reboot", device, receiver);
                }

                xBox.Items.Add("Devices rebooted");
                xBox.Items.Add("");
            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }

        }
        private void ManualConnection() //      Manually connect ADB with clients
        {
            bool isOK = false;

            // Rejects text under 6 characters or the untouched prefix; anything else goes to
            // Connect, whose exceptions AddBtn_Click catches.
            if (TBox.Text.Length < 6 || TBox.Text == "192.168.1.")
            {
                xBox.Items.Add("IP Invalid");
            }
            else
            {
                AdbClient.Instance.Connect(TBox.Text);

                var devices = AdbClient.Instance.GetDevices();

                foreach (DeviceData device in devices)
                {
                    if (device.Serial == TBox.Text || device.Serial.StartsWith(TBox.Text + ":")) // the serial is IP:port
                        isOK = true;
                }

                if (isOK == true)
                {
                    // After either outcome the box resets to the prefix with the caret at its end,
                    // ready for the next address.
                    xBox.Items.Add(TBox.Text + " successfully connected"); TBox.Text = "192.168.1."; TBox.Focus(); TBox.CaretIndex = TBox.Text.Length;
                }
                else
                {
                    xBox.Items.Add(TBox.Text + " device is not online! Check client or IP and try again"); TBox.Text = "192.168.1."; TBox.Focus(); TBox.CaretIndex = TBox.Text.Length;
                }

            }
        }
        private void CheckBtn_Click(object sender, RoutedEventArgs e)
        {
            // Show connected clients
            CheckClients();
        }

        private async void StartDBtn_Click(object sender, RoutedEventArgs e)
        {
            // Button Start SpaceD
            await StartSpaceD();
            
        }

        private async void StopDBtn_Click(object sender, RoutedEventArgs e)
        {
            // Button Stop SpaceD
            await StopSpaceD();
            
        }

        private async void RestartDBtn_Click(object sender, RoutedEventArgs e)
        {
            // Button Restart SpaceD
            await StopSpaceD();
            // Runs after StopSpaceD completes, so the app is stopped on all devices before any is
            // launched again.
            await StartSpaceD();  
        }

        private async void RebootDBtn_Click(object sender, RoutedEventArgs e)
        {
            // Button Reboot Device
            await RebootDevices();
        }

        private void ManualBtn_Click(object sender, RoutedEventArgs e)
        {
            // Shows the manual-connection panel; FinishBtn_Click hides the same four controls.
            TBock.Visibility = Visibility.Visible;
            TBock.Text = "Manual Connection: Enter IP and click Add - Repeat to add more clients - Click Finish to close";
            TBox.Visibility = Visibility.Visible;
            AddBtn.Visibility = Visibility.Visible;
            FinishBtn.Visibility = Visibility.Visible;
            TBox.Focus();
            TBox.CaretIndex = TBox.Text.Length;
            this.UpdateLayout();
        }

        private void FinishBtn_Click(object sender, RoutedEventArgs e)
        {
            TBock.Visibility = Visibility.Hidden;
            TBox.Visibility = Visibility.Hidden;
            AddBtn.Visibility = Visibility.Hidden;
            FinishBtn.Visibility = Visibility.Hidden;
            this.UpdateLayout();
            // Resetting after hiding makes the next opening start from the prefix.
            TBox.Text = "192.168.1.";
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ManualConnection();
            }
            catch (Exception ex)
            {
                xBox.Items.Add(ex);
                xBox.Items.Add("");
            }
        }

        private void StopMonitoringBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only one of the two monitoring buttons is visible at a time, so start and stop
            // alternate.
            TikTokStop();
            StopMonitoringBtn.Visibility = Visibility.Hidden;
            StartMonitoringBtn.Visibility = Visibility.Visible;
        }

        private void StartMonitoringBtn_Click(object sender, RoutedEventArgs e)
        {
            TikTok();
            StartMonitoringBtn.Visibility = Visibility.Hidden;
            StopMonitoringBtn.Visibility = Visibility.Visible;
        }
    }
}
