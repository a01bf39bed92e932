/*
 * Acts as the single coordinator of the device: Start builds the window, the discovery beacon, a
 * dispatcher thread and the hardware and software controllers, then blocks in the WinForms message
 * loop until an exit is requested. Requests from the remote menu call the public methods here,
 * which forward to the detection software, game, beamer, PIN or settings controller. Answers come
 * back through callbacks or relay methods that push to the remote menu. State shared across calls
 * is the beamer-on flag, the update flag read at shutdown, and the static SystemStatus that
 * readiness, errors and status queries read or write. Shutdown paths set Program.ExitCode before
 * Application.Exit.
 */
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml.Serialization;


namespace Daltabex
{
    internal class DaltabexCentralController
    {
        private static DaltabexCentralController _Instance;
        /// <summary>
        /// Created on first access; the constructor is private, so this property is the only way to
        /// get an instance, and creating it registers the ProcessExit cleanup.
        /// </summary>
        public static DaltabexCentralController Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new DaltabexCentralController();
                }
                return _Instance;
            }
        }

        private bool _DoUpdate = false;
        private bool _NeedUpdate = false;

        public string SystemLanguage = "en";


        /// <summary>
        /// Retries beamer power-on every 5000 ms until BeamerIsOn records a reply of 1; see
        /// BeamerCheck.
        /// </summary>
        private System.Timers.Timer _BeamerTimer = new System.Timers.Timer(5000);
        private bool _BeamerIsOn = false;


        private Form1 _UI;
        private DMXController _DMX;
        private BeamerController _Beamer;
        private DetectionSoftwareController _DetectionSoftware;
        private GameController _Game;
        private RemoteGuiController _Menu;
        private PINmanager _PinManager;
        private GameIdLookup _GameIdLookup;

        /// <summary>
        /// Dispatcher of the background thread started in Start; it is null until that thread runs,
        /// and Start waits for it before creating the controllers.
        /// </summary>
        public static System.Windows.Threading.Dispatcher MainThread;


        private GlobalGameSettingsContainer _GlobalGameSettings;
        private System.Timers.Timer _ShutdownWatchdog;

        /// <summary>
        /// Default audio output captured once in Start; VolumeSet and VolumeGet act on this device.
        /// </summary>
        CoreAudioDevice defaultPlaybackDevice;

        private DaltabexCentralController()
        {
            AppDomain.CurrentDomain.ProcessExit += OnApplicationClose;
        }

        /// <summary>
        /// Runs on ProcessExit; the null-conditional calls cover components that Start had not yet
        /// created, and the shutdown watchdog is disposed first so it stops firing during teardown.
        /// </summary>
        private void OnApplicationClose(object sender, EventArgs e)
        {
            _ShutdownWatchdog?.Dispose();
            _DMX?.Dispose();
            _DetectionSoftware?.Dispose();
            _Game?.Dispose();
            _Menu?.Dispose();
            _Beamer?.Dispose();
        }

        public void Start(List<string> args)
        {
            defaultPlaybackDevice = new CoreAudioController().DefaultPlaybackDevice as CoreAudioDevice;
            _UI = new Form1();

            UDPServerBeacon.Start();

            //Application.Run does not pump this dispatcher under Mono, so it gets a loop of its own, that starts with the window as on Windows.
            new Thread(() => { MainThread = Dispatcher.CurrentDispatcher; SpinWait.SpinUntil(() => _UI.IsHandleCreated); Dispatcher.Run(); }) { IsBackground = true }.Start();
            // Blocks until the dispatcher thread has stored its dispatcher, which it does before
            // waiting on the window handle, so this returns before the form is shown.
            SpinWait.SpinUntil(() => MainThread != null);

            APKTransferProvider.StartService();


            // Controllers are created only after MainThread is set, so any of them that marshals
            // work to it finds a dispatcher.
            _DMX = new DMXController();
            _Beamer = new BeamerController();
            _DetectionSoftware = new DetectionSoftwareController();
            _Game = new GameController();
            _Menu = new RemoteGuiController();
            _PinManager = new PINmanager();
            _GameIdLookup = new GameIdLookup();
            _GlobalGameSettings = new GlobalGameSettingsContainer();

            // Sends the first power-on with BeamerIsOn as callback; the timer below repeats it
            // until a reply of 1 arrives.
            _Beamer.PowerOn(BeamerIsOn);

            _BeamerTimer.Elapsed += BeamerCheck;
            _BeamerTimer.AutoReset = true;
            _BeamerTimer.Enabled = true;
            _BeamerTimer.Start();


            // The update flag comes only from this argument; it decides which exit code
            // RebootSystem and ShutdownSystem set.
            if (args.Contains("UpdateNeeded"))
            {
                _NeedUpdate = true;
                _DoUpdate = true;
            }

            // Blocks until one of the shutdown methods calls Application.Exit; Start returns only
            // then.
            Application.Run(_UI);
        }

        /// <summary>
        /// Any reply other than 1 leaves the flag false, so BeamerCheck keeps resending power-on
        /// every 5 s; once set, the flag is never cleared.
        /// </summary>
        public void BeamerIsOn(byte response)
        {
            if (response == 1)
            {
                _BeamerIsOn = true;
            }
        }

        /// <summary>
        /// Runs on a timer thread. Once the flag is set the timer stops, so a beamer switched off
        /// later is not powered on again by this loop.
        /// </summary>
        private void BeamerCheck(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (_BeamerIsOn)
            {
                _BeamerTimer.Stop();
            }
            else
            {
                _Beamer.PowerOn(BeamerIsOn);
            }
        }

        /// <summary>
        /// Tells the remote menu, then exits with FORCE_UPDATE whatever the update flag holds.
        /// </summary>
        public void SystemFilesAreMissing()
        {
            DistributeMessage("Key system files are missing, the daltabex will attempt to repair and reboot. Please connect the daltabex to internet.");
            HardForceUpdate();
        }



        /// <summary>
        /// Only errors reach the remote menu and set SystemStatus to 2; warnings get a prefix and,
        /// like info, stay in the local log. Other values are ignored.
        /// </summary>
        public void LogIssue(string msg, MessageType type)
        {
            switch (type)
            {
                case MessageType.Error:
                    DistributeMessage(msg);
                    _UI.Log(msg);
                    SystemStatus = 2;
                    break;
                case MessageType.Warning:
                    _UI.Log("Warning: " + msg);
                    break;
                case MessageType.Info:
                    _UI.Log(msg);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Shared status: 0 not ready, 1 ready, 2 after an error in LogIssue. It is static, so it
        /// belongs to the process rather than the instance.
        /// </summary>
        private static byte SystemStatus = 0;
        /// <summary>
        /// Sends only on a change between 0 and 1, so repeated reports of the same state are not
        /// resent. Leaving 2 sets the new value without sending anything.
        /// </summary>
        private void SetSystemReadyStatus(bool stat)
        {
                if(stat)
                {
                    if(SystemStatus == 0){
                        _Menu.SendSystemStatus(true);
                    }
                    SystemStatus = 1;
                }else if(!stat)
                {
                    if (SystemStatus == 1)
                    {
                        _Menu.SendSystemStatus(false);
                    }
                    SystemStatus = 0;
                }
        }
        #region Commands

        internal void DetectionSoftwareReady(bool stat)
        {
            SetSystemReadyStatus(stat);
        }

        public void DistributeMessage(string msg)
        {
            _Menu?.SendMessage(msg);
        }

        public void StartDmxPreset(Presets set)
        {
            _DMX.StartPreset(set);
        }

        /// <summary>
        /// Includes every non-loopback interface, whether up or down; an interface without a
        /// hardware address yields an empty string.
        /// </summary>
        private List<string> GetMacAdressesOfDevice()
        {
            List<string> macs = new List<string>(from nic in NetworkInterface.GetAllNetworkInterfaces()
                                                 where nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                                 select nic.GetPhysicalAddress().ToString());
            return macs;
        }

        #region DetectionSoftware

        public void SendSettings(byte filter, byte maxSize)
        {
            _Menu.SendSettings(filter, maxSize);
        }

        public void SendPlayArea(List<Vector2> corners)
        {
            _Menu.SendPlayArea(corners);
        }

        public void SendCallibrated()
        {
            _Menu.SendCallibrated();
        }

        public void SendOffset(short offset)
        {
            _Menu.SendOffset(offset);
        }

        public void SendDistance(byte dist)
        {
            _Menu.SendDistance(dist);
        }


        /// <summary>
        /// Forwards the detection software's state byte unchanged to the remote menu.
        /// </summary>
        public void RecieveDetectSoftState(byte state)
        {
            _Menu.SendDetectSoftState(state);
        }

        #endregion


        /// <summary>
        /// The boot is logged even when the path is null; a null path then does nothing more.
        /// </summary>
        public void BootGame(string absolutePath)
        {
            LogIssue("Booting game: " + absolutePath, MessageType.Info);
            if (absolutePath != null)
            {
                _Game.RunGame(absolutePath);
            }
        }

        public void BootGameSpecial(string absolutePath)
        {
            LogIssue("Booting game: " + absolutePath, MessageType.Info);
            if (absolutePath != null)
            {
                _Game.RunGameWithDirectPath(absolutePath);
            }
        }


        public void ResetDepth()
        {
            _DetectionSoftware.ResetDepth();
        }

        public void GetPlayAreaCorners()
        {
            _DetectionSoftware.GetPlayCorners();
        }

        public void SetSettings(byte filter, byte minSize)
        {
            _DetectionSoftware.SetSettings(filter, minSize);
        }

        public void GetSettings()
        {
            _DetectionSoftware.GetSettings();
        }

        public void Callibrate(List<Vector2> corners)
        {
            _DetectionSoftware.Callibratie(corners);
        }

        /// <summary>
        /// Runs the fixed relative path Games/DebugTool through the same RunGame call that BootGame
        /// uses.
        /// </summary>
        public void BootDetectionFeedback()
        {
            _Game.RunGame("Games/DebugTool");
        }

        public void GetPINs()
        {
            _Menu.SendPINs(_PinManager.GetPINs());
        }

        /// <summary>
        /// Each PIN change is followed by sending the whole updated list, so the menu shows the
        /// result of the change.
        /// </summary>
        public void ClearUserPINs()
        {
            _PinManager.ClearUserPINs();
            _Menu.SendPINs(_PinManager.GetPINs());
        }

        public void RemovePIN(short pin)
        {
            _PinManager.RemovePIN(pin);
            _Menu.SendPINs(_PinManager.GetPINs());
        }

        public void AddPIN(short pin)
        {
            _PinManager.AddPIN(pin);
            _Menu.SendPINs(_PinManager.GetPINs());
        }


        public void StopGame()
        {
            _Game.CloseGame();
        }

        public void GetGames()
        {
            _Menu.SendMenuStructure(_GameIdLookup.GenerateMenuStructureData());
        }

        /// <summary>
        /// Status 0 sends nothing, so a menu asking before readiness gets no reply until
        /// SetSystemReadyStatus reports the change.
        /// </summary>
        public void GetSystemStatus()
        {
            if(SystemStatus == 1)
            {
                _Menu.SendSystemStatus(true);
            }else if(SystemStatus == 2)
            {
                _Menu.SendSystemStatus(false);
            }
        }

        public void PlayAreaCallibrationStatus(byte AreaIsCallibrated)
        {
            _Menu.PlayAreaCallibrationStatus(AreaIsCallibrated);
        }

        public void GetPlayAreaStatus()
        {
            _DetectionSoftware.GetPlayAreaStatus();
        }

        public void GetDetectionDistance()
        {
            _DetectionSoftware.GetDistance();
        }

        public void SetDetectionDistance(short distance)
        {
            _DetectionSoftware.SetDistance(distance);
        }

        public void GetDetectionOffset()
        {
            _DetectionSoftware.GetOffset();
        }

        public void SetDetectionOffset(short offset)
        {
            _DetectionSoftware.SetOffset(offset);
        }

        /// <summary>
        /// Kept for later reads and forwarded at once to the game controller.
        /// </summary>
        internal void SetLanguage(string code)
        {
            SystemLanguage = code;
            _Game.SendLanguage(code);
        }

        public void SetGameSettings(string pathToGame, string settings)
        {
            _GlobalGameSettings.SetSettings(pathToGame, settings);
        }

        public void GetGameSettings(string pathToGame)
        {
            _Menu.SendGameSettings(_GlobalGameSettings.GetGameSettings(pathToGame));
        }

        /// <summary>
        /// Compares the file text exactly with the decimal form of version: 42 matches only a file
        /// holding 42, so extra whitespace or a trailing newline reports a mismatch. A missing file
        /// throws FileNotFoundException.
        /// </summary>
        public void CheckVersionOfApp(int version)
        {
            string lastBuild = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BuildVersionAPP.txt"));

            _Menu.SendVersionCheckResult(lastBuild.Equals(version.ToString()));
        }


        #region Beamer
        public void BeamerKeystone(bool up)
        {
            if (up)
                _Beamer.KeyStoneUp(BeamerCommandComplete);
            else
                _Beamer.KeyStoneDown(BeamerCommandComplete);
        }

        public void BeamerFocus(bool up)
        {
            if (up)
                _Beamer.FocusIn(BeamerCommandComplete);
            else
                _Beamer.FocusOut(BeamerCommandComplete);
        }

        public void BeamerZoom(bool zoomIn)
        {
            if (zoomIn)
                _Beamer.ZoomIn(BeamerCommandComplete);
            else
                _Beamer.ZoomOut(BeamerCommandComplete);
        }

        public void VolumeSet(byte volume)
        {
            defaultPlaybackDevice.Volume = volume;
        }

        /// <summary>
        /// Convert.ToByte rounds the device volume to the nearest whole number, e.g. 42.6 to 43,
        /// with halves going to the even neighbour.
        /// </summary>
        public void VolumeGet()
        {
            _Menu.SendVolume(Convert.ToByte(defaultPlaybackDevice.Volume));
        }

        public void BeamerPower(bool on)
        {
            if (on)
                _Beamer.PowerOn(BeamerCommandComplete);
            else
                _Beamer.PowerOff(BeamerCommandComplete);
        }

        public void SetBeamerInput(bool isHDMI1)
        {
            if (isHDMI1)
                _Beamer.SetInputHDMI1(BeamerCommandComplete);
            else
                _Beamer.SetInputHDMI2(BeamerCommandComplete);
        }

        /// <summary>
        /// Feedback is sent for every outcome; 0xFF adds an error message and 0x02 a not-supported
        /// message, while other codes add nothing.
        /// </summary>
        public void BeamerCommandComplete(byte succes)
        {
            _Menu.SendBeamerCommandFeedback();
            if(succes == 0xFF)
            {
                _Menu.SendMessage("ERROR: failed To controll beamer.");
            }
            if (succes == 0x02)
            {
                _Menu.SendMessage("Not supported in this setup");
            }
        }

        public void BeamerPowerStatus()
        {
            _Beamer.PowerQuery(BeamerQueryComplete);
        }

        /// <summary>
        /// A failed query (0xFF) is only logged as a warning, and the menu gets no status reply.
        /// </summary>
        public void BeamerQueryComplete(byte feedback)
        {
            if (feedback == 0xFF)
            {
                LogIssue("failed to get beamer status.", MessageType.Warning);
            }
            else
            {
                _Menu.SendBeamerPowerStatus(feedback);
            }

        }
        #endregion


        /// <summary>
        /// Only the update path shuts the beamer module down; either way the exit code is set
        /// before Application.Exit ends the message loop in Start.
        /// </summary>
        public void RebootSystem()
        {
            if(_DoUpdate)
            {
                _Beamer.ShutDownBeamerModule();
                Program.ExitCode = ExitCode.UPDATE_REBOOT;
            }
            else
            {
                Program.ExitCode = ExitCode.REBOOT;
            }
            Application.Exit();
        }

        /// <summary>
        /// The watchdog ends the application after 20 s if the beamer never answers the power-off;
        /// the callback ignores its result byte, so any answer leads to exit.
        /// </summary>
        public void ShutdownSystem()
        {
            if(_DoUpdate)
            {
                Program.ExitCode = ExitCode.UPDATE_SHUTDOWN;
            }
            else
            {
                Program.ExitCode = ExitCode.SHUTDOWN;
            }
            
            _ShutdownWatchdog = new System.Timers.Timer(20 * 1000);
            _ShutdownWatchdog.Elapsed += HardShutdownSystem;
            _ShutdownWatchdog.Start();
            if(_Beamer != null)
            {
                _Beamer.PowerOff((byte b) =>
                {
                    _Beamer.ShutDownBeamerModule();
                    Application.Exit();
                });
            }
            else
            {
                Application.Exit();
            }

        }

        /// <summary>
        /// Fallback for ShutdownSystem; it keeps the exit code already set there.
        /// </summary>
        private void HardShutdownSystem(Object source, System.Timers.ElapsedEventArgs e)
        {
            _Beamer?.ShutDownBeamerModule();
            Application.Exit();
        }

        /// <summary>
        /// Independent of the update flag; the beamer module is shut down before exit.
        /// </summary>
        public void HardForceUpdate()
        {
            _Beamer?.ShutDownBeamerModule();

            Program.ExitCode = ExitCode.FORCE_UPDATE;
            Application.Exit();
        }

        public void GetMacForCoupling()
        {
            _Menu.SendMac(GetMacAdressesOfDevice());
        }

        internal void SetHalfSize(byte v)
        {
            _DetectionSoftware.SendHalfSize(v);
        }

        public void GetDetectSoftState()
        {
            _DetectionSoftware.GetDetectSoftState();
        }

        public void SetDetectSoftState(byte state)
        {
            _DetectionSoftware.SetDetectSoftState(state);
        }
        /// <summary>
        /// Encoding.ASCII turns any byte above 0x7F into '?', so only 7-bit text survives.
        /// </summary>
        public static string GetString(byte[] bytes)
        {
            // Converts byte array to string 
            return new string(Encoding.ASCII.GetChars(bytes));
        }
        #endregion

        /// <summary>
        /// Maps a menu id back to a game path through the same lookup that built the menu structure
        /// in GetGames.
        /// </summary>
        public string GetPathFromData(short data)
        {
            return _GameIdLookup.GetPathFromStructureData(data);
        }
    }
}
