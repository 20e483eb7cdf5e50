/*
 * Drives a one-window tool that reads a device over a serial ModBus link and, when its stored date
 * falls within an allowed window, rewrites that date to a chosen number of years later. MainWindow
 * only handles the chrome buttons and log scrolling, while MainWindowViewModel holds the state
 * bound to the view. A five-second timer polls the selected port and resets the status colour when
 * no device answers, and a WMI device-change watcher refreshes the port list. The Update command
 * reads the serial number and module type, checks the window through ValidTimePeriod, then writes
 * the value from CalTimeSpan. The fields portLock, polling, InProgress and toRun stop a poll and
 * an update from using the port at the same time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Management;
using System.Diagnostics;
using Gasman_MPS_5_Year_Tool.WPF.Properties;
using Gasman_MPS_5_Year_Tool.WPF.Command;
using Gasman_MPS_5_Year_Tool.WPF.Models;
using Gasman_MPS_5_Year_Tool.ModBus;
using System.IO.Ports;
using System.Timers;

namespace Gasman_MPS_5_Year_Tool.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The view model is created here, so its constructor starts the port watcher and the
            // poll timer as soon as the window is built.
            DataContext = new MainWindowViewModel();
        }

        private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Log_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the newest log line in view: when appended text makes the log grow, the scroll
            // viewer jumps to its end.
            Scroller.ScrollToBottom();
        }
    }

    /// <summary>
    /// ViewModel
    /// </summary>
    public class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Read once at construction, then replaced each time the device-change watcher fires.
        /// </summary>
        private String[] comPorts = SerialPort.GetPortNames();
        public String[] ComPorts
        {
            get { return comPorts; }
            set { comPorts = value; OnPropertyChanged("ComPorts"); }
        }

        private String selectedItem;
        public String SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // Every assignment also writes the port name to user settings and saves them, so
                // the choice survives a restart. This includes the constructor's assignment, which
                // reloads the saved value.
                selectedItem = value; OnPropertyChanged("SelectedItem"); Settings.Default.COMPort = SelectedItem; Settings.Default.Save();
            }
        }

        private String text;
        public String Text
        {
            get { return text; }
            set { text = value; OnPropertyChanged("Text"); }
        }

        /// <summary>
        /// Status colour is white when idle or when no device answers a poll, light green after a
        /// successful write, and pink when the device is not eligible or an error occurs.
        /// </summary>
        private Brush colour = Brushes.White;
        public Brush Colour
        {
            get { return colour; }
            set { colour = value; OnPropertyChanged("Colour"); }
        }

        private Boolean inProgress;
        public Boolean InProgress
        {
            get { return inProgress; }
            set { inProgress = value; OnPropertyChanged("InProgress"); }
        }

        private Boolean isEnabled = true;
        public Boolean IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; OnPropertyChanged("IsEnabled"); }
        }

        private Boolean oneYear = false;
        public Boolean OneYear
        {
            get { return oneYear; }
            set { oneYear = value; OnPropertyChanged("OneYear"); }
        }

        private Boolean twoYear = false;
        public Boolean TwoYear
        {
            get { return twoYear; }
            set { twoYear = value; OnPropertyChanged("TwoYear"); }
        }

        private Boolean threeYear = false;
        public Boolean ThreeYear
        {
            get { return threeYear; }
            set { threeYear = value; OnPropertyChanged("ThreeYear"); }
        }

        private Boolean fourYear = false;
        public Boolean FourYear
        {
            get { return fourYear; }
            set { fourYear = value; OnPropertyChanged("FourYear"); }
        }

        /// <summary>
        /// Only one period is used. CalTimeSpan takes the first true flag in order from one to
        /// five, so five years applies when the other flags stay false.
        /// </summary>
        private Boolean fiveYear = true;
        public Boolean FiveYear
        {
            get { return fiveYear; }
            set { fiveYear = value; OnPropertyChanged("FiveYear"); }
        }

        /// <summary>
        /// Construct a new ViewModel, setup the EventWatcher and the polling Timer, and begin the search for a Gasman.
        /// </summary>
        public MainWindowViewModel()
        {
            // Restores the saved port before detection and polling start, so both begin from the
            // last choice.
            SelectedItem = Settings.Default.COMPort;
            LogMessage("Press 'Update' to start");
            StartDetection();
            // The timer is enabled in the initializer before Elapsed is attached, but the first
            // tick comes only after 5000 ms. Ticks are raised on a thread-pool thread, not on the
            // UI thread.
            timer = new System.Timers.Timer
            {
                Enabled = true,
                Interval = 5000,
            };
            timer.Elapsed += PollDevice;
        }

        /// <summary>
        /// On each tick, when no update holds the port, opens the selected port and reads only to
        /// see whether a device answers; the values read are discarded. After the read, any request
        /// that Update queued in toRun is started here.
        /// </summary>
        private void PollDevice(Object sender, ElapsedEventArgs e)
        {
            // InProgress is checked and polling set under portLock, as Update checks polling and
            // sets InProgress, so an update cannot start between the check and the set.
            Boolean claimed;
            lock (portLock) { claimed = !InProgress; if (claimed) { polling = true; } }
            if (claimed)
            {
                mBus = new ModBus.ModBus(SelectedItem);
                try
                {
                    mBus.FastRead(1, 2, 8);
                }
                catch
                {
                    // Any exception from the read is treated as no device present. It only resets
                    // the colour, and nothing is logged.
                    Colour = Brushes.White;
                }
                polling = false;

                // polling is already false at this point, so this Update call claims the port and
                // starts its worker before toRun is cleared.
                if (toRun)
                {
                    Update();
                    toRun = false;
                }
            }
        }


        /// <summary>
        /// Read the Gasman details and, if it is within the configuration window, write the new calibration due date
        /// </summary>
        private async void Update()
        {
            // When a poll is reading, the request is queued in toRun and PollDevice performs it
            // after its read. InProgress is set with the check under portLock, so no poll starts
            // before the worker runs.
            Boolean claimed;
            lock (portLock) { claimed = !polling; if (claimed) { InProgress = true; } }
            if (claimed)
            {
                // The device work runs off the UI thread, so the property setters inside raise
                // their change notifications from the worker thread.
                await Task.Run(() =>
                {
                    try
                    {
                        // Disables the bound controls for the duration of the update; the finally
                        // block restores them even after an exception.
                        IsEnabled = false;
                        Colour = Brushes.White;
                        mBus = new ModBus.ModBus(SelectedItem);
                        String serial = mBus.ReadText(1, 4, 8);
                        if (serial == "") { serial = "Not Set"; }
                        LogMessage($"S/N: {serial}");
                        LogMessage("Checking sensor type");
                        LogMessage($"Device is configured for: {GetSensorType()}");

                        // Only module code 4, which GetSensorType names MPS, is eligible. Any
                        // other code turns the colour pink without writing anything.
                        if (mBus.ReadUInt16(1, 5) == 4)
                        {
                            // ValidTimePeriod must run before CalTimeSpan because it stores
                            // buildDate, which CalTimeSpan then reads.
                            if (this.ValidTimePeriod(mBus.ReadUInt32(1, 503)))
                            {
                                LogMessage("Device is within the configuration window");
                                UInt32 calTime = CalTimeSpan();
                                // The value written is in Unix seconds; the log line converts the
                                // same value back to a UTC date for display.
                                mBus.WriteUInt32(1, 503, calTime);
                                DateTime dueDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(calTime);
                                LogMessage($"Calibration due date set to {dueDate}");
                                Colour = Brushes.LightGreen;
                            }
                            else
                            {
                                LogMessage("Device is not within the configuration window");
                                Colour = Brushes.Pink;
                            }
                        }
                        else { Colour = Brushes.Pink; }
                        LogMessage("Finished\n");
                    }
                    catch (Exception e)
                    {
                        // Port, read, write and conversion errors all end here. The message is
                        // logged with a blank line after it, and the status turns pink.
                        LogMessage($"{e.Message}\n");
                        Colour = Brushes.Pink;
                    }
                    finally
                    {
                        InProgress = false;
                        IsEnabled = true;
                    }
                });
            }
            else { toRun = true; }
        }

        private void LogMessage(String message)
        {
            // The first message has no leading newline, so the log never starts with a blank line;
            // later messages are separated by one newline. Format T is the long time pattern of
            // the current culture.
            String endChars = Text == null ? String.Empty : "\n";
            Text += $"{endChars}[{DateTime.Now.ToString("T")}]: {message}";
        }

        /// <summary>
        /// Treats seconds as the stored date in Unix time and steps back a fixed 15638400 seconds
        /// (181 days) to get buildDate. The period is valid only if buildDate lies strictly between
        /// 24 hours before and 28 hours after now. For example, a buildDate 10 hours ago passes and
        /// one two days ago fails. All five date fields are overwritten on each call.
        /// </summary>
        private Boolean ValidTimePeriod(UInt32 seconds)
        {
            today = DateTime.UtcNow;
            lowerLimit = today.AddHours(-24);
            upperLimit = today.AddHours(28);
            dueDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            buildDate = dueDate.AddSeconds(-15638400);
            return buildDate > lowerLimit && buildDate < upperLimit;
        }

        /// <summary>
        /// Adds the chosen number of years to buildDate from the last ValidTimePeriod call and
        /// returns the result as Unix seconds, with the first true flag from one to five winning.
        /// With no flag set it returns 0. Convert.ToUInt32 rounds to the nearest whole second and
        /// throws OverflowException outside the UInt32 range; Update's catch logs that exception.
        /// AddYears maps a 29 February buildDate to 28 February in a non-leap target year.
        /// </summary>
        private UInt32 CalTimeSpan()
        {
            TimeSpan interval;
            UInt32 total = 0;
            if (OneYear)
            {
                interval = buildDate.AddYears(1) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                total = Convert.ToUInt32(interval.TotalSeconds);
            }
            else if (TwoYear)
            {
                interval = buildDate.AddYears(2) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                total = Convert.ToUInt32(interval.TotalSeconds);
            }
            else if (ThreeYear)
            {
                interval = buildDate.AddYears(3) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                total = Convert.ToUInt32(interval.TotalSeconds);
            }
            else if (FourYear)
            {
                interval = buildDate.AddYears(4) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                total = Convert.ToUInt32(interval.TotalSeconds);
            }
            else if (FiveYear)
            {
                interval = buildDate.AddYears(5) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                total = Convert.ToUInt32(interval.TotalSeconds);
            }
            return total;
        }

        private void StartDetection()
        {
            // Win32_DeviceChangeEvent fires on any device arrival or removal, not only serial
            // ports, so the handler rereads the whole port list each time.
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");
            SerialPortWatcher = new ManagementEventWatcher
            {
                Query = query
            };
            SerialPortWatcher.EventArrived += SerialPortWatcher_EventArrived;
            SerialPortWatcher.Start();
        }

        private void SerialPortWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            ComPorts = SerialPort.GetPortNames();
            // When exactly one port exists, it is selected and saved through SelectedItem. With
            // zero or several ports the previous selection stays.
            if (ComPorts.Length == 1) { SelectedItem = ComPorts[0]; }
        }

        private System.Management.ManagementEventWatcher SerialPortWatcher;

        private ICommand updateCommand { get; set; }
        /// <summary>
        /// The command is created on first read and then reused, so the view binds to a single
        /// instance.
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                return updateCommand ??
                    (updateCommand = new CommandHandler(() => Update(), () => canExecute));
            }
        }

        private ICommand pdfCommand { get; set; }
        public ICommand PDFCommand
        {
            get
            {
                return pdfCommand ??
                    (pdfCommand = new CommandHandler(() => ShowPDF(), () => canExecute));
            }
        }
        /// <summary>
        /// Always true, so CanExecute never disables either command.
        /// </summary>
        public bool canExecute
        {
            get
            {
                return true;
            }
        }

        private void ShowPDF()
        {
            // UseShellExecute makes the shell open the guide with the program associated with PDF
            // files.
            ProcessStartInfo startInfo = new ProcessStartInfo(@"C:\ProgramData\Renriren\Gasman 5Yr Tool\Documents\Quick Start Guide.pdf")
            {
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }


        private ModBus.ModBus mBus;
        private System.Timers.Timer timer;
        /// <summary>
        /// polling and InProgress are the two claims on the port, and each is checked and set under
        /// portLock. toRun records an Update that arrived while a poll held the port.
        /// </summary>
        private Boolean polling = false;
        private Boolean toRun = false;
        private readonly Object portLock = new Object();

        /// <summary>
        /// These are written by ValidTimePeriod; buildDate is the only one later read, by
        /// CalTimeSpan.
        /// </summary>
        private DateTime today;
        private DateTime lowerLimit;
        private DateTime upperLimit;
        private DateTime dueDate;
        private DateTime buildDate;

        private String GetSensorType()
        {
            // Reads the module code register again and maps it to a name. Unknown codes give an
            // empty string, so the log line ends after the colon.
            Int32 id = mBus.ReadUInt16(1, 5);
            switch (id)
            {
                case 0:
                    return "No Module";
                case 1:
                    return "Flammable LEL";
                case 2:
                    return "Toxic";
                case 3:
                    return "Oxygen";
                case 4:
                    return "MPS";
                default:
                    { return ""; }
            }
        }
    }
}
