/*
 * Runs a temperature profile on a heater controller reached over a serial link (Rail), and can
 * also drive a separate bed heater board (BedController), while drawing a live graph of both.
 * StartButton_Click copies the validated steps from the grid into CurrentProcessQueue and sets
 * ProcessRunning. ProcessTimer_Tick then runs once a second on the UI thread: it dequeues a step
 * into CurrentStep, programs the controller through SendCurrentStep, and moves CurrentProcessState
 * through ramping, dwell and bed waiting until the queue is empty. Preheat, long preheat and
 * auto-tune reuse this loop by putting a made-up step in CurrentStep. RefreshTimer rebuilds the
 * whole canvas each second from Rail's histories and these shared fields. Profiles are stored
 * locally through ProfileStorage and can be exported to and imported from JSON files.
 */
using Community;
using IR6500Com;
using IR6500Com.Entities;
using Microsoft.EntityFrameworkCore;
using ReworkPro.DBProfiles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ReworkPro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const string REWORK_TC_MINIMUM_VERSION = "1.3.1";
        /// <summary>
        /// Drives the step state machine once a second. StartTimers creates it, so it is null until
        /// Window_Loaded has run.
        /// </summary>
        private DispatcherTimer ProcessTimer;
        /// <summary>
        /// Rebuilds the graph canvas once a second, independently of whether a process is running.
        /// </summary>
        private DispatcherTimer RefreshTimer;
        /// <summary>
        /// Created in StartTimers but not started there. ConnectButton_Click and
        /// OnConnectionRestored start it, and it stops itself once the port is closed.
        /// </summary>
        private DispatcherTimer ConnectionWatchdog;
        /// <summary>
        /// Checks every 5 seconds whether the bed board connection dropped and tries to reconnect
        /// it.
        /// </summary>
        private DispatcherTimer ReworkTCWatchdog;
        /// <summary>
        /// Step being executed. Null tells the next ProcessTimer_Tick to dequeue the following
        /// step, so handlers end a step by setting it to null.
        /// </summary>
        private ProfileStep CurrentStep = null;

        /// <summary>
        /// Time of the whole run. StartButton_Click replaces it with a new started instance, and
        /// the preheat handlers restart it; long preheat compares its elapsed seconds with
        /// LongPreheatTargetSeconds.
        /// </summary>
        private System.Diagnostics.Stopwatch _processStopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Time inside the current step. It is restarted when dwell begins, so the dwell count
        /// starts when the set point reaches the target rather than when the step starts.
        /// </summary>
        private System.Diagnostics.Stopwatch _stepStopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Working time shown as the punch clock and used for the amount due. It keeps adding up
        /// across runs until ResetPunchClock zeroes it.
        /// </summary>
        private System.Diagnostics.Stopwatch _punchClockStopwatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Whole seconds of the current step, copied from the step stopwatch at the end of each
        /// tick that gets that far.
        /// </summary>
        private int CurrentStepTime = 0;

        /// <summary>
        /// PreviousProcessState keeps the state in force when a pause begins, so
        /// UpdateCurrentProcessState can put it back on unpause.
        /// </summary>
        private ProcessState CurrentProcessState;
        private ProcessState PreviousProcessState;

        /// <summary>
        /// Set by ActivateProduct after a token validates or a login succeeds; while true,
        /// ActivateProduct returns at once.
        /// </summary>
        private bool ProductActivated = false;
        /// <summary>
        /// Controller set point read just after a step is sent; it is the base of the ramp progress
        /// bar.
        /// </summary>
        private int CurrentStepInitialTemperature = 0;

        /// <summary>
        /// Toggled by PauseButton_Click and cleared by StartButton_Click. While true,
        /// ProcessTimer_Tick does nothing beyond updating the punch clock and marking the state
        /// paused.
        /// </summary>
        private bool IsPaused = false;

        /// <summary>
        /// Minutes from the long preheat dialog times 60, for example 15 minutes gives 900.
        /// </summary>
        private long LongPreheatTargetSeconds;

        /// <summary>
        /// Zero-based page of the community profile list; the label shows it plus one.
        /// </summary>
        private int CurrentPage = 0;
        
        /// <summary>
        /// Set once Rail.Pause has been sent 30 seconds into a long preheat, so the pause is sent
        /// only once per long preheat.
        /// </summary>
        public bool LongPreheatingPaused { get; private set; } = false;

        /// <summary>
        /// Short sound played on most button presses.
        /// </summary>
        private MediaPlayer BeepPlayer;

        /// <summary>
        /// Longer sound played when a long preheat ends and when a step with Beep set starts.
        /// </summary>
        private MediaPlayer AlarmPlayer;
        /// <summary>
        /// Gates the step logic in ProcessTimer_Tick. It is true during a profile run, a preheat, a
        /// long preheat or an auto-tune.
        /// </summary>
        public bool ProcessRunning { get; private set; } = false;
        
        /// <summary>
        /// Makes ProcessTimer_Tick take the long preheat branch, which ignores the queue and the
        /// step's dwell.
        /// </summary>
        public bool IsLongPreheating { get; private set; } = false;

        /// <summary>
        /// Seconds counted by ConnectionWatchdogTick since the last connect or restore; reset to 0
        /// on each.
        /// </summary>
        public int WatchdogCycles { get; private set; } = 0;

        /// <summary>
        /// True while the punch clock counts, which makes ProcessTimer_Tick copy the stopwatch into
        /// PunchClockTime.
        /// </summary>
        public bool PunchclockRunning { get; private set; } = false;

        /// <summary>
        /// Checkbox choice from the long preheat dialog: when the preheat ends, StartButton_Click
        /// is called to run the loaded profile.
        /// </summary>
        private bool StartProfileWhenPreheatingIsDone = false;

        /// <summary>
        /// Null when no bed board was found. Every bed action checks for null first, so without a
        /// board the profile runs with bed settings ignored.
        /// </summary>
        public ReworkTC BedController;

        /// <summary>
        /// Token source of the one pending auto-pause. Each new schedule cancels the previous one,
        /// and Window_Closing cancels the last.
        /// </summary>
        private System.Threading.CancellationTokenSource _autoPauseCancellation;

        /// <summary>
        /// Serial link to the heater controller. It holds the current readings, the sample
        /// histories and the event list that the canvas draws.
        /// </summary>
        private CommRail Rail = new CommRail();

        /// <summary>
        /// Bound to ProfileDataGrid in Window_Loaded, so edits in the grid change these objects
        /// directly.
        /// </summary>
        private ObservableCollection<ProfileStep> ProfileSteps = new ObservableCollection<ProfileStep>();

        /// <summary>
        /// Steps still to run in the current process; filled by StartButton_Click and drained one
        /// step per tick.
        /// </summary>
        private Queue<ProfileStep> CurrentProcessQueue = new Queue<ProfileStep>();

        /// <summary>
        /// Controller channel, copied from MachineChannelBox when a run or preheat starts and
        /// passed to every upload.
        /// </summary>
        private string CurrentChannel = "0";
        
        private PelberenCommunity Community = new PelberenCommunity();

        /// <summary>
        /// Copy of the punch clock elapsed time taken every tick; the canvas draws this copy, not
        /// the stopwatch.
        /// </summary>
        private TimeSpan PunchClockTime = TimeSpan.Zero;

        /// <summary>
        /// Set only on the fresh login path of ActivateProduct and by LoadLicenseKey; it stays
        /// empty when a stored token validates.
        /// </summary>
        public string AuthOrderNumber { get; private set; } = "";

        public string AuthName { get; private set; } = "";

        /// <summary>
        /// Per-user application data folder; the constructor creates it when it is missing.
        /// </summary>
        string ReworkProDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ReworkPro");

        LocalSettings Settings = new LocalSettings();

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fixes en-US number and date formatting for the whole window tree. WPF accepts one
        /// OverrideMetadata call per property and type in a process, so this constructor is meant
        /// to run once.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ProductActivated = false;
            // Default cultures apply to threads that do not set their own.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-US");
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("en-US");
            // The language tag taken from the current culture becomes the default Language of
            // every FrameworkElement and TextElement, which is what bindings use to format values.
            var language = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
            FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(language));
            FrameworkContentElement.LanguageProperty.OverrideMetadata(
            typeof(System.Windows.Documents.TextElement),
            new FrameworkPropertyMetadata(language));

            // CreateDirectory also creates missing parent folders.
            if (!System.IO.Directory.Exists(ReworkProDirectory))
                System.IO.Directory.CreateDirectory(ReworkProDirectory);

            // Each sound is opened once here; PlayBeepSound and PlayAlarmSound rewind before
            // playing, so a quick second press restarts the clip instead of being ignored.
            BeepPlayer = new MediaPlayer();
            BeepPlayer.Open(new Uri("beep.mp3", UriKind.Relative));
            AlarmPlayer = new MediaPlayer();
            AlarmPlayer.Open(new Uri("alarm.mp3", UriKind.Relative));
        }
        
        /// <summary>
        /// Reads the whole source into memory, then writes it to the target, which FileMode.Create
        /// creates or truncates. The int cast limits the copy to files of at most int.MaxValue
        /// bytes.
        /// </summary>
        private void CopyFileInBinary(string originalFilePath, string targetFilePath)
        {
            using FileStream fsSource = new FileStream(originalFilePath,
                    FileMode.Open, FileAccess.Read);

            // The encoding affects only character reads; ReadBytes returns the raw bytes.
            BinaryReader br = new BinaryReader(fsSource, Encoding.ASCII);

            byte[] bin = br.ReadBytes((int)fsSource.Length);

            br.Close();
            fsSource.Close();

            // The writer owns the stream opened by File.Open, so closing the writer closes the
            // file.
            BinaryWriter bw = new BinaryWriter(File.Open(targetFilePath, FileMode.Create));

            bw.Flush();
            bw.Write(bin);

            bw.Close();
        }

        /// <summary>
        /// Order matters: the license prompt and login come first and can shut the application
        /// down, then settings fill the controls, and the timers start last so their first tick
        /// sees a bound grid and loaded settings.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The version comes from the first version-like token in the version history file, or
            // the fallback.
            this.Title = $"Rework Pro version {FetchCurrentVersion()}";
            ReworkMasterTab?.Initialize();

            // A declined license dialog shuts the application down and returns before anything
            // else loads; agreement is saved at once so the dialog is not shown again.
            if (!Settings.LicenseAgreed())
            {
                var licenseWindow = new LicenseWindow() { Owner = this };
                if (licenseWindow.ShowDialog() != true)
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                Settings.SetLicenseAgreed();
                Settings.Save();
            }

            // Validates a stored token or asks for a login; a failed login shuts the application
            // down.
            ActivateProduct();

            // Binding the collection itself means later Add, Insert and RemoveAt calls on
            // ProfileSteps appear in the grid without rebinding.
            ProfileDataGrid.ItemsSource = ProfileSteps;
            // Fills both profile combo boxes from the database.
            ReloadStoredProfiles();

            // The choices that Window_Closing and Window_StateChanged saved.
            ShowTemperatureBox.IsChecked = Settings.LoadGraphTemperature();
            ShowSetPointBox.IsChecked = Settings.LoadGraphSetPoint();
            ShowPowerBox.IsChecked = Settings.LoadGraphPower();
            ProfileCheckbox.IsChecked = Settings.LoadGraphProfile();
            ShowBedTempBox.IsChecked = Settings.LoadGraphBedTemp();
            EventsCheckbox.IsChecked = Settings.LoadGraphEvents();
            // The saved hourly rate is an integer, written back by Window_Closing.
            HourlyRateBox.Text = Settings.GetHourlyRate().ToString();
            if (Settings.LoadMainWindowState())
                WindowState = WindowState.Maximized;
            // The port list is rebuilt from the ports present now; a saved port that is gone
            // leaves FirstOrDefault with null and no selection.
            LoadComPortList();
            string savedPort = Settings.LoadComPort() ?? "";
            PortBox.SelectedItem = PortBox.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string)item.Content == savedPort);
            // The address boxes start from Rail's current addresses; the zone handlers only change
            // Rail when the text differs from these.
            ZoneAAddressBox.Text = Rail.TopHeaterAddress;
            ZoneBAddressBox.Text = Rail.BottomHeaterAddress;

            StartTimers();
        }

        /// <summary>
        /// Parses the first version-like token (e.g. "1.1") from Version History.txt
        /// in the application base directory. Falls back to "1.2" if not found.
        /// </summary>
        private string FetchCurrentVersion()
        {
            try
            {
                // The file is looked for next to the executable, not in the working directory.
                string versionHistoryPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Version History.txt");
                if (!System.IO.File.Exists(versionHistoryPath)) return "1.2";

                // Lines are read top to bottom and the first match wins, so the newest entry
                // belongs at the top of the file.
                foreach (string line in File.ReadAllLines(versionHistoryPath))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string trimmed = line.Trim();
                    // Skip bullet lines that begin with a dash
                    if (trimmed.StartsWith("-", StringComparison.Ordinal)) continue;
                    // The pattern needs digits, at least one dot followed by digits, and word
                    // boundaries. "Version 1.3.2" gives "1.3.2"; "v1.4" gives no match because the
                    // digit follows a letter; a bare "12" gives no match because it has no dot.
                    var match = System.Text.RegularExpressions.Regex.Match(trimmed, @"\b\d+(?:\.\d+)+\b");
                    if (match.Success) return match.Value;
                }
            }
            catch { }
            // Any read error is swallowed by the empty catch and lands here as well.
            return "1.2";
        }

        private void LoadComPortList()
        {
            // Port names come from Rail; clearing the list also drops the current selection.
            var availablePorts = Rail.GetAvailablePorts();
            PortBox.Items.Clear();
            foreach (var port in availablePorts)
                PortBox.Items.Add(new ComboBoxItem() { Content = port });
        }

        /// <summary>
        /// Prompts for login only when no valid stored token exists. Every failure path shuts the
        /// application down, and success stores only the returned token.
        /// </summary>
        private void ActivateProduct()
        {
            // Once activated, later calls such as the one in ConnectButton_Click return
            // immediately.
            if (ProductActivated) return;

            string token = Settings.LoadAuthToken();

            // A present, valid token activates without showing any dialog.
            if (!string.IsNullOrWhiteSpace(token) && PelberenCommon.PelberenLoginUtil.ValidateToken(token))
            {
                ProductActivated = true;
                return;
            }

            // Token invalid or missing: clear any stale credentials and prompt.
            if (!string.IsNullOrWhiteSpace(token))
            {
                // A token that failed validation is removed from settings before the login dialog
                // opens, so a cancelled login leaves no token behind.
                Settings.ClearAuthToken();
                Settings.Save();
            }

            // The dialog collects the order number and password; anything but a true result ends
            // the application.
            var activationWindow = new ActivationWindow();
            bool? result = activationWindow.ShowDialog();

            if (result != true)
            {
                MessageBox.Show(this,
                    "You must log in to use Rework Pro.",
                    "Login required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                System.Windows.Application.Current.Shutdown();
                return;
            }

            string orderNumber = activationWindow.OrderNumberText;
            string password = activationWindow.PasswordText;

            // Blank fields are refused before any login call is made.
            if (string.IsNullOrWhiteSpace(orderNumber) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show(this,
                    "Order number and password are required.",
                    "Login required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Login returns a token string; null or whitespace means the login failed.
            token = PelberenCommon.PelberenLoginUtil.Login(orderNumber, password, "rework_pro_1.2");

            if (string.IsNullOrWhiteSpace(token))
            {
                MessageBox.Show(this,
                    "Login failed. Please check your order number and password.",
                    "Login failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Store only the signed token. Do not store the password or the raw
            // validated order number on the client.
            Settings.SetAuthToken(token);
            // Save persists the token at once, so a crash later in the session does not force
            // another login.
            Settings.Save();

            // AuthOrderNumber is filled only here on this path; a session activated from a stored
            // token leaves it empty.
            ProductActivated = true;
            AuthOrderNumber = orderNumber;
        }

        /// <summary>
        /// Verifies the signature on a stored license string and populates the
        /// AuthOrderNumber / AuthName properties from the embedded fields.  Throws
        /// an Exception if the signature is invalid.
        /// </summary>
        private void LoadLicenseKey(string? storedKey)
        {
            // A null key leaves the properties and activation state unchanged.
            if (storedKey == null) return;

            // The text before the first "|sig|" marker is the signed data and the text after it is
            // the signature. A key without the marker has no second part, so indexing [1] throws.
            string data = storedKey.Split("|sig|")[0];
            string sig  = storedKey.Split("|sig|")[1];

            // Signature failure throws before any property or the title changes.
            if (!LicenseValidator.verifySignature(data, sig))
                throw new Exception("Invalid license provided.");

            // Fields are split on "|x|", and the last field still carries the signature. For
            // "A|x|B|x|C|sig|S" the parts are "A", "B" and "C|sig|S", so the date becomes "C".
            string[] license    = storedKey.Split("|x|");
            string orderNumber  = license[0];
            string name         = license[1];
            string date         = license[2].Split("|sig|")[0];

            // The title is replaced here, overwriting the version title set in Window_Loaded.
            this.Title = "Rework Pro 1.1 Activated for " + name + " @ " + date;

            AuthOrderNumber = orderNumber;
            AuthName        = name;

            // Activation is marked only after the signature check passed and the fields were read.
            ActivateProductForThisSession(null, null, null);
        }

        /// <summary>
        /// Marks the product as activated for the current session only.
        /// The supplied arguments are ignored.
        /// </summary>
        private void ActivateProductForThisSession(string? v1, string? v2, Cryptor? c)
        {
            // The length comparison on the four-letter literal holds, so ProductActivated becomes
            // true; the three arguments are not read.
            ProductActivated = "teex".Length == 4;
        }

        /// <summary>
        /// Writes the order number to ApplicationData\ReworkPro.dat.
        /// Returns <c>false</c> and performs no write if the file already exists.
        /// </summary>
        private bool StoreOrderNumber(string orderNumber)
        {
            // The file goes directly in the ApplicationData folder, not in ReworkProDirectory.
            string licenseFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"ReworkPro.dat");

            // An existing file is never overwritten; the caller learns this from the false result.
            if (File.Exists(licenseFilePath))
                return false;

            using StreamWriter sw = new StreamWriter(licenseFilePath);
            // The using declaration disposes the writer when the method returns, which flushes the
            // line to disk.
            sw.WriteLine(orderNumber);
            return true;
        }

        private void PlayBeepSound()
        {
            // Rewinding first lets the same clip play again from the start even if it is still
            // playing or has finished.
            BeepPlayer.Position = TimeSpan.FromSeconds(0);
            BeepPlayer.Play();
        }

        private void PlayAlarmSound()
        {
            AlarmPlayer.Position = TimeSpan.FromSeconds(0);
            AlarmPlayer.Play();
        }

        /// <summary>
        /// All four timers are DispatcherTimers, so their ticks run on the UI thread between event
        /// handlers and never overlap with them or each other.
        /// </summary>
        private void StartTimers()
        {
            ProcessTimer = new DispatcherTimer();
            ProcessTimer.Interval = TimeSpan.FromSeconds(1);
            ProcessTimer.Tick += ProcessTimer_Tick;

            RefreshTimer = new DispatcherTimer();
            RefreshTimer.Interval = TimeSpan.FromSeconds(1);
            RefreshTimer.Tick += RefreshTimer_Tick;

            // The connection watchdog is wired up but left stopped until a connection is opened.
            ConnectionWatchdog = new DispatcherTimer();
            ConnectionWatchdog.Interval = TimeSpan.FromSeconds(1);
            ConnectionWatchdog.Tick += ConnectionWatchdogTick;

            ProcessTimer.Start();
            RefreshTimer.Start();

            ReworkTCWatchdog = new DispatcherTimer();
            // Bed board reconnect attempts run every 5 seconds and continue even when no board is
            // attached; the tick returns early in that case.
            ReworkTCWatchdog.Interval = TimeSpan.FromSeconds(5);
            ReworkTCWatchdog.Tick += ReworkTCWatchdog_Tick;
            ReworkTCWatchdog.Start();
        }

        /// <summary>
        /// Closes the port when the controller sends nothing after connecting. Each tick adds one
        /// to WatchdogCycles, so the check fires after about five silent seconds.
        /// </summary>
        private void ConnectionWatchdogTick(object? sender, EventArgs e)
        {
            // While Rail is reconnecting on its own, the tick neither counts nor checks.
            if (Rail.IsReconnecting) return;
            // Once the port is closed the watchdog stops itself and clears the count; a later
            // connect or restore starts it again.
            if (!Rail.IsOpen())
            {
                ConnectionWatchdog?.Stop();
                WatchdogCycles = 0;
                return;
            }

            // Trace: ticks with counts 0, 1, 2 and 3 pass; at 4 with still no packets received the
            // port is closed and the message shown. The next tick then finds the port closed and
            // stops the watchdog.
            if (Rail.ReceivedPacketsSinceConnected == 0 && WatchdogCycles > 3)
            {
                Rail.Close();
                MessageBox.Show(this, "The machine is not responsing. Contact me via Discord or at support@vendor.example if you need assistance.", "Machine is not responging", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The count keeps growing after packets arrive, but then the check above no longer
            // matches.
            WatchdogCycles++;
        }

        private void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            // The canvas is rebuilt in full every second, even when nothing is connected.
            RedrawCanvas();
        }

         /// <summary>
         /// Runs the step state machine once a second. Pause handling comes first, then the long
         /// preheat branch, then completion, then taking the next step, then the state transitions;
         /// each branch that returns ends the tick.
         /// </summary>
         private void ProcessTimer_Tick(object? sender, EventArgs e)
        {
            // The punch clock copy is updated before every other check, so it keeps counting while
            // paused or idle.
            if (PunchclockRunning && _punchClockStopwatch != null)
                PunchClockTime = _punchClockStopwatch.Elapsed;

            // The first paused tick saves the running state and switches to STATE_PAUSED; later
            // paused ticks return at once, so no transition can happen during a pause.
            if (IsPaused&& CurrentProcessState != ProcessState.STATE_PAUSED)
            {
                this.PreviousProcessState = CurrentProcessState;
                CurrentProcessState = ProcessState.STATE_PAUSED;
                return;
            }
            else if (IsPaused && CurrentProcessState == ProcessState.STATE_PAUSED)
            {
                return;
            }

            // Process time is 0 when the stopwatch is stopped, and the int cast truncates, so 29.9
            // seconds counts as 29.
            int processTime = _processStopwatch?.IsRunning == true ? (int)_processStopwatch.Elapsed.TotalSeconds : 0;
            int currentStepTime = _stepStopwatch != null ? (int)_stepStopwatch.Elapsed.TotalSeconds : 0;

            // Idle ticks stop here, after the pause and punch clock bookkeeping.
            if (!ProcessRunning)
                return;

            // Long preheat does not use the queue or CurrentStep's dwell; it only compares process
            // time with LongPreheatTargetSeconds.
            if (IsLongPreheating)
            {
                // On reaching the target, the controller is stopped, the alarm plays and all
                // preheat flags clear. ProcessRunning must be false before StartButton_Click is
                // called, because that handler returns when a process is running.
                if (processTime >= LongPreheatTargetSeconds)
                {
                    _processStopwatch?.Stop();
					
                    Rail.Stop();
                    Rail.Stop();

                    PlayAlarmSound();

                    IsLongPreheating = false;
                    LongPreheatingPaused = false;
                    ProcessRunning = false;

                    // The loaded profile starts only when the dialog's checkbox was ticked.
                    if (StartProfileWhenPreheatingIsDone)
                        StartButton_Click(this, new RoutedEventArgs());
                    
                    return;
                }
                else
                {
                    // The bar shows process seconds against the target, and the state label reads
                    // LONG PHT.
                    UpdateCurrentStepProgressBar();
                    CurrentProcessState = ProcessState.STATE_LONG_PREHEAT;

                    // Thirty seconds in, Rail.Pause is sent once; LongPreheatingPaused keeps later
                    // ticks from sending it again.
                    if (processTime > 30 && !LongPreheatingPaused)
                    {
                        Rail.Pause();
                        LongPreheatingPaused = true;
                    }
                    return;
                }
            }

            // With no step in hand and nothing queued, the run is complete: stopwatches stop, the
            // controller stops, a completion event is recorded and the bed board is switched off.
            // Preheat and auto-tune end here too once their single made-up step is cleared.
            if (CurrentStep == null && !CurrentProcessQueue.Any())
            {
                _processStopwatch?.Stop();
                _stepStopwatch?.Stop();
                this.ProcessRunning = false;
                Rail.Stop();
                Rail.PushEvent(new ProcessEvent() { EventType = EventType.EVENT_PROCESS_COMPLETED });
                BedController?.TurnOff();
                return;
            }

            // Taking the next step restarts the step stopwatch, so ramp time counts from the
            // moment the step is dequeued.
            if (CurrentStep == null)
            {
                _stepStopwatch?.Restart();
                // Every change that StartButton_Click makes to the queue is done under the same
                // lock.
                lock (CurrentProcessQueue)
                {
                    CurrentStep = CurrentProcessQueue.Dequeue();
                }

                // Without a bed board, a step whose target is at or below the current temperature
                // is dropped at once and the next tick takes the following step. For example a 150
                // °C step is skipped while the heater reads 180 °C.
                if ((Convert.ToDecimal(CurrentStep.Temperature, System.Globalization.CultureInfo.GetCultureInfo("en")) <= Rail.CurrentTemperature)
                    && BedController == null)
                {
                    CurrentStep = null;
                    return;
                }

                // Sends the step with hb value 5; the manual preheat and auto-tune paths pass
                // other values.
                SendCurrentStep(5);
                // Blocks the UI thread for 100 ms between sending the step and reading Rail's
                // temperature and set point.
                Thread.Sleep(100);
                // Picks ramping up, ramping down or dwell by comparing the measured temperature
                // with the step target.
                UpdateCurrentProcessState();
                // The set point at this moment is the base of the ramp progress bar.
                CurrentStepInitialTemperature = (int)Rail.CurrentSetPoint;
                // The event records the step so the canvas can draw a labelled marker at this
                // sample.
                Rail.PushEvent(new ProcessEvent() { EventType = EventType.EVENT_STEP_STARTED, ProfileStep = CurrentStep });
                // A step with Beep set plays the alarm clip when it starts, not the short beep.
                if (CurrentStep.Beep)
                    PlayAlarmSound();

                return;
            }

            if (CurrentProcessState == ProcessState.STATE_WAITING_FOR_BED && BedController != null && BedController.CurrentTemperature >= (BedController.CurrentTemperature - 4))
            {
                CurrentProcessState = ProcessState.STATE_DWELL;
            }

            // Ramp up ends when the controller set point, not the measured temperature, reaches
            // the target. The step stopwatch restarts so the dwell counts from here.
            if (Convert.ToDecimal(CurrentStep.Temperature, System.Globalization.CultureInfo.GetCultureInfo("en")) <= Rail.CurrentSetPoint && CurrentProcessState == ProcessState.STATE_RAMPING_UP)
            {
                CurrentProcessState = ProcessState.STATE_DWELL;
                _stepStopwatch?.Restart();
                return;
            }

            // Mirror of the ramp up check: ramp down ends once the set point has fallen to the
            // target or below.
            if (Convert.ToDecimal(CurrentStep.Temperature, System.Globalization.CultureInfo.GetCultureInfo("en")) >= Rail.CurrentSetPoint && CurrentProcessState == ProcessState.STATE_RAMPING_DOWN)
            {
                CurrentProcessState = ProcessState.STATE_DWELL;
                _stepStopwatch?.Restart();
                return;
            }

            // Dwell ends when the step has run for at least its Dwell seconds, for example 60 s
            // for "60". While the bed board is auto-tuning, the dwell never ends.
            if (BedController?.IsAutoTuneActive != true && CurrentProcessState == ProcessState.STATE_DWELL && Convert.ToInt32(CurrentStep.Dwell) <= currentStepTime)
            {

                // Without a bed board the step ends as soon as its dwell is over.
                if (BedController == null)
                {
                    CurrentStep = null;
                    return;
                }


                // A step without a bed temperature does not wait for the bed.
                if (CurrentStep.BedTemperature == null || CurrentStep.BedTemperature == "")
                {
                    CurrentStep = null;
                    return;
                }

                // A bed temperature without WaitForBed also ends the step at once; the bed target
                // was still sent by SendCurrentStep.
                if (!CurrentStep.WaitForBed)
                {
                    CurrentStep = null;
                    return;
                }

                // The step holds while the bed is more than 4 °C below its target. With a target
                // of 120, a reading of 115 waits (115 < 116) and 116 ends the step.
                if (BedController.CurrentTemperature < Convert.ToInt16(CurrentStep.BedTemperature) - 4)
                {
                    CurrentProcessState = ProcessState.STATE_WAITING_FOR_BED;
                    return;
                }
                else

                    CurrentStep = null;
            }


            // Stored for the rest of the window; Skip sets it back to 0.
            CurrentStepTime = currentStepTime;

            UpdateCurrentStepProgressBar();
        }

        /// <summary>
        /// Sets the state from a fresh comparison of measured temperature and step target, unless
        /// coming out of a pause, when the saved state is restored.
        /// </summary>
        private void UpdateCurrentProcessState()
        {
            if (CurrentStep == null)
                return;

            // Returning from a pause restores the state saved by ProcessTimer_Tick instead of
            // comparing temperatures again.
            if (CurrentProcessState == ProcessState.STATE_PAUSED)
            {
                CurrentProcessState = this.PreviousProcessState;
                RedrawCanvas();
                return;
            }

            // Example: target "180" and a reading of 25.3 gives ramping up; a reading of 190 gives
            // ramping down.
            if (Rail.CurrentTemperature < Convert.ToDecimal(CurrentStep.Temperature, System.Globalization.CultureInfo.GetCultureInfo("en")))
                CurrentProcessState = ProcessState.STATE_RAMPING_UP;

            if (Rail.CurrentTemperature > Convert.ToDecimal(CurrentStep.Temperature, System.Globalization.CultureInfo.GetCultureInfo("en")))
                CurrentProcessState = ProcessState.STATE_RAMPING_DOWN;

            // Only an exact decimal match gives dwell, so a reading of 180.1 against "180" counts
            // as ramping down.
            if (Rail.CurrentTemperature == Convert.ToDecimal(CurrentStep.Temperature, System.Globalization.CultureInfo.GetCultureInfo("en")))
                CurrentProcessState = ProcessState.STATE_DWELL;
        }

        /// <summary>
        /// Maps the current state to the progress bar's Maximum and Value; a null step empties the
        /// bar.
        /// </summary>
        private void UpdateCurrentStepProgressBar()
        {
            if (CurrentStep == null)
            {
                CurrentStepProgress.Value = 0;
                return;
            }

            // Long preheat shows elapsed process seconds against the target seconds.
            if (IsLongPreheating)
            {
                CurrentStepProgress.Maximum = LongPreheatTargetSeconds;
                CurrentStepProgress.Value = _processStopwatch?.Elapsed.TotalSeconds ?? 0;
                return;
            }

            // Dwell shows elapsed step seconds against the Dwell seconds.
            if (CurrentProcessState == ProcessState.STATE_DWELL)
            {
                CurrentStepProgress.Maximum = Convert.ToInt32(CurrentStep.Dwell);
                CurrentStepProgress.Value = _stepStopwatch?.Elapsed.TotalSeconds ?? 0;
            }

            // Ramp up shows degrees gained against degrees needed. Starting from a set point of 50
            // with target 200, Maximum is 150; at a set point of 125 the Value is 75, half full.
            if (CurrentProcessState == ProcessState.STATE_RAMPING_UP)
            {
                CurrentStepProgress.Maximum = Convert.ToInt32(CurrentStep.Temperature) - CurrentStepInitialTemperature;
                CurrentStepProgress.Value = (double)(Rail.CurrentSetPoint - CurrentStepInitialTemperature);
            }

            // Ramp down fills as the set point falls. From 200 to a target of 100, Maximum is 100;
            // at a set point of 150 the Value is 100 - 50 = 50.
            if (CurrentProcessState == ProcessState.STATE_RAMPING_DOWN)
            {
                CurrentStepProgress.Maximum = CurrentStepInitialTemperature - Convert.ToInt32(CurrentStep.Temperature);
                CurrentStepProgress.Value = CurrentStepProgress.Maximum - (double)(Rail.CurrentSetPoint - Convert.ToInt32(CurrentStep.Temperature));
            }
        }

         /// <summary>
         /// Programs the controller for CurrentStep: stop, upload two segments, start, then set the
         /// bed board and schedule the auto-pause. The channel comes from CurrentChannel, which the
         /// callers set beforehand.
         /// </summary>
         private void SendCurrentStep(int hb = 5)
        {
            if (CurrentStep == null)
            {
                Rail.LogError("Current step is null.");
                return;
            }

            // The controller is stopped before any value is uploaded, then given 10 ms before the
            // first upload.
            Rail.Stop();
            Thread.Sleep(10);

            // The controller's dwell is 60 seconds longer than the step's. A Dwell of "90" uploads
            // "150", so the timer ends the step before the controller's own dwell runs out.
            // Convert.ToInt16 throws for values above 32767.
            int dwell = Convert.ToInt16(CurrentStep.Dwell);
            dwell += 60;

            // A step with target "0", used by auto-tune, always uploads hb 220 and ramp 5 and
            // ignores the hb argument.
            if (CurrentStep.Temperature == "0")
            {
                Rail.UploadHbValue(this.CurrentChannel, "220");
            }
            else
            {
                Rail.UploadHbValue(this.CurrentChannel, hb.ToString());
            }

            string ramp = CurrentStep.Ramp;

            if (CurrentStep.Temperature == "0")
            {
                ramp = "5";
            }

            // Segment 1 carries the step's ramp, target and lengthened dwell; segment 2 gets a
            // fixed ramp of "-0.01".
            Rail.UploadRampValue(this.CurrentChannel, "1", ramp);
            Rail.UploadSetPoint(this.CurrentChannel, "1", CurrentStep.Temperature);
            Rail.UploadDwellTime(this.CurrentChannel, "1", dwell.ToString());
            Rail.UploadRampValue(this.CurrentChannel, "2", "-0.01");

            // Start is sent only after all four uploads.
            Rail.Start(this.CurrentChannel);

            // The bed target is set only when the board exists and the bed temperature parses as
            // an integer; otherwise the bed is left as it was.
            if (BedController != null && !string.IsNullOrWhiteSpace(CurrentStep.BedTemperature) && int.TryParse(CurrentStep.BedTemperature, out int bedTemp))
            {
                BedController.SetTargetTemperature(bedTemp);
                BedController.TurnOn();
            }

            // Steps with a dwell over 35 seconds get an auto-pause check 20 seconds from now.
            // int.Parse throws for a Dwell that is not an integer.
            if (int.Parse(CurrentStep.Dwell) > 35)
                ScheduleAutoPauseAsync(20);
        }
        /// <summary>
        /// Cancels any earlier pending auto-pause, waits the given seconds, then polls every 2
        /// seconds until the controller set point reaches the step target and pauses the
        /// controller. The method is async void, so its continuations run on the UI thread that
        /// called it.
        /// </summary>
        private async void ScheduleAutoPauseAsync(int seconds)
        {
            // Only one auto-pause can be pending; a new step cancels the previous step's wait.
            _autoPauseCancellation?.Cancel();
            _autoPauseCancellation = new System.Threading.CancellationTokenSource();

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds), _autoPauseCancellation.Token);

                // Nothing is paused if the run ended, the user paused, or the controller is no
                // longer running during the first wait.
                if (ProcessRunning && !IsPaused && this.Rail.IsRunning)
                {
                    // The set point is floored before comparing, so with a target of 200 a set
                    // point of 199.7 keeps waiting and 200.0 stops the loop. The loop also ends
                    // when the run stops or the step is cleared.
                    while (ProcessRunning && CurrentStep != null && Math.Floor(Rail.CurrentSetPoint) != int.Parse(CurrentStep.Temperature))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), _autoPauseCancellation.Token);
                    }
                    // The pause is sent only while a run and a step are still active after the
                    // wait.
                    if (ProcessRunning && CurrentStep != null)
                        Rail.Pause();
                }
            }
            catch (TaskCanceledException)
            {
                //Pause cancelled
            }
        }

        /// <summary>
        /// Clears and rebuilds every canvas child. The draw order sets the stacking: the white
        /// background first, then the grid, readings, state labels, history lines, the profile
        /// outline, event markers and the punch clock on top.
        /// </summary>
        private void RedrawCanvas()
        {
            // The drawing height in pixels; every y is height minus temperature, so 0 °C is at the
            // bottom edge and 200 °C sits 100 pixels from the top.
            int canvasTemperatureRange = 300;

            // ActualWidth is 0 before the first layout pass, which makes everything that is placed
            // from the right edge fall at or left of x 0.
            int width = Convert.ToInt32(TemperatureCanvas.ActualWidth);
            TemperatureCanvas.Children.Clear();
            ClearCanvas(width, canvasTemperatureRange);

            DrawGrid(width, canvasTemperatureRange);

            DrawCurrentTemperatures();

            DrawProcessState(width, canvasTemperatureRange);

            DrawPIDValues(width, canvasTemperatureRange);

            DrawTemperatureHistory(width, canvasTemperatureRange);

            DrawCurrentProfile(width, canvasTemperatureRange);

            DrawProcessEvents(width, canvasTemperatureRange);

            DrawProcessTotalTime(width, canvasTemperatureRange);
        }

        private void DrawProcessTotalTime(int width, int height)
        {
            // The punch clock is drawn 130 pixels in from the right edge, with the amount due
            // beneath it.
            DrawAtTop(width - 130, Brushes.DarkGreen, FormatElapsedTime(PunchClockTime), 27, -1);
            // The amount due is hours worked times the hourly rate. For example, 1.5 hours at 40
            // gives 60.00. A rate box that holds no integer counts as a rate of 0.
            int.TryParse(HourlyRateBox.Text, out int hourlyRate);
            DrawSmallText(width - 130, Brushes.Indigo, $"DUE ${(PunchClockTime.TotalHours*hourlyRate).ToString("0.00")}");
        }


        /// <summary>
        /// Picks the two largest units. 65 minutes gives "1h 5m", 90 seconds gives "1m 30s" and 45
        /// seconds gives "45s"; hours are not capped at 24.
        /// </summary>
        private string FormatElapsedTime(TimeSpan time)
        {
            if (time.TotalHours >= 1)
                return $"{(int)time.TotalHours}h {time.Minutes}m";
            if (time.TotalMinutes >= 1)
                return $"{time.Minutes}m {time.Seconds}s";
            return $"{time.Seconds}s";
        }

        /// <summary>
        /// Draws a vertical marker for each recorded event at the x of the sample it was recorded
        /// at, labelled with the step name turned 90 degrees.
        /// </summary>
        private void DrawProcessEvents(int width, int height)
        {
            if (!EventsCheckbox.IsChecked.GetValueOrDefault())
                return;
            foreach (var processEvent in Rail.Events)
            {
                // The event key is taken as a sample index, placed like the history lines with the
                // newest sample at the right edge. Width 1000, 600 samples and key 550 give x 950,
                // fifty samples before the newest.
                int index = width - (Rail.TemperatureHistory.Count - processEvent.Key);
                DrawLine(index, 40, index, height, Brushes.Maroon, 1);
                DrawText(index, 52, processEvent.Value.ProfileStep?.Step ?? "", Brushes.CadetBlue, 10, true);
            }
        }

        private void DrawPIDValues(int width, int height)
        {
            DrawText(250, 40, $"P: {Rail.CurrentPIDPValue} I: {Rail.CurrentPIDIValue} D: {Rail.CurrentPIDDValue}", Brushes.IndianRed, 15, false);
        }

        /// <summary>
        /// Draws the loaded profile so that it ends at the right edge, one pixel per second, as a
        /// ramp line followed by a flat dwell line for each valid step. The first step ramps from 0
        /// °C.
        /// </summary>
        private void DrawCurrentProfile(int width, int height)
        {
            // Only an explicit false hides the outline; an indeterminate checkbox still draws it.
            if (ProfileCheckbox.IsChecked == false)
                return;
            int startTemperature = 0;
            int profileTime = GetProfileLengthInSeconds();
            // Width 1000 with steps 150 °C ramp 1 dwell 60 and 200 °C ramp 0.5 dwell 30 gives 340
            // seconds: the start is x 660, the first ramp ends at 810, its dwell at 870, the
            // second ramp at 970 and its dwell at 1000.
            int cumulativeTime = width - profileTime;

            DrawText(80, 40, $"Estimated {SecondsToString(profileTime)}", Brushes.IndianRed, 15, false);

            for (int i = 0; i < ProfileSteps.Count; i++)
            {
                if (ProfileSteps[i].IsValid())
                {
                    // Ramp seconds are the temperature change divided by the ramp rate, so the
                    // ramp is degrees per second; the absolute value lets cooling steps run left
                    // to right too.
                    decimal elapsed = cumulativeTime + Math.Abs((Convert.ToInt32(ProfileSteps[i].Temperature, System.Globalization.CultureInfo.GetCultureInfo("en")) - startTemperature) / Convert.ToDecimal(ProfileSteps[i].Ramp, System.Globalization.CultureInfo.GetCultureInfo("en")));

                    DrawLine(cumulativeTime, height - startTemperature, (int)elapsed, height - Convert.ToInt32(ProfileSteps[i].Temperature), null, 3);
                    DrawLine((int)elapsed, height - Convert.ToInt32(ProfileSteps[i].Temperature), (int)elapsed + Convert.ToInt32(ProfileSteps[i].Dwell), height - Convert.ToInt32(ProfileSteps[i].Temperature), null, 3);
                    DrawText((int)elapsed + 5, height - Convert.ToInt32(ProfileSteps[i].Temperature), ProfileSteps[i].Step, Brushes.IndianRed, 12, false);

                    // The next step starts where this step's dwell ends, at this step's
                    // temperature.
                    cumulativeTime = (int)elapsed + Convert.ToInt32(ProfileSteps[i].Dwell);
                    startTemperature = Convert.ToInt32(ProfileSteps[i].Temperature);
                }
            }
        }

        /// <summary>
        /// Under a minute shows seconds, otherwise zero-padded minutes and seconds with minutes not
        /// capped: 45 gives "45s", 125 gives "02:05", 3725 gives "62:05".
        /// </summary>
        private string SecondsToString(int seconds)
        {
            if (seconds < 60)
                return seconds.ToString() + "s";
            else
            {
                int mins = seconds / 60;
                return $"{mins.ToString().PadLeft(2, '0')}:{(seconds - (mins * 60)).ToString().PadLeft(2, '0')}";
            }
        }

        /// <summary>
        /// The seconds branch rounds while the minutes branch truncates, so 59.6 gives "60s" and
        /// 125.9 gives "02:05".
        /// </summary>
        private string SecondsToString(double seconds)
        {
            if (seconds < 60)
                return seconds.ToString("0") + "s";
            else
            {
                int mins = (int)seconds / 60;
                return $"{mins.ToString().PadLeft(2, '0')}:{((int)seconds - (mins * 60)).ToString().PadLeft(2, '0')}";
            }
        }


        /// <summary>
        /// A rotated label turns 90 degrees about its top-left corner, so it reads downward from
        /// the given point.
        /// </summary>
        private void DrawText(int x, int y, string text, System.Windows.Media.Brush brush, int size = 12, bool rotate = false)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.Foreground = brush;
            textBlock.FontSize = size;
            textBlock.FontFamily = new System.Windows.Media.FontFamily("Courier New");
            textBlock.FontWeight = System.Windows.FontWeights.Bold;
            if (rotate)
                textBlock.RenderTransform = new RotateTransform { Angle = 90 };

            Canvas.SetLeft(textBlock, x);
            Canvas.SetTop(textBlock, y);
            TemperatureCanvas.Children.Add(textBlock);
        }

        /// <summary>
        /// Total seconds of all valid steps, ramp plus dwell each, starting from 0 °C. Each step's
        /// ramp is truncated to whole seconds before adding, so the total can be slightly below the
        /// drawn outline's length.
        /// </summary>
        private int GetProfileLengthInSeconds()
        {
            int cumulativeTime = 0;
            int startTemperature = 0;

            for (int i = 0; i < ProfileSteps.Count; i++)
            {
                if (ProfileSteps[i].IsValid())
                {
                    cumulativeTime += (int)(Math.Abs((Convert.ToInt32(ProfileSteps[i].Temperature) - startTemperature) / Convert.ToDecimal(ProfileSteps[i].Ramp, System.Globalization.CultureInfo.GetCultureInfo("en")))) + Convert.ToInt32(ProfileSteps[i].Dwell);
                    startTemperature = Convert.ToInt32(ProfileSteps[i].Temperature);
                }
            }

            return cumulativeTime;
        }

        /// <summary>
        /// A null brush falls back to BlueViolet. Aliased edges with device-pixel snapping keep
        /// thin lines sharp on the redraw every second.
        /// </summary>
        private void DrawLine(int x1, int y1, int x2, int y2, Brush? brush = null, double width = 3)
        {
            if (brush == null)
                brush = Brushes.BlueViolet;
            Line line = new Line
            {
                StrokeThickness = width,
                Stroke = brush,
                X1 = x1,
                X2 = x2,
                Y1 = y1,
                Y2 = y2,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            TemperatureCanvas.Children.Add(line);
        }

        /// <summary>
        /// Draws nothing while no process runs; otherwise a running banner, step and process times
        /// when a step exists, and a label for the current state.
        /// </summary>
        private void DrawProcessState(int width, int height)
        {
            if (this.ProcessRunning)
            {
                DrawAtTop(950, Brushes.Crimson, "RUNING...", 20, 5);
                if (CurrentStep != null)
                {
                    // The step time is the step stopwatch, which restarts when dwell begins, so
                    // during dwell it shows dwell seconds only.
                    DrawSmallText(20, Brushes.Blue, $"STEP: {CurrentStep.Step} [{SecondsToString(_stepStopwatch?.Elapsed.TotalSeconds ?? 0)}]");
                    DrawSmallText(230, Brushes.Blue, "PROCESS TIME: " + SecondsToString(_processStopwatch?.Elapsed.TotalSeconds ?? 0));
                    DrawSetPointLine(width, height);
                }

                // States without a case here draw no label.
                switch (CurrentProcessState)
                {
                    case ProcessState.STATE_PREHEATING:
                        DrawSmallText(950, Brushes.Blue, "PREHEATING");
                        break;
                    case ProcessState.STATE_RAMPING_UP:
                        DrawSmallText(950, Brushes.Blue, "RAMPING UP");
                        break;
                    case ProcessState.STATE_DWELL:
                        DrawSmallText(950, Brushes.Blue, "DWELL");
                        break;
                    case ProcessState.STATE_RAMPING_DOWN:
                        DrawSmallText(950, Brushes.Blue, "RAMPING DOWN");
                        break;
                    case ProcessState.STATE_PAUSED:
                        DrawSmallText(950, Brushes.Blue, "PAUSED");
                        break;
                    case ProcessState.STATE_LONG_PREHEAT:
                        DrawSmallText(950, Brushes.Blue, "LONG PHT");
                        break;
                    case ProcessState.STATE_WAITING_FOR_BED:
                        DrawSmallText(950, Brushes.Blue, "WAITING FOR BED");
                        break;
                }
            }
        }

        /// <summary>
        /// A horizontal red line across the canvas at the step target, labelled near its left end.
        /// With a target of 200 on the 300-pixel range the line sits at y 100.
        /// </summary>
        private void DrawSetPointLine(int width, int height)
        {
            if (CurrentStep == null)
                return;

            Line line = new Line
            {
                StrokeThickness = 1,
                Stroke = Brushes.Red,
                X1 = 10,
                X2 = width,
                Y1 = height - Convert.ToInt32(CurrentStep.Temperature),
                Y2 = height - Convert.ToInt32(CurrentStep.Temperature),
                SnapsToDevicePixels = true
            };
            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            TemperatureCanvas.Children.Add(line);

            TextBlock textBlock = new TextBlock();
            textBlock.Text = $"TARGET TEMP: {CurrentStep.Temperature}°C";
            textBlock.Foreground = Brushes.Red;
            textBlock.FontSize = 12;
            textBlock.FontFamily = new System.Windows.Media.FontFamily("Courier New");
            textBlock.FontWeight = System.Windows.FontWeights.Bold;
            Canvas.SetLeft(textBlock, 50);
            Canvas.SetTop(textBlock, height - Convert.ToInt32(CurrentStep.Temperature));
            TemperatureCanvas.Children.Add(textBlock);
        }

        /// <summary>
        /// Every small label sits in the same row at y 26, just below the large top readings; only
        /// the left position varies.
        /// </summary>
        private void DrawSmallText(int left, SolidColorBrush brush, string text)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.Foreground = brush;
            textBlock.FontSize = 12;
            textBlock.FontFamily = new System.Windows.Media.FontFamily("Courier New");
            textBlock.FontWeight = System.Windows.FontWeights.Bold;
            Canvas.SetLeft(textBlock, left);
            Canvas.SetTop(textBlock, 26);
            TemperatureCanvas.Children.Add(textBlock);
        }

        /// <summary>
        /// Draws the bed board history first, then each enabled series from Rail. Every series is
        /// right-aligned by its own length, so series of different lengths still end at the right
        /// edge.
        /// </summary>
        private void DrawTemperatureHistory(int width, int height)
        {
            DrawReworkTC(width, height);
            // Fewer than two samples make no segment, though the bed board history above is drawn
            // regardless.
            if (Rail.TemperatureHistory.Count < 2)
                return;

            if (ShowTemperatureBox.IsChecked.GetValueOrDefault())
            {
                // ToArray takes a copy so the loop indexes a fixed array.
                decimal[] temperatures = Rail.TemperatureHistory.ToArray();
                for (int i = 0; i < temperatures.Length - 1; i++)
                {
                    DrawTemperatureSegment(Convert.ToInt32(temperatures[i]), Convert.ToInt32(temperatures[i + 1]), i, width, height, temperatures.Length, Brushes.Red);
                }
            }

            if (ShowBedTempBox.IsChecked.GetValueOrDefault())
            {
                decimal[] temperatures = Rail.BedTemperatureHistory.ToArray();
                for (int i = 0; i < temperatures.Length - 1; i++)
                {
                    DrawTemperatureSegment(Convert.ToInt32(temperatures[i]), Convert.ToInt32(temperatures[i + 1]), i, width, height, temperatures.Length, Brushes.Orange);
                }
            }

            if (ShowSetPointBox.IsChecked.GetValueOrDefault())
            {
                decimal[] temperatures = Rail.SetPointHistory.ToArray();
                for (int i = 0; i < temperatures.Length - 1; i++)
                {
                    DrawTemperatureSegment(Convert.ToInt32(temperatures[i]), Convert.ToInt32(temperatures[i + 1]), i, width, height, temperatures.Length, Brushes.Blue);
                }
            }

            // Power percent uses the temperature scale, so 100 % sits on the 100 °C grid line.
            if (ShowPowerBox.IsChecked.GetValueOrDefault())
            {
                decimal[] temperatures = Rail.PowerHistory.ToArray();
                for (int i = 0; i < temperatures.Length - 1; i++)
                {
                    DrawTemperatureSegment(Convert.ToInt32(temperatures[i]), Convert.ToInt32(temperatures[i + 1]), i, width, height, temperatures.Length, Brushes.Green);
                }
            }
        }

        /// <summary>
        /// Bed board temperatures in purple, with the same placement rules as the other series.
        /// </summary>
        private void DrawReworkTC(int width, int height)
        {
            if (BedController == null)
                return;

            if (BedController.TemperatureHistory.Count > 1)
            {
                decimal[] temperatures = BedController.TemperatureHistory.ToArray();
                for (int i = 0; i < temperatures.Length - 1; i++)
                {
                    DrawTemperatureSegment(Convert.ToInt32(temperatures[i]), Convert.ToInt32(temperatures[i + 1]), i, width, height, temperatures.Length, Brushes.Purple);
                }
            }
        }

        /// <summary>
        /// Draws one segment one pixel wide between two neighbouring samples, with the newest
        /// sample at the right edge.
        /// </summary>
        private void DrawTemperatureSegment(int startValue, int endValue, int cycle, int width, int height, int graphSize, SolidColorBrush brush)
        {
            // With width 1000 and 1200 samples the index is -200, so samples with cycle below 240
            // fall left of x 40 and are skipped, keeping old data off the grid labels.
            int cumulativeIndex = width - graphSize;

            if (cumulativeIndex + cycle < 40)
                return;
            

            // Values are clamped to 0-260 so a spike or negative reading stays inside the drawn
            // range.
            int temperature1 = Math.Clamp(startValue, 0, 260);
            int temperature2 = Math.Clamp(endValue, 0, 260);

            Line line = new Line
            {
                StrokeThickness = 2,
                Stroke = brush,
                X1 = cumulativeIndex + cycle,
                X2 = cumulativeIndex + cycle + 1,
                Y1 = height - temperature1,
                Y2 = height - temperature2,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            TemperatureCanvas.Children.Add(line);
        }

        /// <summary>
        /// Top row of large readings at fixed x positions. Bed board readings, its power bar,
        /// status dots and PID values are added only when a board is attached.
        /// </summary>
        private void DrawCurrentTemperatures()
        {
            DrawAtTop(20, Brushes.Red, "PV: " + Rail.CurrentTemperature.ToString() + "°C", 20, 5);

            DrawAtTop(150, Brushes.Blue, "SP: " + Rail.CurrentSetPoint.ToString() + "°C", 20, 5);

            DrawAtTop(270, Brushes.Orange, "BED: " + Rail.CurrentBedTemperature.ToString() + "°C", 20, 5);

            DrawAtTop(400, Brushes.Green, "PWR: " + Rail.CurrentOutputPower.ToString() + "%", 20, 5);

            // The power value is cast to int before the bar clamps it to 0-100.
            DrawPowerBar(400, 25, 100, 15, (int)Rail.CurrentOutputPower);

            if (BedController != null)
            {
                DrawAtTop(540, Brushes.Purple, "TC: " + BedController.CurrentTemperature.ToString() + "°C", 20, 5);
                DrawSmallText(540, Brushes.Purple, "SP: " + BedController.SetPoint.ToString());

                // Bed board reading minus heater reading; a positive value means the board is
                // hotter.
                DrawAtTop(720, Brushes.Coral, "DLT: " + (BedController.CurrentTemperature - Rail.CurrentTemperature).ToString() + "°C", 20, 5);

                DrawPowerBar(600, 25, 100, 15, BedController.Power);

                // Red dot when the board is enabled, orange dot while it auto-tunes.
                if (BedController.IsEnabled)
                    DrawStatusCircle(710, 32, 5, Brushes.Red);

                if (BedController.IsAutoTuneActive)
                    DrawStatusCircle(730, 32, 5, Brushes.Orange);

                TextBlock textBlock = new TextBlock();
                textBlock.Text = $"P:{BedController.Kp:F2} I:{BedController.Ki:F2} D:{BedController.Kd:F2}";
                textBlock.Foreground = Brushes.DarkSlateGray;
                textBlock.FontSize = 9;
                textBlock.FontFamily = new System.Windows.Media.FontFamily("Courier New");
                textBlock.FontWeight = System.Windows.FontWeights.Normal;
                Canvas.SetLeft(textBlock, 600);
                Canvas.SetTop(textBlock, 42);
                TemperatureCanvas.Children.Add(textBlock);
            }
        }
        /// <summary>
        /// The given point is the centre; the ellipse is shifted by the radius because Canvas
        /// places its top-left corner.
        /// </summary>
        private void DrawStatusCircle(int x, int y, int radius, SolidColorBrush brush)
        {
            Ellipse ellipse = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = brush,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
            Canvas.SetLeft(ellipse, x - radius);
            Canvas.SetTop(ellipse, y - radius);
            TemperatureCanvas.Children.Add(ellipse);
        }

        /// <summary>
        /// The fill sits 2 pixels inside the outline on each side. With width 100 and 50 %, the
        /// fill is 96 x 0.5 = 48 pixels wide; 0 % draws the outline only.
        /// </summary>
        private void DrawPowerBar(int x, int y, int width, int height, int powerPercent)
        {
            powerPercent = Math.Clamp(powerPercent, 0, 100);

            Rectangle outline = new Rectangle
            {
                Width = width,
                Height = height,
                Stroke = Brushes.Black,
                StrokeThickness = 2,
                Fill = Brushes.White
            };
            Canvas.SetLeft(outline, x);
            Canvas.SetTop(outline, y);
            TemperatureCanvas.Children.Add(outline);

            if (powerPercent > 0)
            {
                Rectangle fill = new Rectangle
                {
                    Width = (width - 4) * (powerPercent / 100.0),
                    Height = height - 4,
                    Fill = Brushes.Red
                };
                Canvas.SetLeft(fill, x + 2);
                Canvas.SetTop(fill, y + 2);
                TemperatureCanvas.Children.Add(fill);
            }
        }

        private void DrawAtTop(int x, SolidColorBrush brush, string text, int fontSize = 20, int top = 5)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.Foreground = brush;
            textBlock.FontSize = fontSize;
            textBlock.FontFamily = new System.Windows.Media.FontFamily("Courier New");
            textBlock.FontWeight = System.Windows.FontWeights.Bold;
            Canvas.SetLeft(textBlock, x);
            Canvas.SetTop(textBlock, top);
            TemperatureCanvas.Children.Add(textBlock);
        }

        /// <summary>
        /// The background is added before any other child so everything drawn later appears above
        /// it.
        /// </summary>
        private void ClearCanvas(int width, int height)
        {
            Rectangle background = new Rectangle
            {
                Width = width,
                Height = height,
                Fill = Brushes.White,
            };
            TemperatureCanvas.Children.Add(background);

            Canvas.SetLeft(background, 0);
            Canvas.SetTop(background, 0);
        }

        /// <summary>
        /// Grid lines every 20 °C from 20 to 260, thirteen in all, each labelled just below its
        /// line at the left edge.
        /// </summary>
        private void DrawGrid(int width, int height)
        {
            for (int i = 20; i < 265; i += 20)
            {
                Line gridLine = new Line
                {
                    StrokeThickness = 1,
                    Stroke = Brushes.LightGray,
                    X1 = 0,
                    X2 = width,
                    Y1 = height - i,
                    Y2 = height - i,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetEdgeMode(gridLine, EdgeMode.Aliased);
                TemperatureCanvas.Children.Add(gridLine);

                TextBlock textBlock = new TextBlock();
                textBlock.Text = i.ToString() + "°C";
                textBlock.Foreground = Brushes.Gray;
                textBlock.FontFamily = new System.Windows.Media.FontFamily("Courier New");
                Canvas.SetLeft(textBlock, 5);
                Canvas.SetTop(textBlock, height - i + 2);
                TemperatureCanvas.Children.Add(textBlock);
            }
        }

        #region Event Handlers

        /// <summary>
        /// Opens the serial port with the selected name and baud rate, then looks for a bed board
        /// if none is attached. Login is checked again first, so an unactivated session gets the
        /// login prompt here.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            ActivateProduct();

            // A second connect while open is refused, leaving the watchdog and subscriptions as
            // they are.
            if (Rail.IsOpen())
            {
                MessageBox.Show(this,  "Already connected.", "Connected", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (PortBox.Text.Length == 0)
            {
                MessageBox.Show(this, "Port not selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The port name goes into settings now but is written to disk only when Save is next
            // called.
            Settings.SetComPort(PortBox.Text);

            // Only the bottom address is taken from its box here; the top address changes through
            // its own dropdown handler.
            Rail.BottomHeaterAddress = ZoneBAddressBox.Text;
            // Parsed with the invariant culture, so the box needs a dot as the decimal separator,
            // such as "1.5".
            Rail.ThermocoupleCalibration = decimal.Parse(ThermocoupleCalibration.Text, System.Globalization.CultureInfo.InvariantCulture);

            try
            {
                // The baud rate is read from BaudRateBox's content, not from settings.
                Rail.Open(PortBox.Text, Convert.ToInt32(BaudRateBox.Content));
                // Removing before adding keeps exactly one handler subscribed however many times
                // the user connects.
                Rail.ConnectionRestored -= OnConnectionRestored;
                Rail.ConnectionRestored += OnConnectionRestored;
                // The watchdog count restarts from zero for the new connection.
                WatchdogCycles = 0;
                ConnectionWatchdog?.Start();
            }

            catch (Exception ex)
            {
                MessageBox.Show(this, "Error opening port: " + ex.Message, "Machine connection error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The bed board is searched for only after the port opened and only when none is
            // attached yet.
            if (Rail.IsOpen() && BedController == null)
                ConnectBedController();
        }

        /// <summary>
        /// Attaches the bed controller board: first on the port and speed it was last found at,
        /// else on the first port where one answers. Without a board every bed job stays off.
        /// </summary>
        private void ConnectBedController()
        {
            string? port = Settings.GetReworkTCPort();
            // A missing or non-numeric saved speed falls back to 115200.
            int speed = int.TryParse(Settings.GetReworkTCBaudrate(), out int savedSpeed) ? savedSpeed : 115200;
            ReworkTC? board = null;
            if (!string.IsNullOrEmpty(port))
            {
                // A board on the saved port is tried first; a failure is only logged and leads to
                // the search below.
                try { board = new ReworkTC(port, speed); }
                catch (Exception ex) { Logger.Info($"No bed controller on the saved port {port}: {ex.Message}"); }
            }

            if (board == null)
            {
                // The search also chooses the speed, which replaces the saved one.
                port = BluetoothSerialFinder.FindEsp32Port();
                speed = BluetoothSerialFinder.SelectedSpeed;
                if (port != null)
                {
                    try { board = new ReworkTC(port, speed); }
                    catch (Exception ex) { Logger.Info($"The bed controller on {port} did not connect: {ex.Message}"); }
                }
            }

            // When no board connects, BedController stays null and nothing is saved, so the next
            // connect searches again.
            if (board == null || port == null)
            {
                Logger.Info("No bed controller found; the bed jobs stay off.");
                return;
            }

            // The board is shared with the bed tab, and the working port and speed are saved for
            // the next start.
            BedController = board;
            ReworkTCTab.SetController(board);
            Settings.SetReworkTCPort(port);
            Settings.SetReworkTCBaudrate(speed.ToString());
            Settings.Save();
        }

        /// <summary>
        /// Invoke runs the body on the UI thread, whichever thread raises the event.
        /// </summary>
        private void OnConnectionRestored()
        {
            Dispatcher.Invoke(() =>
            {
                // Restart the global watchdog so the 3-cycle timer restarts from now.
                WatchdogCycles = 0;
                // Starting also covers the case where the watchdog had stopped itself after seeing
                // the port closed.
                ConnectionWatchdog?.Start();
                Logger.Info("Connection restored, watchdog restarted.");
            });
        }

        /// <summary>
        /// Closes only the heater link; the bed board connection and a running process are left as
        /// they are.
        /// </summary>
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Rail.IsOpen())
            {
                MessageBox.Show(this, "Not connected.", "Not connected", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            PlayBeepSound();

            Rail.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prompt to save if the workspace has unsaved changes.  If the user
            // chooses Cancel, abort the close and keep the application running.
            if (ReworkMasterTab != null && !ReworkMasterTab.PromptToSaveIfDirty())
            {
                e.Cancel = true;
                return;
            }

            // Timers stop first so no tick runs against a closing port.
            ProcessTimer?.Stop();
            RefreshTimer?.Stop();
            ConnectionWatchdog?.Stop();
            // Cancelling makes a pending auto-pause end in its catch instead of sending Pause to a
            // closed port.
            _autoPauseCancellation?.Cancel();
            _autoPauseCancellation?.Dispose();

            // A running controller is stopped and the bed switched off before the port closes; the
            // 100 ms wait gives those commands time before Close.
            if (Rail.IsOpen())
            {
                if (Rail.IsRunning)
                {
                    Rail.Stop();
                    BedController?.TurnOff();
                    Thread.Sleep(100);
                }
                Rail.Close();
            }

            // Devices of the other workspace tab are stopped as well.
            ReworkMasterTab?.StopAllDevices();

            // These choices are read back in Window_Loaded on the next start.
            Settings.SetGraphTemperature(ShowTemperatureBox.IsChecked.GetValueOrDefault());
            Settings.SetGraphSetPoint(ShowSetPointBox.IsChecked.GetValueOrDefault());
            Settings.SetGraphPower(ShowPowerBox.IsChecked.GetValueOrDefault());
            Settings.SetGraphProfile(ProfileCheckbox.IsChecked.GetValueOrDefault());
            Settings.SetGraphBedTemp(ShowBedTempBox.IsChecked.GetValueOrDefault());
            Settings.SetGraphEvents(EventsCheckbox.IsChecked.GetValueOrDefault());
            // The hourly rate box is parsed as an integer. Text that is not an integer keeps the
            // saved rate.
            if (int.TryParse(HourlyRateBox.Text, out int hourlyRate))
                Settings.SetHourlyRate(hourlyRate);
            // One Save writes everything, including the window state and port recorded earlier in
            // the session.
            Settings.Save();
        }

        /// <summary>
        /// Headers are set by column position, so they depend on the property order of ProfileStep;
        /// reordering its properties moves these labels.
        /// </summary>
        private void ProfileDataGrid_AutoGeneratedColumns(object? sender, EventArgs e)
        {
            ProfileDataGrid.Columns[4].Header = "Bed Temperature";
            ProfileDataGrid.Columns[5].Header = "Wait for bed";
        }

        /// <summary>
        /// Stores the grid as a new named profile after validation; an existing name is refused
        /// rather than overwritten.
        /// </summary>
        private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            // The check passes only when the grid holds at least two items, one more than the
            // number of steps it requires.
            if ((ProfileDataGrid.Items.Count - 1) < 1)
            {
                MessageBox.Show(this, "The profile has no steps.", "No steps defined", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Any non-empty name is accepted.
            if (ProfileNameBox.Text.Length < 1)
            {
                MessageBox.Show(this, "Profile name not provided.", "Invalid profile name", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ExtendedProfile profile = new ExtendedProfile() { Name = ProfileNameBox.Text, Steps = new List<ExtendedProfileStep>() };

            FillProfileWithCurrentData(profile);
            // An invalid step leaves the profile short of the grid's steps, and it is not stored.
            if (profile.Steps.Count < ProfileSteps.Count)
                return;

            // The name check and the store use the same storage instance.
            using (ProfileStorage ps = new ProfileStorage())
            {
                if (ps.ExtendedProfileExists(ProfileNameBox.Text))
                {
                    MessageBox.Show(this, "Profile with the same name already exists. Change the profile name.", "Profile already exists", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ps.StoreProfile(profile);
            }

            // Reloading adds the new name to both combo boxes.
            ReloadStoredProfiles();
        }

        /// <summary>
        /// Copies grid steps into the profile, mapping Step to Name; Beep is not copied.
        /// </summary>
        private void FillProfileWithCurrentData(ExtendedProfile profile)
        {
            for (int i = 0; i < this.ProfileSteps.Count; i++)
            {
                // IsProfileStepValid throws on text that is not a number, such as "abc" for dwell;
                // the catch reports that as an invalid step too. Step numbers in the messages
                // start at 0.
                try
                {
                    // Validation stops at the first bad step, so the profile holds only the steps
                    // before it and the caller does not store it.
                    if (!IsProfileStepValid(i))
                    {
                        MessageBox.Show(this, $"Step {i} is invalid.", "Invalid profile step", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, $"Step {i} is invalid. {e.Message}", "Invalid profile step", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                }

                profile.Steps.Add(new ExtendedProfileStep()
                {
                    Name = ProfileSteps[i].Step,
                    Ramp = ProfileSteps[i].Ramp,
                    Dwell = ProfileSteps[i].Dwell,
                    Temperature = ProfileSteps[i].Temperature,
                    BedTemperature = ProfileSteps[i].BedTemperature,
                    WaitForBed = ProfileSteps[i].WaitForBed
                });
            }
        }

        /// <summary>
        /// Both combo boxes get the same names in the order the database returns them.
        /// </summary>
        private void ReloadStoredProfiles()
        {
            StoredProfileBox.Items.Clear();
            ProcessProfileBox.Items.Clear();

            using (ProfileStorage ps = new ProfileStorage())
            {
                List<ExtendedProfile> loadedProfile = ps.ExtendedProfiles.ToList();
                for (int i = 0; i < loadedProfile.Count; i++)
                {
                    StoredProfileBox.Items.Add(loadedProfile[i].Name);
                    ProcessProfileBox.Items.Add(loadedProfile[i].Name);
                }
            }
        }

        /// <summary>
        /// Checks one grid step: all four main fields present, dwell 1-900 seconds, ramp 0.01-5,
        /// target 1-280 °C, and a bed target of 1-280 °C when WaitForBed is set.
        /// </summary>
        private bool IsProfileStepValid(int i)
        {
            if (ProfileSteps[i].Step == null ||
                ProfileSteps[i].Ramp == null ||
                ProfileSteps[i].Temperature == null ||
                ProfileSteps[i].Dwell == null ||
                ProfileSteps[i].Step == "" ||
                ProfileSteps[i].Ramp == "" ||
                ProfileSteps[i].Temperature == "" ||
                ProfileSteps[i].Dwell == "")
                return false;

            // int.Parse throws on a dwell such as "1.5"; the caller turns that into an
            // invalid-step message.
            int dwell = int.Parse(ProfileSteps[i].Dwell);
            if (dwell < 1 || dwell > 900)
                return false;

            // The ramp uses the invariant culture, so "0.5" is accepted and "0,5" throws.
            decimal ramp = decimal.Parse(ProfileSteps[i].Ramp, System.Globalization.CultureInfo.InvariantCulture);
            if (ramp < 0.01M || ramp > 5)
                return false;

            // A target of "0", the default of AddStepButton_Click, fails here.
            int temperature = int.Parse(ProfileSteps[i].Temperature);
            if (temperature < 1 || temperature > 280)
                return false;

            if (ProfileSteps[i].WaitForBed)
            {
                // A missing bed temperature becomes "" and int.Parse throws, which the caller
                // reports as invalid.
                int bedTemperature = int.Parse(ProfileSteps[i].BedTemperature ?? "");
                if (bedTemperature < 1 || bedTemperature > 280)
                    return false;
            }

            return true;
        }

        private void LoadProfileButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            LoadProfile(StoredProfileBox.Text);
        }

        /// <summary>
        /// Replaces the grid's steps with a stored profile and shows its name in both boxes. A
        /// fetch failure, such as no selection, leaves the grid unchanged.
        /// </summary>
        private void LoadProfile(string profileName)
        {
            using (ProfileStorage ps = new ProfileStorage())
            {
                ExtendedProfile profile;
                try
                {
                    profile = ps.FetchExtendedProfile(profileName);
                }
                catch
                {
                    MessageBox.Show(this, "Select profile to load.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ProfileNameBox.Text = profile.Name;
                // The process box is synced so a run started next shows the loaded profile.
                ProcessProfileBox.Text = profile.Name;
                ProfileSteps.Clear();

                for (int i = 0; i < profile.Steps.Count; i++)
                {
                    // A null bed temperature becomes "" so later checks can treat empty and
                    // missing alike; Beep is not copied from the stored step.
                    ProfileSteps.Add(new ProfileStep()
                    {
                        Step = profile.Steps.ToArray()[i].Name,
                        Dwell = profile.Steps.ToArray()[i].Dwell,
                        Ramp = profile.Steps.ToArray()[i].Ramp,
                        Temperature = profile.Steps.ToArray()[i].Temperature,
                        BedTemperature = profile.Steps.ToArray()[i].BedTemperature ?? "",
                        WaitForBed = profile.Steps.ToArray()[i].WaitForBed
                    });
                }
            }
        }

        /// <summary>
        /// Replaces the stored steps of the profile named in StoredProfileBox with the grid's steps
        /// and saves. The steps are not validated here as they are in SaveProfileButton_Click.
        /// </summary>
        private void UpdateProfileButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            using (ProfileStorage ps = new ProfileStorage())
            {
                ExtendedProfile profile;
                try
                {
                    profile = ps.FetchExtendedProfile(StoredProfileBox.Text);
                }
                catch
                {
                    MessageBox.Show(this, "Profile not found", "No Profile", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                profile.Steps.Clear();

                for (int i = 0; i < ProfileSteps.Count; i++)
                {
                    profile.Steps.Add(new ExtendedProfileStep()
                    {
                        Dwell = ProfileSteps[i].Dwell,
                        Ramp = ProfileSteps[i].Ramp,
                        BedTemperature = ProfileSteps[i].BedTemperature,
                        Name = ProfileSteps[i].Step,
                        Temperature = ProfileSteps[i].Temperature,
                        WaitForBed = ProfileSteps[i].WaitForBed
                    });
                }

                ps.SaveChanges();
            }
        }

        private void ProcessProfileBox_Selected(object sender, RoutedEventArgs e)
        {
        }

        private void ProcessProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Picking from the process box loads that profile into the grid and mirrors the name into
        /// the stored profile box.
        /// </summary>
        private void ProcessProfileBox_DropDownClosed(object? sender, EventArgs e)
        {
            LoadProfile(ProcessProfileBox.Text);
            StoredProfileBox.Text = ProcessProfileBox.Text;
        }

        /// <summary>
        /// Starts a profile run: optional cold start step, queue rebuilt from the grid, stopwatches
        /// started and the start event recorded. ProcessTimer_Tick does the rest from its next
        /// tick.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Rail.IsOpen())
            {
                MessageBox.Show(this, "Not Connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A second press while running is ignored.
            if (ProcessRunning)
                return;

            if (ProfileSteps.Count < 1)
            {
                MessageBox.Show(this, "The sequence is empty.", "Invalid sequence", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // A cold start inserts its step into the editable profile itself, so it stays in the
            // grid and is included in a later Save. A later start replaces it.
            ColdStartHeaters();

            // The queue is cleared under the same lock ProcessTimer_Tick uses when dequeuing.
            lock (CurrentProcessQueue)
            {
                CurrentProcessQueue.Clear();
            }

            // A null step makes the first tick dequeue the first queued step.
            this.CurrentStep = null;
            ProfileStep? firstStep = null;
            // Any invalid step aborts the start after the steps before it were queued;
            // ProcessRunning is still false, so the tick ignores that partial queue and the next
            // start clears it.
            foreach (var step in ProfileSteps)
            {
                if (!step.IsValid())
                {
                    MessageBox.Show(this, "One of the steps in the sequence is invalid. Step name: " + step.Step, "Invalid step", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else
                {
                    // The first valid step is attached to the start event so the marker carries
                    // its name.
                    if (firstStep == null)
                        firstStep = step;

                    lock (CurrentProcessQueue)
                    {
                        CurrentProcessQueue.Enqueue(step);
                    }
                }
            }

            // The channel is read once per run; changing the box mid-run has no effect until the
            // next start.
            CurrentChannel = MachineChannelBox.Text;
            this.IsPaused = false;

            ProcessRunning = true;
            // New stopwatches replace the old ones, so times from a previous run are dropped.
            _processStopwatch = Stopwatch.StartNew();
            _stepStopwatch = Stopwatch.StartNew();

            // When the punch clock is not running, a new stopwatch replaces it and counting starts
            // from zero.
            if (!PunchclockRunning)
            {
                PunchclockRunning = true;
                _punchClockStopwatch = Stopwatch.StartNew();
            }

            PlayBeepSound();

            Rail.PushEvent(new ProcessEvent() { EventType = EventType.EVENT_PROCESS_STARTED, ProfileStep = firstStep });
        }

        /// <summary>
        /// Puts a "Cold Start" step at the head of the grid: the heater target is 5 °C above its
        /// current reading and the bed target 10 °C above the board's reading, with ramp 1 and
        /// dwell 60.
        /// </summary>
        private void ColdStartHeaters()
        {
            // Needs the checkbox, an attached bed board and board version 1.3 or newer; otherwise
            // the grid is left alone.
            if (ColdStartCheckBox.IsChecked != true)
                return;

            if (BedController == null)
                return;

            if (!BedController.IsVersionAtLeast("1.3"))
                return;

            // Indexing [0] is safe because StartButton_Click refuses an empty grid first. Removing
            // an earlier cold start step keeps repeated starts from stacking them.
            if (this.ProfileSteps[0].Step == "Cold Start")
                this.ProfileSteps.RemoveAt(0);

            // The int casts truncate: readings of 24.7 and 23.2 give targets "29" and "33".
            // WaitForBed is left unset, so the step does not wait for the bed.
            this.ProfileSteps.Insert(0,
                new ProfileStep() {
                    Dwell = "60",
                    Step = "Cold Start",
                    Ramp = "1",
                    Temperature = ((int)Rail.CurrentTemperature + 5).ToString(),
                    BedTemperature = ((int)BedController.CurrentTemperature + 10).ToString()
                });
        }

        /// <summary>
        /// Ends the current run at once. The queue is left filled but is cleared by the next start;
        /// the punch clock keeps running.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ProcessRunning)
                return;

            if (!Rail.IsOpen())
            {
                MessageBox.Show(this, "Not Connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Stop is sent twice, as when a long preheat ends.
            Rail.Stop();
            Rail.Stop();
            ProcessRunning = false;
            IsLongPreheating = false;
            this.LongPreheatingPaused = false;
            // With ProcessRunning false, the tick never reaches the completion branch, so no
            // completion event is recorded.
            CurrentStep = null;

            _processStopwatch?.Stop();
            _stepStopwatch?.Stop();

            if (BedController != null)
            {
                BedController.TurnOff();
            }

            PlayBeepSound();
        }

        /// <summary>
        /// Runs a single made-up step with target 1, ramp 3 and dwell 600, sent with hb 200.
        /// Starting in ramp down, the tick switches to dwell once the set point falls to 1, the
        /// 600-second dwell runs, and the empty queue completes the run.
        /// </summary>
        private void PreheatButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Rail.IsOpen())
            {
                MessageBox.Show(this, "Not Connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (ProcessRunning)
                return;

            // StartPunchClock continues the existing stopwatch, unlike StartButton_Click, which
            // creates a new one.
            if (!PunchclockRunning)
            {
                StartPunchClock();
            }

            PlayBeepSound();

            CurrentChannel = MachineChannelBox.Text;
            _processStopwatch?.Restart();
            _stepStopwatch?.Restart();
            CurrentProcessState = ProcessState.STATE_RAMPING_DOWN;

            lock (CurrentProcessQueue)
            {
                // Clearing the queue makes the run end after this one step.
                CurrentProcessQueue.Clear();
            }

            ProcessRunning = true;
            CurrentStep = new ProfileStep() { Dwell ="600", Step="Preheating", Ramp="3", Temperature ="1" };

            // The 600-second dwell is over 35 seconds, so an auto-pause is also scheduled and
            // pauses the controller once its set point floors to 1.
            SendCurrentStep(200);
        }

        /// <summary>
        /// Saves the canvas as a PNG at 96 dpi, using its current rendered size.
        /// </summary>
        private void SaveImageButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = "Process";
            dialog.DefaultExt = ".png";
            dialog.Filter = "PNG File (.png)|*.png";

            // Only an explicit cancel returns; a null result would continue.
            if (dialog.ShowDialog() == false)
                return;

            Rect bounds = new Rect(TemperatureCanvas.RenderSize);
            // The bitmap size is the canvas size truncated to whole pixels.
            var renderTarget = new RenderTargetBitmap((int)bounds.Right,
            (int)bounds.Bottom, 96, 96, PixelFormats.Default);
            renderTarget.Render(TemperatureCanvas);

            BitmapEncoder pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(renderTarget));

            // ToArray still works after the MemoryStream is closed, which is why the bytes are
            // written after Close.
            MemoryStream ms = new MemoryStream();
            pngEncoder.Save(ms);
            ms.Close();

            System.IO.File.WriteAllBytes(dialog.FileName, ms.ToArray());
        }

        private void TabItem_GotFocus(object sender, RoutedEventArgs e)
        {
            _ = Community.LoggedIn;
        }

        private void Browser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
        }

        private void Browser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        /// <summary>
        /// Writes every stored profile with its steps as one JSON array to the chosen file.
        /// </summary>
        private void ExportProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = "ReworkProfiles";
            dialog.DefaultExt = ".rp1";
            dialog.Filter = "Rework Pro 1 Profile Set (.rp1)|*.rp1";

            bool? result = dialog.ShowDialog();

            if (result == false)
                return;

            using (ProfileStorage ps = new ProfileStorage())
            {
                // Include loads the steps; without it the steps would not be loaded and would not
                // be written.
                List<ExtendedProfile> profiles = ps.ExtendedProfiles
                    .Include("Steps")
                    .ToList();

                string profilesJson = JsonSerializer.Serialize(profiles);

                using (StreamWriter sw = new StreamWriter(dialog.FileName))
                {
                    sw.WriteLine(profilesJson);
                }
            }

            MessageBox.Show(this, "Profiles exported", "Profile Exporter", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads a JSON array of profiles and stores each. A name that already exists is
        /// overwritten only after the user agrees.
        /// </summary>
        private void ImportProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.DefaultExt = ".rp1";
            dialog.Filter = "Rework Pro 1 Profile Set (.rp1)|*.rp1";

            bool? result = dialog.ShowDialog();

            if (result == false)
                return;

            List<ExtendedProfile>? profiles;

            using (StreamReader sr = new StreamReader(dialog.FileName))
            {
                string jsonContent = sr.ReadToEnd();
                try
                {
                    // Any deserialization error is caught and treated like an empty result, giving
                    // the same message as a file holding "null".
                    profiles = JsonSerializer.Deserialize<List<ExtendedProfile>>(jsonContent);
                }
                catch
                {
                    profiles = null;
                }
            }

            if (profiles == null)
            {
                MessageBox.Show(this,
                    "Error loading profiles. Invalid file or unsupported format.",
                    "Invalid Profile File",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                using (ProfileStorage ps = new ProfileStorage())
                {
                    foreach (ExtendedProfile importedProfile in profiles)
                    {
                        // Keys are cleared so the database assigns new ones instead of clashing
                        // with rows that already exist.
                        importedProfile.Id = null;
                        foreach (ExtendedProfileStep step in importedProfile.Steps)
                            step.Id = null;

                        // Names are matched exactly as stored.
                        if (ps.ExtendedProfiles.Where(p => p.Name == importedProfile.Name).Count() > 0)
                        {
                            ExtendedProfile existingProfile = ps.FetchExtendedProfile(importedProfile.Name);

                            MessageBoxResult overwriteAnswer = MessageBox.Show(this,
                                "Overwrite profile " + existingProfile.Name + "?",
                                "Profile already exists",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);

                            if (overwriteAnswer != MessageBoxResult.Yes)
                            {
                                // Detach so SaveChanges doesn't write back the existing profile.
                                ps.Entry(existingProfile).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                            }
                            else
                            {
                                // The delete is committed before storing, so the old and new
                                // profile with the same name never exist side by side in one save.
                                ps.Remove(existingProfile); // sets State = Deleted
                                ps.SaveChanges();           // commits the delete first
                                ps.StoreProfile(importedProfile);
                                ps.SaveChanges();
                            }
                        }
                        else
                        {
                            ps.StoreProfile(importedProfile);
                        }
                    }
                }

                // The lists reload once after the whole file is handled.
                ReloadStoredProfiles();
                MessageBox.Show(this, "Import complete.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Deletes the profile named in StoredProfileBox after a yes/no confirmation; a fetch
        /// failure means nothing is selected.
        /// </summary>
        private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
        {
            using (ProfileStorage ps = new ProfileStorage())
            {
                ExtendedProfile profile;
                try
                {
                    profile = ps.FetchExtendedProfile(StoredProfileBox.Text);
                }
                catch
                {
                    MessageBox.Show(this, "Select profile to delete.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                MessageBoxResult result = MessageBox.Show(this, "Remove profile " + profile.Name + "?", "Confirm profile removal", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                    return;

                ps.Remove(profile);
                ps.SaveChanges();
            }
            ReloadStoredProfiles();
        }

        /// <summary>
        /// Writes the heater's temperature, set point and power histories as CSV, one row per
        /// temperature sample, to a file named after the local time.
        /// </summary>
        private void ExportDataButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.DefaultExt = ".csv";
            dialog.Filter = "Comma Seaparated Values (.csv)|*.csv";

            dialog.FileName = "Process_"
                + DateTime.Now.Year.ToString().PadLeft(4, ' ') + "-" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "-" + DateTime.Now.Day.ToString().PadLeft(2, '0') + "_"
                + DateTime.Now.Hour.ToString().PadLeft(2, '0') + "." + DateTime.Now.Minute.ToString().PadLeft(2, '0') + "." + DateTime.Now.Second.ToString().PadLeft(2, '0')
                + ".csv";

            bool? result = dialog.ShowDialog();

            if (!result.GetValueOrDefault())
                return;

            List<string> items = new List<string>();

            items.Add("Temperature,Set Point,Power");

            // Each row uses index i in all three histories, so the set point and power histories
            // need at least as many samples as the temperature history.
            for (int i = 0; i < Rail.TemperatureHistory.Count; i++)
            {
                items.Add(Rail.TemperatureHistory[i].ToString() + "," + Rail.SetPointHistory[i].ToString() + "," + Rail.PowerHistory[i].ToString());
            }

            using (StreamWriter sw = new StreamWriter(dialog.FileName))
            {
                foreach (string item in items)
                {
                    sw.WriteLine(item);
                }
            }

            MessageBox.Show(this, "Export complete.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Changes the top heater address only when it differs, the port is closed and the user
        /// confirms; every refusal puts Rail's address back in the box.
        /// </summary>
        private void ZoneAAddressBox_DropDownClosed(object? sender, EventArgs e)
        {
            if (ZoneAAddressBox.Text == Rail.TopHeaterAddress)
                return;

            if (Rail.IsOpen())
            {
                MessageBox.Show(this, "For safety reasons you cannot change the address while connected to the machine. Disconnect and then change the address", "Machine connected", MessageBoxButton.OK, MessageBoxImage.Error);
                ZoneAAddressBox.Text = Rail.TopHeaterAddress;
                return;
            }

            // Confirm before changing the address to prevent accidental changes.
            if (MessageBox.Show(this, $"The address of the top heater will be changed to 0x{ZoneAAddressBox.Text}. Continue?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                ZoneAAddressBox.Text = Rail.TopHeaterAddress;
                return;
            }

            Rail.TopHeaterAddress = ZoneAAddressBox.Text;
        }

        /// <summary>
        /// The bottom address changes without confirmation; while connected, even an unchanged
        /// selection shows the refusal message.
        /// </summary>
        private void ZoneBAddressBox_DropDownClosed(object? sender, EventArgs e)
        {
            if (Rail.IsOpen())
            {
                MessageBox.Show(this, "For safety reasons you cannot change the address while connected to the machine. Disconnect and then change the address", "Machine connected", MessageBoxButton.OK, MessageBoxImage.Error);
                ZoneBAddressBox.Text = Rail.BottomHeaterAddress;
                return;
            }

            if (Rail.BottomHeaterAddress != ZoneBAddressBox.Text)
            {
                Rail.BottomHeaterAddress = ZoneBAddressBox.Text;
                MessageBox.Show(this, "Zone B Address has been updated.", "Configuration", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Toggles a controller pause. The step stopwatch stops and starts with it, so dwell time
        /// does not count while paused; the process stopwatch keeps running.
        /// </summary>
        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Rail.IsOpen())
                return;

            // Pausing is possible only while the controller reports it is running.
            if (!Rail.IsRunning)
                return;

            PlayBeepSound();

            if (this.IsPaused)
            {
                Rail.Unpause();
                this.IsPaused = false;
                _stepStopwatch?.Start();
                // If a tick already marked the process paused, this restores the saved state;
                // otherwise it compares temperatures afresh.
                UpdateCurrentProcessState();
            }
            else
            {
                Rail.Pause();
                _stepStopwatch?.Stop();
                this.IsPaused = true;
            }
        }

        /// <summary>
        /// Asks for a duration and starts a long preheat; ProcessTimer_Tick ends it by process
        /// time, not by the step's dwell.
        /// </summary>
        private void LongPreheatButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Rail.IsOpen())
                return;

            if (Rail.IsRunning)
                return;

            LongPreheatWindow window = new LongPreheatWindow()
            {
                Owner = this,
                Top = this.Top + 300,
                Left = this.Left + 700
            };

            // A maximized window gets fixed dialog coordinates instead of offsets from its own
            // position.
            if (this.WindowState == WindowState.Maximized)
            {
                window.Left = 700;
                window.Top = 300;
            }

            // The last duration used fills the box.
            window.PreheatMinutesBox.Text = Settings.LoadLongPreheatValue();

            bool? result = window.ShowDialog();

            if (result != true)
                return;
			
            if (!PunchclockRunning)
            {
                StartPunchClock();
            }

            PlayBeepSound();

            Settings.SetLongPreheatValue(window.PreheatMinutesBox.Text);

            // int.Parse throws if the box does not hold an integer; 15 gives a target of 900
            // seconds.
            var minutes = int.Parse(window.PreheatMinutesBox.Text);
            LongPreheatTargetSeconds = minutes * 60;
            LongPreheatingPaused = false;
            IsLongPreheating = true;
            StartProfileWhenPreheatingIsDone = window.PreheatStartProfileCheckbox.IsChecked.GetValueOrDefault();
            // The tick compares this stopwatch's elapsed time with the target, so it must restart
            // here.
            _processStopwatch?.Restart();
            CurrentProcessState = ProcessState.STATE_LONG_PREHEAT;
            ProcessRunning = true;

            // The made-up step gives the canvas a step name and target line; it is sent with hb
            // 100.
            CurrentStep = new ProfileStep() { Dwell = "600", Step = "Long PHT", Ramp = "3", Temperature = "1" };
            SendCurrentStep(100);
        }

        /// <summary>
        /// Replaces the list with the current page from the community service. On an error the list
        /// stays empty and the label keeps its old text.
        /// </summary>
        private void LoadCurrentPage()
        {
            RemoteProfileListView.Items.Clear();
            try
            {
                foreach (var item in Community.GetProfiles(CurrentPage))
                {
                    RemoteProfileListView.Items.Add(item);
                }
                int totalPages = Community.GetTotalPages();
                CurrentPageLabel.Content = "Page " + (CurrentPage + 1).ToString() + " of " + totalPages.ToString();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "There was an error: " + e.Message);
            }
        }

        /// <summary>
        /// Shows search results in the same list and relabels the pager as search results.
        /// </summary>
        private void LoadSearchResults(List<RemoteProfile> profiles)
        {
            RemoteProfileListView.Items.Clear();
            try
            {
                foreach (var item in profiles)
                {
                    RemoteProfileListView.Items.Add(item);
                }

                Community.GetTotalPages();
                CurrentPageLabel.Content = "Search Results";
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "There was an error: " + e.Message);
            }
        }

        /// <summary>
        /// Logs in to the community service with the stored auth token, then shows the current
        /// page.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (Community.LoggedIn)
                return;

            PlayBeepSound();

            try
            {
                Community.LogIn(Settings.LoadAuthToken());
                LoadCurrentPage();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "There was an error: " + ex.Message, "Connection error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the selected community profile into the other workspace tab after the user maps
        /// its top and bottom heaters to two connected devices.
        /// </summary>
        private void LoadSelectedProfile_Click(object sender, RoutedEventArgs e)
        {
            if (RemoteProfileListView.SelectedIndex < 0)
            {
                MessageBox.Show(this, "Please select the profile to load");
                return;
            }

            if (ReworkMasterTab == null)
            {
                MessageBox.Show(this,
                    "Rework Master is not available.",
                    "Not Ready",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var selectedProfile = (RemoteProfile)RemoteProfileListView.Items[RemoteProfileListView.SelectedIndex];
            var connectedDevices = ReworkMasterTab.GetConnectedDeviceNames();
            // At least two connected devices are needed, one for each heater role in the mapping.
            if (connectedDevices.Count < 2)
            {
                MessageBox.Show(this,
                    "Please add at least two connected devices to the Rework Master workspace before loading a community profile.",
                    "Not Enough Devices",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var mappingWindow = new CommunityProfileDeviceMappingWindow(connectedDevices)
            {
                Owner = this
            };

            if (mappingWindow.ShowDialog() != true)
                return;

            PlayBeepSound();
            if (ReworkMasterTab.LoadCommunityProfile(
                    selectedProfile,
                    mappingWindow.TopHeaterDeviceName,
                    mappingWindow.BottomHeaterDeviceName))
            {
                // On success the first tab is selected so the loaded profile is in view.
                MainTabControl.SelectedIndex = 0;
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Community.LoggedIn)
            {
                MessageBox.Show(this, "You are not logged in. Pleas click Connect button.");
                return;
            }

            PlayBeepSound();
            // No upper limit is checked here; the page number is passed to the service as is.
            CurrentPage++;
            LoadCurrentPage();

        }

        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Community.LoggedIn)
            {
                MessageBox.Show(this, "You are not logged in. Pleas click Connect button.");
                return;
            }

            // The page index never goes below zero.
            if (CurrentPage == 0)
                return;

            PlayBeepSound();
            CurrentPage--;
            LoadCurrentPage();
        }

        private void PortRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            LoadComPortList();
        }

        /// <summary>
        /// The state is kept in settings and written to disk by the Save in Window_Closing.
        /// </summary>
        private void Window_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                Settings.SetMainWindowState(true);
            else
                Settings.SetMainWindowState(false);
        }

        private void ResetPunchClock_Click(object sender, RoutedEventArgs e)
        {
            ResetPunchClock();
        }

        /// <summary>
        /// Start continues from the elapsed time already counted.
        /// </summary>
        private void StartPunchClock()
        {
            PunchclockRunning = true;
            _punchClockStopwatch?.Start();
        }

        private void StopPunchClock()
        {
            PunchclockRunning = false;
            _punchClockStopwatch?.Stop();
        }

        /// <summary>
        /// Stopwatch.Reset also stops it, while PunchclockRunning stays true; StartPunchClock makes
        /// it count again.
        /// </summary>
        private void ResetPunchClock()
        {
            if (MessageBox.Show(this, "Reset Punch Clock?", "Reset", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _punchClockStopwatch?.Reset();
        }

        private void PausePunchClockButton_Click(object sender, RoutedEventArgs e)
        {
            this.StopPunchClock();
        }

        private void PunchClockStartButton_Click(object sender, RoutedEventArgs e)
        {
            this.StartPunchClock();
        }

        /// <summary>
        /// Starts an auto-tune on the bed board while the heater runs a made-up step with target 0.
        /// The dwell check is skipped while tuning is active, so the step, and then the run, end
        /// only after tuning finishes.
        /// </summary>
        private void AutoTuneButton_Click(object sender, RoutedEventArgs e)
        {
            if (ProcessRunning)
                return;

            if (BedController == null)
            {
                MessageBox.Show(this, "Bed controller not connected.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!Rail.IsOpen())
            {
                MessageBox.Show(this, "Not Connected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            PlayBeepSound();

            var autoTuneWindow = new AutoTuneWindow(null);
            autoTuneWindow.Owner = this;
            if (autoTuneWindow.ShowDialog() != true)
            {
                return;
            }

            _processStopwatch?.Restart();
            CurrentProcessState = ProcessState.STATE_RAMPING_DOWN;

            CurrentProcessQueue.Clear();
            // A target of "0" makes SendCurrentStep use its fixed hb and ramp instead of the 200
            // passed below.
            CurrentStep = new ProfileStep() { Dwell = "45", Step = "AutoTune", Ramp = "5", Temperature = "0" };
            ProcessRunning = true;

            this.SendCurrentStep(200);
            // Tuning starts after the heater step is sent, at the temperature chosen in the
            // dialog.
            BedController.StartAutoTune(autoTuneWindow.TargetTemperature);
        }

        private void PIDButton_Click(object sender, RoutedEventArgs e)
        {
            if (BedController == null)
            {
                MessageBox.Show(this, "Bed controller not connected.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var pidSettingsWindow = new PidSettingsWindow(BedController);
            pidSettingsWindow.Owner = this;
            pidSettingsWindow.ShowDialog();
        }
        /// <summary>
        /// Ends only the current step: the controller and bed stop, and the next tick dequeues the
        /// following step, so the run continues.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ProcessRunning || CurrentStep == null)
                return;
            Rail.Stop();
            BedController?.TurnOff();
            CurrentStep = null;
            CurrentStepTime = 0;
            UpdateCurrentStepProgressBar();
        }



        /// <summary>
        /// Tries one reconnect per tick when the board reports it is closed; failures are only
        /// logged, and the next tick tries again.
        /// </summary>
        private void ReworkTCWatchdog_Tick(object? sender, EventArgs e)
        {
            if (BedController == null)
                return;

            if (!BedController.IsOpen)
            {
                try
                {
                    Logger.Warn("ReworkTC connection lost. Attempting to reconnect...");
                    BedController.Reconnect();
                    Logger.Info("ReworkTC reconnected successfully");
                }
                catch (Exception ex)
                {
                    Logger.Error("ReworkTC reconnection failed: " + ex.Message);
                }
            }
        }

        #endregion

        /// <summary>
        /// Appends a step named after its position, with ramp 1.0, target 0 and dwell 60, then
        /// selects it and scrolls to it. A target of 0 fails validation until edited.
        /// </summary>
        private void AddStepButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            ProfileSteps.Add(new ProfileStep()
            {
                Step = $"Step {ProfileSteps.Count + 1}",
                Ramp = "1.0",
                Temperature = "0",
                Dwell = "60",
                BedTemperature = "",
                WaitForBed = false,
                Beep = false
            });
            ProfileDataGrid.SelectedIndex = ProfileSteps.Count - 1;
            ProfileDataGrid.ScrollIntoView(ProfileSteps[ProfileSteps.Count - 1]);
        }

        /// <summary>
        /// Inserts a 100 °C step before the selected row, or at the top when nothing is selected,
        /// then renumbers the default-named steps.
        /// </summary>
        private void InsertStepButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            int insertIndex = ProfileDataGrid.SelectedIndex;
            if (insertIndex < 0)
                insertIndex = 0;

            var newStep = new ProfileStep()
            {
                Step = $"Step {insertIndex + 1}",
                Ramp = "1.0",
                Temperature = "100",
                Dwell = "60",
                BedTemperature = "",
                WaitForBed = false,
                Beep = false
            };

            ProfileSteps.Insert(insertIndex, newStep);
            RenumberSteps();
            ProfileDataGrid.SelectedIndex = insertIndex;
            ProfileDataGrid.ScrollIntoView(newStep);
        }

        /// <summary>
        /// Removes the selected step after confirmation and selects the row now at that index, or
        /// the new last row; deleting the last of three steps selects the second.
        /// </summary>
        private void DeleteStepButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            int selectedIndex = ProfileDataGrid.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= ProfileSteps.Count)
            {
                MessageBox.Show(this, "Please select a step to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(this, $"Delete step '{ProfileSteps[selectedIndex].Step}'?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ProfileSteps.RemoveAt(selectedIndex);
                RenumberSteps();
                if (ProfileSteps.Count > 0)
                {
                    ProfileDataGrid.SelectedIndex = Math.Min(selectedIndex, ProfileSteps.Count - 1);
                }
            }
        }

        /// <summary>
        /// Swaps the selected step with the one above through the indexer, then keeps the moved
        /// step selected.
        /// </summary>
        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            int selectedIndex = ProfileDataGrid.SelectedIndex;
            if (selectedIndex <= 0)
                return;

            var step = ProfileSteps[selectedIndex];
            ProfileSteps[selectedIndex] = ProfileSteps[selectedIndex - 1];
            ProfileSteps[selectedIndex - 1] = step;
            RenumberSteps();
            ProfileDataGrid.SelectedIndex = selectedIndex - 1;
        }

        /// <summary>
        /// Swaps the selected step with the one below; the last row cannot move down.
        /// </summary>
        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            PlayBeepSound();
            int selectedIndex = ProfileDataGrid.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= ProfileSteps.Count - 1)
                return;

            var step = ProfileSteps[selectedIndex];
            ProfileSteps[selectedIndex] = ProfileSteps[selectedIndex + 1];
            ProfileSteps[selectedIndex + 1] = step;
            RenumberSteps();
            ProfileDataGrid.SelectedIndex = selectedIndex + 1;
        }

        /// <summary>
        /// Only names that begin with "Step " are renumbered, so custom names keep their text.
        /// "Step 1", "Reflow", "Step 5" becomes "Step 1", "Reflow", "Step 3".
        /// </summary>
        private void RenumberSteps()
        {
            for (int i = 0; i < ProfileSteps.Count; i++)
            {
                if (ProfileSteps[i].Step.StartsWith("Step "))
                {
                    ProfileSteps[i].Step = $"Step {i + 1}";
                }
            }
        }

        /// <summary>
        /// Enables the delete and move buttons from the selected index; insert stays enabled even
        /// with nothing selected.
        /// </summary>
        private void ProfileDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool hasSelection = ProfileDataGrid.SelectedIndex >= 0;
            bool canMoveUp = ProfileDataGrid.SelectedIndex > 0;
            bool canMoveDown = ProfileDataGrid.SelectedIndex >= 0 && ProfileDataGrid.SelectedIndex < ProfileSteps.Count - 1;

            DeleteStepButton.IsEnabled = hasSelection;
            InsertStepButton.IsEnabled = true;
            MoveUpButton.IsEnabled = canMoveUp;
            MoveDownButton.IsEnabled = canMoveDown;
        }

        /// <summary>
        /// Searches the community service with the box text; any error is reported as an invalid
        /// search phrase.
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Community.LoggedIn)
            {
                MessageBox.Show(this, "You are not logged in. Please click Connect.", "Connection required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PlayBeepSound();
            try
            {
                var profiles = Community.Search(ProfileSearchBox.Text);
                LoadSearchResults(profiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Invalid search phrase. " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Upload only shows an information message.
        /// </summary>
        private void UploadProfileButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, "Community profile upload is not available in this version.", "Not Implemented", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
