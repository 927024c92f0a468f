/*
 * Connects a WPF main window to a measuring device over a serial port and polls it on timers. The
 * replies are decoded into configuration, measurement and waveform documents and shown as a
 * Fresnel phasor diagram, a waveform chart and a PDF report. Incoming bytes raise the SerialPort
 * DataReceived event, where CommandReceived splits them into frames by a two-byte key and a fixed
 * length per key, and CommandHandlers then routes each frame to the CFG, A01, F0x or AJx handler.
 * serialSends_Tick sends a queued PRG frame and then the CFG, A01 and F0x requests every three
 * seconds, and active_Tick drops the connected status when a five-second window passes without a
 * complete frame. The flags MustUpdateConfig, MustConfirmConfig, MustConfirmSerial and
 * MustProgramDevice pass a user action on to the next timer tick or the next received frame, and
 * every document is saved and reloaded as JSON through JavaScriptSerializer.
 */
using FenroTec.Documents;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using Microsoft.Win32;
using PdfSharp.Drawing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Xceed.Wpf.Toolkit;
using LiveCharts.Geared;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using System.Windows.Media;
using System.Windows.Controls;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Color = System.Windows.Media.Color;
using WindowState = System.Windows.WindowState;
using VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment;

namespace FenroTec.ViewModels
{
    /// <summary>
    /// The single view model behind the main window. Most properties are plain auto-properties that
    /// raise nothing on their own, so every change made here is followed by an explicit
    /// OnPropertyChanged call from ViewModelBase with the property name as a string; renaming a
    /// property means updating those strings too.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// ConnexionColor holds one of these two image paths. CommandReceived and LoadContext
        /// compare ConnexionColor with Color_on to decide whether the link is currently live.
        /// </summary>
        public static readonly string Color_on = "/Resources/vert.png";
        public static readonly string Color_off = "/Resources/rouge.png";

        /// <summary>
        /// Each extension and filter pair below is passed to LoadFileDialog or SaveFileDialog. A
        /// filter string alternates label and pattern separated by '|', so each one offers the
        /// typed files plus an all-files fallback.
        /// </summary>
        private static readonly String PngExtension = ".png";
        private static readonly String PngFilter = "Fichiers image (*.png)|*.png|Tous les fichiers(*.*)|*";

        private static readonly String PdfExtension = ".pdf";
        private static readonly String PdfFilter = "Fichiers pdf (*.pdf)|*.pdf|Tous les fichiers(*.*)|*";


        private static readonly String ContextExtension = ".vbp";
        private static readonly String ContextFilter = "Fichiers d'enregistrement (*.vbp)|*.vbp|Tous les fichiers(*.*)|*";

        private static readonly String ContactExtension = ".ctc";
        private static readonly String ContactFilter = "Fichiers de contact (*.ctc)|*.ctc|Tous les fichiers(*.*)|*";

        private static readonly String FresnelExtension = ".frn";
        private static readonly String FresnelFilter = "Fichiers d'affichage (*.frn)|*.frn|Tous les fichiers(*.*)|*";

        private static readonly String RapportExtension = ".rpt";
        private static readonly String RapportFilter = "Fichiers de rapport (*.rpt)|*.rpt|Tous les fichiers(*.*)|*";

        private static readonly String ConfigExtension = ".cfg";
        private static readonly String ConfigFilter = "Fichiers de configuration (*.cfg)|*.cfg|Tous les fichiers(*.*)|*";

        /// <summary>
        /// Shared by Connexion, CommandAJ and CommandAJxReceived. Whichever window was assigned
        /// here last is the one that an AJx reply or a finally block closes.
        /// </summary>
        private LoadingWindow LoadingWindow;

        /// <summary>
        /// When true, the next valid CFG reply overwrites the form's ConfigDoc and clears the flag.
        /// Later polls therefore do not overwrite the values the user is editing.
        /// </summary>
        private bool MustUpdateConfig;
        /// <summary>
        /// Set by serialSends_Tick after it sends a PRG frame. The next valid CFG reply compares
        /// the reread configuration with OldConf and reports success or failure once.
        /// </summary>
        private bool MustConfirmConfig;
        /// <summary>
        /// Set by CommandNSE. The next valid CFG reply compares the serial number it read with
        /// NewSerialNumber and reports the result once.
        /// </summary>
        private bool MustConfirmSerial;

        private ICommand _commandCFG;
        private ICommand _commandPRG;
        private ICommand _configLoad;
        private ICommand _configSave;

        /// <summary>
        /// Snapshot of the form taken by CommandPRG. serialSends_Tick builds the PRG frame from it,
        /// and CommandCFGReceived later compares the reread configuration with it, so it must stay
        /// unchanged between those two steps.
        /// </summary>
        private ConfigDoc OldConf;

        /// <summary>
        /// Each command is created on first read and cached in its backing field, so every binding
        /// gets the same instance. The can-execute predicate always returns true, so enabling and
        /// disabling is left to the view.
        /// </summary>
        public ICommand ClickCommandCFG
        {
            get
            {
                if (_commandCFG == null)
                {
                    _commandCFG = new RelayCommand(param => this.CommandCFG(param), param => true);
                }
                return _commandCFG;
            }
        }

        public ICommand ClickCommandPRG
        {
            get
            {
                if (_commandPRG == null)
                {
                    _commandPRG = new RelayCommand(param => this.CommandPRG(param), param => true);
                }
                return _commandPRG;
            }
        }

        /// <summary>
        /// Loading a file only replaces the form's ConfigDoc. The values reach the device only when
        /// the user then runs ClickCommandPRG.
        /// </summary>
        public ICommand ClickConfigLoad
        {
            get
            {
                if (_configLoad == null)
                {
                    _configLoad = new RelayCommand(param => this.LoadFileDialog(param, ConfigExtension, ConfigFilter, this.LoadConfigLayout), param => true);
                }
                return _configLoad;
            }
        }

        public ICommand ClickConfigSave
        {   
            get
            {
                if (_configSave == null)
                {
                    // The lambda reads ConfigDoc.Serie each time the command runs, so the
                    // suggested file name follows the serial number currently in the form.
                    _configSave = new RelayCommand(param => this.SaveFileDialog(param, ConfigExtension, ConfigFilter, this.SaveConfigLayout, ConfigDoc.Serie), param => true);
                }
                return _configSave;
            }
        }

        /// <summary>
        /// The editable form, bound to the view. A CFG reply refills it only while MustUpdateConfig
        /// is set, and CommandPRG copies it into OldConf and then clears it.
        /// </summary>
        public ConfigDoc ConfigDoc { get; set; }

        public SaisieDoc SaisieDoc { get; set; }

        /// <summary>
        /// Overwritten by every valid CFG reply, unlike ConfigDoc. It is the configuration passed
        /// to each LoadFromA01 call, so decoding a measurement frame never depends on unsent edits
        /// in the form.
        /// </summary>
        public ConfigDoc LastReadConf { get; set; }

        /// <summary>
        /// Keyed by the code stored in ConfigDoc.Branchement. BuildFirstPage indexes this
        /// dictionary directly, so the code must be one of the keys added in InitAppareil or a
        /// KeyNotFoundException is thrown.
        /// </summary>
        public Dictionary<string, string> Branchements { get; set; }

        public Dictionary<string, string> TTSecDict { get; set; }

        /// <summary>
        /// BuildFirstPage looks up both TISec and TISecI4 here, so both codes must be keys of this
        /// dictionary.
        /// </summary>
        public Dictionary<string, string> TISecDict { get; set; }

        /// <summary>
        /// Set by CommandPRG and cleared by serialSends_Tick only after the PRG frame was sent.
        /// </summary>
        private bool MustProgramDevice;

        /// <summary>
        /// Resets every configuration document and flag. MustUpdateConfig starts as true so that
        /// the first valid CFG reply after start-up fills the form. Each dictionary begins with an
        /// empty key so that an unset field maps to an empty label.
        /// </summary>
        public void InitAppareil()
        {
            ConfigDoc = new ConfigDoc();
            SaisieDoc = new SaisieDoc();
            LastReadConf = new ConfigDoc();
            OldConf = new ConfigDoc();
            MustUpdateConfig = true;
            MustConfirmConfig = false;
            MustConfirmSerial = false;

            Branchements = new Dictionary<string, string>();
            Branchements.Add("", "");
            Branchements.Add("1", "Branchement 3U-3I");
            Branchements.Add("2", "Branchement 3U-2I");

            TTSecDict = new Dictionary<string, string>();
            TTSecDict.Add("", "");
            TTSecDict.Add("100", "100 V");
            TTSecDict.Add("110", "110 V");
            TTSecDict.Add("127", "127 V");
            TTSecDict.Add("230", "230 V");
            TTSecDict.Add("300", "300 V");

            TISecDict = new Dictionary<string, string>();
            TISecDict.Add("", "");
            // TI codes are not amperages: code "1" is labelled 5 A and code "2" is labelled 1 V.
            TISecDict.Add("1", "5 A");
            TISecDict.Add("2", "1 V");
        }

        /// <summary>
        /// Sends the CFG request and waits 200 ms before returning, which spaces it from the next
        /// request that serialSends_Tick sends. A send error is swallowed so the polling sequence
        /// continues. The reply is handled later by CommandReceived, not here.
        /// </summary>
        private async Task CommandCFG(object param)
        {
            try
            {
                await ComVBP.SendSimpleCommandAsync(SerialPort, SimpleFrameType.CFG);
                await Task.Delay(200);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Validates the form and queues programming. The PRG frame itself is sent by the next
        /// serialSends_Tick from OldConf. int.Parse throws on empty or non-numeric fields, and the
        /// catch then drops the request with an error message.
        /// </summary>
        private async Task CommandPRG(object param)
        {
            try
            {
                // With the TT fields hidden, both sides are forced to 100. The ratio check then
                // passes and the device gets a 1:1 ratio, which CommandCFGReceived reads back as
                // "TT hidden".
                if (!ShowTT)
                {
                    ConfigDoc.TTPrim = "100";
                    ConfigDoc.TTSec = "100";                  
                }

                // The primary must not be lower than the secondary. Example: 20000 over 100
                // passes, 100 over 110 is rejected, and equal values pass.
                if (int.Parse(ConfigDoc.TTPrim) < int.Parse(ConfigDoc.TTSec))
                {
                    MessageBox.Show("Le rapport de transformation doit etre supérieur à 1", "Valeur incorrecte", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The phase primary and the I4 primary must both be at least 5; exactly 5 is
                // accepted.
                if (int.Parse(ConfigDoc.TIPrim) < 5 || int.Parse(ConfigDoc.TIPrimI4) < 5)
                {
                    MessageBox.Show("La valeur du courant primaire doit etre supérieur à 5", "Valeur incorrecte", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The form is copied before Clear so that OldConf keeps the values to send. The
                // cleared form is refilled by the CFG reply that follows the PRG, because
                // serialSends_Tick sets MustUpdateConfig after sending.
                ConfigDoc.CopyInto(OldConf);
                ConfigDoc.Clear();
                OnPropertyChanged("ConfigDoc");
                MustProgramDevice = true;            
            }
            catch (Exception)
            {
                MessageBox.Show("Les valeurs des transformateurs doivent être des nombres entiers", "Valeur incorrecte", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ReadAllText is outside the try, so only deserialization errors reach the message box
        /// here; file access errors propagate to the command that called this method.
        /// </summary>
        private void LoadConfigLayout(String fileName)
        {
            string data = File.ReadAllText(fileName);
            var ser = new JavaScriptSerializer();
            try
            {
                // A new ConfigDoc instance replaces the old one rather than filling it, so OldConf
                // and LastReadConf keep their own separate objects.
                ConfigDoc = ser.Deserialize<ConfigDoc>(data);
                OnPropertyChanged("ConfigDoc");
            }
            catch (Exception e)
            {
                MessageBox.Show("Erreur de chargement du fichier " + fileName + " : \n\n " + e.Message);
            }
        }

        private void SaveConfigLayout(String fileName)
        {
            var ser = new JavaScriptSerializer();
            File.WriteAllText(fileName, ser.Serialize(ConfigDoc));
        }

        /// <summary>
        /// Runs on the serial port's event thread, called through CommandReceived with the whole
        /// receive buffer. Only the first 119 bytes, the CFG length in CommandLengths, are turned
        /// into text using the system default encoding; the rest of the buffer may still hold bytes
        /// from a longer earlier frame.
        /// </summary>
        private void CommandCFGReceived(byte[] buffer)
        {
            string frame = Encoding.Default.GetString(buffer, 0, 119);

            // Check frame
            if (!ComVBP.IsFrameValid(frame))
            {
                // An invalid frame is dropped without clearing any flag, so a pending update or
                // confirmation waits for the next valid CFG reply.
                return;
            }

            // Update config pour le marquage avant envoi PRG 
            LastReadConf.LoadFromCFG(frame);

            // Update config
            if (MustUpdateConfig)
            {
                ConfigDoc.LoadFromCFG(frame);
                OnPropertyChanged("ConfigDoc");
                MustUpdateConfig = false;
                // TT is shown when either side differs from 100. 100/100 is the value CommandPRG
                // writes while TT is hidden, so that value reads back as hidden. Example:
                // 20000/100 shows the TT fields and 100/100 hides them.
                if (ConfigDoc.TTPrim != "100" || ConfigDoc.TTSec != "100")
                {
                    ShowTT = true;
                    
                }
                else
                {
                    ShowTT = false;
                }
                OnPropertyChanged("ShowTT");
            }

            if (MustConfirmConfig)
            {
                MustConfirmConfig = false;
                string message = "La configuration a bien été effectuée";
                string caption = "Information";
                MessageBoxImage icon = MessageBoxImage.Information;
                // The check runs after the form update above. After a PRG, MustUpdateConfig was
                // set too, so ConfigDoc now holds what the device reports, and any field that
                // differs from the programmed snapshot is reported as a failure.
                if (!ConfigDoc.IsTheSame(OldConf))
                {
                    message = "La configuration a échouée";
                    caption = "Erreur";
                    icon = MessageBoxImage.Error;
                }
                // The box is shown on a new thread so that this serial event handler does not wait
                // for the user to close it, and frame reading continues meanwhile.
                new Thread(() =>
                {
                    MessageBox.Show(message, caption, MessageBoxButton.OK, icon, MessageBoxResult.Yes);
                }).Start();
            }

            if (MustConfirmSerial)
            {
                MustConfirmSerial = false;
                string message = "Le numéro de série a bien été modifié";
                string caption = "Information";
                MessageBoxImage icon = MessageBoxImage.Information;
                // ConfigDoc was refreshed from this same frame just above, because CommandNSE set
                // MustUpdateConfig as well, so the comparison sees the serial number the device
                // now reports.
                if (ConfigDoc.Serie != NewSerialNumber)
                {
                    message = "La modification du numéro de série a échoué";
                    caption = "Erreur";
                    icon = MessageBoxImage.Error;
                }
                new Thread(() =>
                {
                    MessageBox.Show(message, caption, MessageBoxButton.OK, icon, MessageBoxResult.Yes);
                }).Start();
            }
        }

        public AjustageDoc AjustageDoc { get; set; }

        private ICommand _commandAJ;

        private ICommand _commandNSE;

        public ICommand ClickCommandAJ
        {
            get
            {
                if (_commandAJ == null)
                {
                    _commandAJ = new RelayCommand(param => this.CommandAJ(param), param => true);
                }
                return _commandAJ;
            }
        }

        public ICommand ClickCommandNSE
        {
            get
            {
                if (_commandNSE == null)
                {
                    _commandNSE = new RelayCommand(param => this.CommandNSE(param), param => true);
                }
                return _commandNSE;
            }
        }

        /// <summary>
        /// Bound to the serial-number input. CommandNSE sends it, and CommandCFGReceived compares
        /// the reread serial number with it.
        /// </summary>
        public String NewSerialNumber { get; set; }

        /// <summary>
        /// Marks every calibration result as undefined and clears the new serial number, so the
        /// view starts with no stale values.
        /// </summary>
        public void InitCalibration()
        {
            AjustageDoc = new AjustageDoc();
            AjustageDoc.SetUndefined();
            OnPropertyChanged("AjustageDoc");
            NewSerialNumber = String.Empty;
            OnPropertyChanged("NewSerialNumber");
        }

        /// <summary>
        /// param selects the calibration input: "1" prompts for clamp-based 1 V inputs and any
        /// other value prompts for 5 A. The same value is appended to the command, so "1" sends
        /// AJ1. Errors are swallowed, and the finally block always closes the loading window.
        /// </summary>
        private async void CommandAJ(object param)
        {
            try
            {

                string calibrationMsg = "5Aac";
                if (param.ToString() == "1")
                {
                    calibrationMsg = "1 Vac par pinces ampèremétriques étalon";
                }
                MessageBoxResult result = MessageBox.Show("Confirmez l'ajustage des entrées avec les réglages suivants :\n" +
                    "- entrées I = " + calibrationMsg + "\n- entrées V= 230 Vac\n- déphasage entre V et I de 0°\n- fréquence de 50 Hz",
                    "Vérification de branchement", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                //adding the loading window
                LoadingWindow = new LoadingWindow("Calibration en cours");
                // The window is created before the answer is checked, so the finally block has a
                // window to close even when the user answers No and the method returns early.
                LoadingWindow.Owner = MainWindow;
                if (result == MessageBoxResult.No)
                {
                    return;
                }
                // Earlier results are cleared so that the view shows undefined values until
                // CommandAJxReceived loads the new ones.
                AjustageDoc.SetUndefined();
                OnPropertyChanged("AjustageDoc");
                //showing the loading window
                LoadingWindow.Show();
                // Waits one second with the window shown before sending, and ten seconds after
                // sending. The finally block then closes the window even if no AJx reply arrived
                // to close it first.
                await Task.Delay(1000);
                await ComVBP.SendCommandAsync(SerialPort, "AJ" + param.ToString(), " ");
                await Task.Delay(10000);
            }
            catch (Exception)
            {
            }
            finally
            {
                //closing the loading window
                LoadingWindow.Close();
            }
        }

        /// <summary>
        /// Both flags are set before sending, so the next valid CFG reply refills the form and
        /// confirms the change. A fresh ConfigDoc carries only the new serial number into
        /// SaveToNSE, and the form's own ConfigDoc is not changed here.
        /// </summary>
        private async Task CommandNSE(object param)
        {
            try
            {
                MustUpdateConfig = true;
                MustConfirmSerial = true;

                ConfigDoc config = new ConfigDoc();
                config.Serie = NewSerialNumber;

                await ComVBP.SendCommandAsync(SerialPort, "NSE", config.SaveToNSE());
                // Moves the tab control to its second tab once the request has been sent.
                Tabs.SelectedIndex = 1;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the serial event thread. The 14-byte AJx frame goes straight to LoadFromAJ15,
        /// and because the loading window is a WPF object, closing it is sent to the UI dispatcher
        /// with a blocking Invoke.
        /// </summary>
        private void CommandAJxReceived(byte[] buffer)
        {
            AjustageDoc.LoadFromAJ15(buffer);
            OnPropertyChanged("AjustageDoc");
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.LoadingWindow.Close();
            });
        }

        /// <summary>
        /// Holds 0 or 180 for each of the three current phases. UpdateFresnel adds it to the
        /// current arrows, CommandA01Received passes it to LoadFromA01, and a value of 180 negates
        /// that current's plotted waveform in CommandF0xReceived.
        /// </summary>
        private int[] FresnelCurrentInv;

        /// <summary>
        /// Holds 1 or 0 for each arrow. UpdateFresnel multiplies it into the arrow length, so a
        /// hidden arrow keeps its slot but gets length 0.
        /// </summary>
        private int[] FresnelActiveArrow;

        /// <summary>
        /// Degrees added to every arrow angle before PolarToCartesian. With 90 an angle of 0 points
        /// to the right; with 0 it points up.
        /// </summary>
        private int FresnelOffset;

        /// <summary>
        /// A ring of 300 measurement slots that CommandA01Received fills while an average is
        /// running. Each frame goes into slot frame count mod 300.
        /// </summary>
        private MesuresDoc[] ArrayMesures;

        public ObservableCollection<int> FresnelX { get; set; }

        public ObservableCollection<int> FresnelY { get; set; }

        public ObservableCollection<int> FresnelXTexts { get; set; }

        public ObservableCollection<int> FresnelYTexts { get; set; }

        public ObservableCollection<string> FresnelArrows { get; set; }

        public ObservableCollection<string> FresnelColors { get; set; }

        public ObservableCollection<string> FresnelDegree { get; set; }

        public ObservableCollection<ColorItem> AvailableColors { get; set; }

        public ParamFresnelDoc ParamFresnel { get; set; }

        public MesuresDoc MesuresDoc { get; set; }

        public MesuresDoc AvgMesuresDoc { get; set; }

        /// <summary>
        /// Labels for the diagram scale, rewritten by every UpdateFresnel call.
        /// </summary>
        public string VMaxText { get; set; }

        public string IMaxText { get; set; }

        /// <summary>
        /// Set from each CFG reply while MustUpdateConfig is true, and read by CommandPRG to decide
        /// whether the TT fields count.
        /// </summary>
        public bool ShowTT { get; set; }

        private ICommand _refreshFresnel;

        public ICommand ClickRefreshFresnel
        {
            get
            {
                if (_refreshFresnel == null)
                {
                    _refreshFresnel = new RelayCommand(param => this.RefreshFresnelAndGraph(param), param => true);
                }
                return _refreshFresnel;
            }
        }

        private ICommand _showGraphParam;

        public ICommand ClickShowGraphParam
        {
            get
            {
                if (_showGraphParam == null)
                {
                    _showGraphParam = new RelayCommand(param => this.ShowGraphParam(param), param => true);
                }
                return _showGraphParam;
            }
        }

        /// <summary>
        /// Created once in InitDiagramme and reused; ShowGraphParam only hides it and shows it
        /// again.
        /// </summary>
        public GraphParamWindow GraphParam;

        public AvgResultWindow AvgResult;

        private ICommand _displayAverage;

        public ICommand ClickDisplayAverage
        {
            get
            {
                if (_displayAverage == null)
                {
                    _displayAverage = new RelayCommand(param => this.DisplayAverage(param), param => true);
                }
                return _displayAverage;
            }
        }

        private ICommand _fresnelScreenshot;

        public ICommand ClickFresnelScreenshot
        {
            get
            {
                if (_fresnelScreenshot == null)
                {
                    _fresnelScreenshot = new RelayCommand(param => this.SaveFileDialog(param, PngExtension, PngFilter, this.ExportDiagrammePng, ""), param => true);
                }
                return _fresnelScreenshot;
            }
        }

        private ICommand _fresnelLoad;

        public ICommand ClickFresnelLoad
        {
            get
            {
                if (_fresnelLoad == null)
                {
                    _fresnelLoad = new RelayCommand(param => this.LoadFileDialog(param, FresnelExtension, FresnelFilter, this.LoadFresnelLayout), param => true);
                }
                return _fresnelLoad;
            }
        }

        private ICommand _fresnelSave;

        public ICommand ClickFresnelSave
        {
            get
            {
                if (_fresnelSave == null)
                {
                    _fresnelSave = new RelayCommand(param => this.SaveFileDialog(param, FresnelExtension, FresnelFilter, this.SaveFresnelLayout, ""), param => true);
                }
                return _fresnelSave;
            }
        }

        /// <summary>
        /// If defaut.frn is missing from BaseFolder, it is recreated from the embedded resource.
        /// The method then builds the six-slot arrow state and loads that file as the active
        /// layout. It must run after InitGraphique, because loading the layout calls RefreshGraph
        /// on SeriesGraph.
        /// </summary>
        public void InitDiagramme()
        {
            // On charge le fichier par défaut et on le recréé s'il n'exist pas
            var filePath = BaseFolder + "/defaut.frn";
            if (!File.Exists(filePath))
            {
                Stream stream = Utils.GetStreamFromResource("FenroTec.Files.defaut.frn");
                using (var fileStream = File.Create(filePath))
                {
                    // The resource stream is rewound before copying, so the whole resource is
                    // written even if the stream does not start at position 0.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(fileStream);
                }
            }

            FresnelX = new ObservableCollection<int>();
            FresnelY = new ObservableCollection<int>();
            FresnelXTexts = new ObservableCollection<int>();
            FresnelYTexts = new ObservableCollection<int>();
            FresnelArrows = new ObservableCollection<string>();
            FresnelColors = new ObservableCollection<string>();
            FresnelDegree = new ObservableCollection<string>();
            FresnelCurrentInv = new int[3];
            FresnelActiveArrow = new int[6];

            FresnelOffset = 90;
            // Six slots are set up: indices 0 to 2 are V1 to V3 and indices 3 to 5 are I1 to I3,
            // the same order used by SeriesName, ArrowAngles and ParamFresnel's lists.
            for (int i = 0; i < 6; i++)
            {
                FresnelX.Add(0);
                FresnelY.Add(0);
                FresnelXTexts.Add(0);
                FresnelYTexts.Add(0);
                FresnelArrows.Add(String.Empty);
                FresnelActiveArrow[i] = 1;

                FresnelColors.Add("black");
            }

            // Axis labels for the unrotated layout. RefreshFresnel rewrites these same four
            // entries whenever the rotation setting changes.
            FresnelDegree.Add("0°");
            FresnelDegree.Add("+90°");
            FresnelDegree.Add("180°");
            FresnelDegree.Add("-90°");

            // A fixed palette of twenty colours, each with an empty name.
            AvailableColors = new ObservableCollection<ColorItem>();
            AvailableColors.Add(new ColorItem(Color.FromRgb(0, 0, 0), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(127, 127, 127), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(136, 0, 21), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(237, 28, 36), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(255, 127, 39), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(255, 242, 0), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(34, 177, 76), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(0, 162, 232), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(63, 72, 204), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(163, 73, 164), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(255, 255, 255), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(195, 195, 195), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(185, 122, 87), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(255, 174, 201), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(255, 201, 14), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(239, 228, 176), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(181, 230, 29), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(153, 217, 234), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(112, 146, 190), String.Empty));
            AvailableColors.Add(new ColorItem(Color.FromRgb(200, 191, 231), String.Empty));

            MesuresDoc = new MesuresDoc();

            // Preallocated so that CommandA01Received loads each frame into an existing object.
            // The array length is also the averaging capacity.
            ArrayMesures = new MesuresDoc[300];
            for (int i = 0; i < ArrayMesures.Length; i++)
            {
                ArrayMesures[i] = new MesuresDoc();
            }

            ParamFresnel = new ParamFresnelDoc();
            // These defaults remain only if the layout file below fails to deserialize; a
            // successful load replaces ParamFresnel entirely.
            ParamFresnel.ActiveList = new bool[] { true, true, true, true, true, true };
            ParamFresnel.InversionList = new bool[3];
            ParamFresnel.ColorList = new Color[6];
            ParamFresnel.IsRotated = false;

            LoadFresnelLayout(filePath);

            // Collapses all six arrows to length 0 after the layout refresh. They stay at the
            // centre until the first A01 frame calls UpdateFresnel.
            ResetFresnel(null);

            GraphParam = new GraphParamWindow();
            GraphParam.InitWithContext(this);
            GraphParam.Owner = MainWindow;

            AvgResult = new AvgResultWindow();
            AvgResult.Owner = MainWindow;
        }

        /// <summary>
        /// Turns a compass angle into a screen offset. Subtracting 90 makes 0 point up, and because
        /// screen Y grows downward, larger angles turn clockwise. Example: angle 90 and radius 100
        /// give (100, 0), and angle 180 gives (0, 100). Results are truncated to int.
        /// </summary>
        private Point PolarToCartesian(int angle, int radius)
        {
            double rAngle = Math.PI / 180 * (angle - 90);
            return new Point((int)(radius * Math.Cos(rAngle)), (int)(radius * Math.Sin(rAngle)));
        }

        private void ResetFresnel(object param)
        {
            // Remise à zéro des vecteurs 
            for (int i = 0; i < 6; i++)
            {
                MoveArrow(i, 0, 0);
            }
        }

        /// <summary>
        /// Copies ParamFresnel into the drawing state: colours, visibility and current inversions,
        /// then the rotation offset and axis labels. It finally recomputes every arrow from the
        /// current MesuresDoc.
        /// </summary>
        public void RefreshFresnel(object param)
        {
            for (int i = 0; i < 6; i++)
            {
                FresnelColors[i] = ParamFresnel.ColorList[i].ToString();
                FresnelActiveArrow[i] = ParamFresnel.ActiveList[i] ? 1 : 0;
            }

            // Only the three current arrows can be inverted; 180 is added to their angles.
            for (int i = 0; i < 3; i++)
            {
                FresnelCurrentInv[i] = ParamFresnel.InversionList[i] ? 180 : 0;
            }

            // In the rotated layout, offset 0 puts a measured 0° at the top, and the four labels
            // shift by one place to match. These are the same label positions GenerateReport uses
            // on the PDF page.
            if (ParamFresnel.IsRotated)
            {
                FresnelOffset = 0;
                FresnelDegree[0] = "-90°";
                FresnelDegree[1] = "0°";
                FresnelDegree[2] = "+90°";
                FresnelDegree[3] = "180°";
            }
            else
            {
                FresnelOffset = 90;
                FresnelDegree[0] = "0°";
                FresnelDegree[1] = "+90°";
                FresnelDegree[2] = "180°";
                FresnelDegree[3] = "-90°";
            }

            OnPropertyChanged("FresnelDegree");

            OnPropertyChanged("FresnelColors");

            UpdateFresnel();
        }

        public void RefreshFresnelAndGraph(object param)
        {
            RefreshFresnel(param);
            RefreshGraph(param);
        }

        /// <summary>
        /// The same window instance is always reused; hiding and then showing it redisplays it
        /// whether or not it was already open.
        /// </summary>
        private void ShowGraphParam(object param)
        {
            GraphParam.Hide();
            GraphParam.Show();
        }

        /// <summary>
        /// AvgMesuresDoc stays null until an averaging run finishes with at least one frame, and it
        /// is passed to SetValues as it is.
        /// </summary>
        public void DisplayAverage(object param)
        {
            AvgResult.SetValues(AvgMesuresDoc);
            AvgResult.Hide();
            AvgResult.Show();
        }

        /// <summary>
        /// Turns one arrow's angle and length into bound values. The shaft ends at 95% of the
        /// length, the head's tip is at full length, its base corners sit 2° to either side at 95%,
        /// and the label is 10 units past the tip. Example: offset 90, angle 0 and length 250 give
        /// a shaft end of (237, 0) and a tip of (250, 0).
        /// </summary>
        private void MoveArrow(int index, int angle, int length)
        {
            Point position = PolarToCartesian(FresnelOffset + angle, (int)(length * 0.95));
            FresnelX[index] = position.X;
            FresnelY[index] = position.Y;

            Point Summit = PolarToCartesian(FresnelOffset + angle, length);
            Point BaseLeft = PolarToCartesian(FresnelOffset + angle - 2, (int)(length * 0.95));
            Point BaseRight = PolarToCartesian(FresnelOffset + angle + 2, (int)(length * 0.95));

            // The head is written as a three-point string "x,y x,y x,y", giving the tip first and
            // then the two base corners.
            FresnelArrows[index] = String.Format("{0},{1} {2},{3} {4},{5}", Summit.X, Summit.Y, BaseLeft.X, BaseLeft.Y, BaseRight.X, BaseRight.Y);
            Point ArrowText = PolarToCartesian(FresnelOffset + angle, length + 10);
            // Only the label positions are moved into canvas coordinates, using a centre of (300,
            // 290) minus 8 on each axis; the arrow points stay relative to the centre. Example: a
            // label offset of (260, 0) becomes (552, 282).
            FresnelXTexts[index] = ArrowText.X + 300 - 8;
            FresnelYTexts[index] = ArrowText.Y + 290 - 8;
        }

        /// <summary>
        /// Returns the largest of three values and keeps a when values tie. Every comparison with
        /// NaN is false, so a NaN in b or c is skipped, while a NaN in a is returned.
        /// </summary>
        private double GetMax3(double a, double b, double c)
        {
            double retour = a;
            if (b > retour)
            {
                retour = b;
            }
            if (c > retour)
            {
                retour = c;
            }
            return retour;
        }

        /// <summary>
        /// Recomputes all six arrows from MesuresDoc. Voltages are scaled to 250 units at VMax and
        /// currents to 125 units at IMax, the radii of the two circles drawn in the report, and
        /// each length is multiplied by its 0/1 visibility flag. Example: V1 230 with VMax 230
        /// gives 250, and I1 2.5 with IMax 5 gives 62.5, drawn as 62.
        /// </summary>
        private void UpdateFresnel()
        {
            // V1 is the 0° reference. Each angle is negated so that, with screen Y pointing down,
            // a positive phase turns counterclockwise toward the +90° label. A current's angle is
            // its voltage's angle minus its Phi plus 0 or 180. Example: V1V2 120 and Phi2 30 give
            // -150 for I2.
            ArrowAngles = new double[] { 0, -MesuresDoc.V1V2, MesuresDoc.V3V1, -MesuresDoc.Phi1 + FresnelCurrentInv[0],
                    -MesuresDoc.V1V2 - MesuresDoc.Phi2 + FresnelCurrentInv[1], MesuresDoc.V3V1 - MesuresDoc.Phi3 + FresnelCurrentInv[2]};

            // With a zero maximum the division would give an infinite or NaN length, so every
            // length in that group is set to 0 instead.
            if (MesuresDoc.VMax != 0)
            {
                ArrowLengths[0] = 250 * MesuresDoc.V1 / MesuresDoc.VMax * FresnelActiveArrow[0];
                ArrowLengths[1] = 250 * MesuresDoc.V2 / MesuresDoc.VMax * FresnelActiveArrow[1];
                ArrowLengths[2] = 250 * MesuresDoc.V3 / MesuresDoc.VMax * FresnelActiveArrow[2];
            }
            else
            {
                ArrowLengths[0] = 0;
                ArrowLengths[1] = 0;
                ArrowLengths[2] = 0;
            }

            if (MesuresDoc.IMax != 0)
            {
                ArrowLengths[3] = 125 * MesuresDoc.I1 / MesuresDoc.IMax * FresnelActiveArrow[3];
                ArrowLengths[4] = 125 * MesuresDoc.I2 / MesuresDoc.IMax * FresnelActiveArrow[4];
                ArrowLengths[5] = 125 * MesuresDoc.I3 / MesuresDoc.IMax * FresnelActiveArrow[5];
            }
            else
            {
                ArrowLengths[3] = 0;
                ArrowLengths[4] = 0;
                ArrowLengths[5] = 0;
            }

            for (int i = 0; i < 6; i++)
            {
                MoveArrow(i, (int)ArrowAngles[i], (int)ArrowLengths[i]);
            }

            VMaxText = MesuresDoc.FormatHighValue(MesuresDoc.VMax, "V");
            IMaxText = MesuresDoc.FormatHighValue(MesuresDoc.IMax, "A");
            OnPropertyChanged("VMaxText");
            OnPropertyChanged("IMaxText");

        }

        /// <summary>
        /// Kept in fields so that GenerateReport draws exactly the arrows computed by the last
        /// UpdateFresnel call.
        /// </summary>
        double[] ArrowAngles = new double[6];
        double[] ArrowLengths = new double[6];

        /// <summary>
        /// Sends the measurement request and waits 200 ms before the waveform requests that follow
        /// in serialSends_Tick. Send errors are swallowed.
        /// </summary>
        private async Task CommandA01(object param)
        {
            try
            {
                await ComVBP.SendSimpleCommandAsync(SerialPort, SimpleFrameType.A01);
                await Task.Delay(200);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decodes the first 238 bytes of an A01 frame as text. It then updates the display string,
        /// the phasor arrows and the chart axes, in that order, from the new values.
        /// </summary>
        private void CommandA01Received(byte[] buffer)
        {
            String frame = Encoding.Default.GetString(buffer, 0, 238);
            MesuresDoc.LoadFromA01(frame, LastReadConf, FresnelCurrentInv);

            Mesures = MesuresDoc.FormatToDisplay();

            UpdateFresnel();
            ResizeAxis(MesuresDoc);

            OnPropertyChanged("MesuresDoc");
            OnPropertyChanged("Mesures");

            // AverageWindow is non-null only between ComputeAvg and CancelAvg or
            // averageFinished_Tick, so its presence marks an averaging run. Example: the 301st
            // frame, with the count at 300, overwrites slot 0.
            if (AverageWindow != null)
            {
                ArrayMesures[AvgFramesReceived % ArrayMesures.Length].LoadFromA01(frame, LastReadConf, FresnelCurrentInv);
                AvgFramesReceived++;
            }
        }

        /// <summary>
        /// Units used by each series' tooltip, in the V1 to I3 order.
        /// </summary>
        private String[] SeriesUnit = new String[] { "V", "V", "V", "A", "A", "A" };

        /// <summary>
        /// Index 0 is the voltage axis and index 1 is the current axis, so voltages and currents
        /// are scaled separately; ResizeAxis sets both ranges.
        /// </summary>
        private int[] SeriesYAxis = new int[] { 0, 0, 0, 1, 1, 1 };

        /// <summary>
        /// The canvas is rendered at a fixed 730-pixel width, and the height is its laid-out height
        /// plus 66 pixels.
        /// </summary>
        public void ExportDiagrammePng(String fileName)
        {
            var visual = MainWindow.FresnelCanvas;
            EncodeVisual(visual, fileName, 730, 66);
        }

        /// <summary>
        /// On success, the diagram and the chart both pick up the new colours, visibility and
        /// rotation. If deserialization throws, ParamFresnel keeps its previous value.
        /// </summary>
        private void LoadFresnelLayout(String fileName)
        {
            string data = File.ReadAllText(fileName);
            var ser = new JavaScriptSerializer();
            try
            {
                ParamFresnel = ser.Deserialize<ParamFresnelDoc>(data);
                OnPropertyChanged("ParamFresnel");
                RefreshFresnel(null);
                RefreshGraph(null);
            }
            catch (Exception e)
            {
                MessageBox.Show("Erreur de chargement du fichier " + fileName + " : \n\n " + e.Message);
            }
        }

        private void SaveFresnelLayout(String fileName)
        {
            var ser = new JavaScriptSerializer();
            File.WriteAllText(fileName, ser.Serialize(ParamFresnel));
        }

        private string[] SeriesName = new String[] { "V1", "V2", "V3", "I1", "I2", "I3" };

        private ICommand _exportGraph;

        /// <summary>
        /// Six series throughout: three voltages followed by three currents. OndeDocs, SeriesGraph
        /// and every report loop rely on this order.
        /// </summary>
        private const int SeriesCount = 6;

        /// <summary>
        /// Assigned from outside this class. ResizeAxis and ExportGraphPng dereference it, so it
        /// must be set before A01 frames arrive.
        /// </summary>
        public CartesianChart ChartGraph;

        public ICommand ClickExportGraph
        {
            get
            {
                if (_exportGraph == null)
                {
                    _exportGraph = new RelayCommand(param => this.SaveFileDialog(param, PngExtension, PngFilter, this.ExportGraphPng, ""), param => true);
                }
                return _exportGraph;
            }
        }

        public SeriesCollection SeriesGraph { get; set; }
        /// <summary>
        /// A copy of ParamFresnel.ActiveList. When an entry is false, that series is cleared and
        /// new waveforms are not added to it.
        /// </summary>
        private bool[] GraphActiveSeries;
        /// <summary>
        /// A reused buffer of (sample index, value) pairs. It is filled only inside
        /// Dispatcher.Invoke blocks, so its uses run one at a time on the UI thread.
        /// </summary>
        private List<KeyValuePair<int, double>> ScrapObjectList;

        /// <summary>
        /// Builds six geared line series whose points are read through a mapper: the key gives X,
        /// the sample index, and the value gives Y. Each series is tied to axis 0 or 1 by
        /// SeriesYAxis. Every series starts with a single (0, 0) point and a tooltip formatter, and
        /// the matching OndeDocs entry is created with room for 200 samples.
        /// </summary>
        public void InitGraphique()
        {
            var sampleMapper = Mappers
                .Xy<KeyValuePair<int, double>>()
                .X(sample => sample.Key)
                .Y(sample => sample.Value);

            SeriesGraph = new SeriesCollection(sampleMapper);

            System.Windows.Media.SolidColorBrush strokeBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0, 0, 0));

            for (int i = 0; i < SeriesCount; i++)
            {
                SeriesGraph.Add(new GLineSeries
                {
                    Title = SeriesName[i],
                    Values = new GearedValues<KeyValuePair<int, double>>(),
                    PointGeometry = DefaultGeometries.None,
                    Stroke = strokeBrush,
                    Fill = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                    StrokeThickness = 1,
                    LineSmoothness = 0,
                    ScalesYAt = SeriesYAxis[i]
                });
            }

            for (int i = 0; i < SeriesCount; i++)
            {
                // unit is copied into a variable declared inside the loop, so each LabelPoint
                // delegate captures its own unit. Capturing i would give every delegate the final
                // value 6 instead.
                String unit = SeriesUnit[i];
                ((LineSeries)SeriesGraph[i]).Values.Add(new KeyValuePair<int, double>(0, 0));
                ((LineSeries)SeriesGraph[i]).LabelPoint = delegate (ChartPoint e)
                {
                    return MesuresDoc.FormatHighValue(e.Y, unit);
                };

                OndeDocs[i] = new OndeDoc();
                OndeDocs[i].Samples = new List<double>(200);
            }

            // Capacity for 500 pairs, more than the 200 samples a waveform holds.
            ScrapObjectList = new List<KeyValuePair<int, double>>(500);
            GraphActiveSeries = new bool[] { true, true, true, true, true, true };
        }

        /// <summary>
        /// Called from CommandA01Received on the serial thread, so the axis changes are run on the
        /// UI dispatcher. The voltage limit is twice VMax rounded to the nearest 100, and the
        /// current limit is twice IMax plus 1 rounded to one decimal. Example: VMax 230 gives 4.6,
        /// then 5, then ±500, and IMax 5 gives ±11. Math.Round rounds halves to even, so VMax 125
        /// gives 2.5, then 2, then ±200.
        /// </summary>
        public void ResizeAxis(MesuresDoc mesures)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                double upperLimitV = mesures.VMax * 2;
                upperLimitV /= 100;
                upperLimitV = Math.Round(upperLimitV);
                upperLimitV *= 100;

                double upperLimitI = mesures.IMax * 2 + 1;
                upperLimitI = Math.Round(upperLimitI, 1);

                ChartGraph.AxisY[0].MinValue = -upperLimitV;
                ChartGraph.AxisY[0].MaxValue = upperLimitV;
                ChartGraph.AxisY[0].LabelFormatter = value => AxisFormatter(value);

                // Turning off the current axis separator leaves the grid lines to the voltage axis
                // alone.
                ChartGraph.AxisY[1].Separator.IsEnabled = false;

                ChartGraph.AxisY[1].MinValue = -upperLimitI;
                ChartGraph.AxisY[1].MaxValue = upperLimitI;
                ChartGraph.AxisY[1].LabelFormatter = value => AxisFormatter(value);

                ChartGraph.AxisX[0].LabelFormatter = value => AxisXFormatter(value);
            });
        }


        public string AxisFormatter(double value)
        {
            return MesuresDoc.FormatHighValue(value, "");
        }

        /// <summary>
        /// X values are sample indices at two per millisecond, so 200 samples span 100 ms. Example:
        /// index 40 is labelled "20 ms" and index 41 is labelled "20.5 ms".
        /// </summary>
        public string AxisXFormatter(double value)
        {
            return string.Format("{0} ms", value / 2);
        }

        /// <summary>
        /// Applies the ParamFresnel colours and visibility to the chart. Hiding a series empties it
        /// at once, but a series shown again stays empty until the next F0x frame or LoadFromDocs
        /// refills it.
        /// </summary>
        public void RefreshGraph(object param)
        {
            for (int i = 0; i < SeriesCount; i++)
            {
                var serie = (LineSeries)SeriesGraph[i];
                serie.Stroke = new System.Windows.Media.SolidColorBrush(ParamFresnel.ColorList[i]);
                this.GraphActiveSeries[i] = ParamFresnel.ActiveList[i];
                if (!GraphActiveSeries[i])
                {
                    (serie.Values as GearedValues<KeyValuePair<int, double>>).Clear();
                }
            }
        }

        /// <summary>
        /// Rebuilds all six chart series from the samples stored in OndeDocs, as LoadContext does
        /// after loading a file. It reads exactly 200 samples per channel, which LoadContext
        /// ensures by padding with zeros.
        /// </summary>
        private void LoadFromDocs()
        {
            for (int i = 0; i < SeriesCount; i++)
            {
                // idx is a copy made for each iteration, so each Invoke lambda reads its own
                // index.
                int idx = i;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var serie = (LineSeries)SeriesGraph[idx];



                    var graphValues = serie.Values as GearedValues<KeyValuePair<int, double>>;

                    ScrapObjectList.Clear();
                    for (int j = 0; j < 200; j++)
                    {
                        double v = OndeDocs[idx].Samples[j];
                        ScrapObjectList.Add(new KeyValuePair<int, double>(j, v));
                    }

                    graphValues.Clear();
                    if (GraphActiveSeries[idx])
                    {
                        graphValues.AddRange(ScrapObjectList);
                    }
                });
            }
        }

        /// <summary>
        /// Decodes one 418-byte waveform frame. The third byte is an ASCII digit naming the
        /// channel, so '1' to '6' map to indices 0 to 5 (V1 to V3, then I1 to I3). The values at
        /// bytes 404 to 411 are two-byte fields with the low byte first, giving the offset, max,
        /// min and saturation.
        /// </summary>
        private void CommandF0xReceived(byte[] buffer)
        {
            int index = buffer[2] - '0' - 1;

            OndeDocs[index].Offet = buffer[405];
            OndeDocs[index].Offet <<= 8;
            OndeDocs[index].Offet += buffer[404];

            OndeDocs[index].Max = buffer[407];
            OndeDocs[index].Max <<= 8;
            OndeDocs[index].Max += buffer[406];

            OndeDocs[index].Min = buffer[409];
            OndeDocs[index].Min <<= 8;
            OndeDocs[index].Min += buffer[408];

            OndeDocs[index].Saturation = buffer[411];
            OndeDocs[index].Saturation <<= 8;
            OndeDocs[index].Saturation += buffer[410];

            // Samples are scaled so that a raw value equal to Max becomes 1.414 times the
            // channel's measured value from the last A01 frame, which serialSends_Tick requests
            // just before the waveforms. Example: V1 230 and Max 10000 give a ratio of 0.03252, so
            // a raw 10000 plots as 325.2.
            double ratio = 1.414 / OndeDocs[index].Max;
            switch (index)
            {
                case 0:
                    ratio *= MesuresDoc.V1;
                    break;
                case 1:
                    ratio *= MesuresDoc.V2;
                    break;
                case 2:
                    ratio *= MesuresDoc.V3;
                    break;
                case 3:
                    ratio *= MesuresDoc.I1;
                    break;
                case 4:
                    ratio *= MesuresDoc.I2;
                    break;
                case 5:
                    ratio *= MesuresDoc.I3;
                    break;
            }

            // The whole rebuild runs inside a blocking Invoke, because the chart series and
            // ScrapObjectList are only touched on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var graphValues = ((LineSeries)SeriesGraph[index]).Values as GearedValues<KeyValuePair<int, double>>;

                ScrapObjectList.Clear();
                // OndeDocs keeps the scaled samples before any inversion below, so a saved context
                // stores them without the sign flip.
                OndeDocs[index].Samples.Clear();
                for (int j = 0; j < 200; j++)
                {
                    // Sample j is stored in bytes 4+2j (low) and 5+2j (high). Shifting inside a
                    // short makes the result signed. Example: a high byte of 0xFF and a low byte
                    // of 0xF6 give -10.
                    short sample = buffer[5 + j * 2];
                    sample <<= 8;
                    sample += buffer[4 + j * 2];
                    ScrapObjectList.Add(new KeyValuePair<int, double>(j, sample * ratio));
                    OndeDocs[index].Samples.Add(sample * ratio);
                }

                graphValues.Clear();

                // Indices 3 to 5 are currents. When their inversion entry is 180, the plotted
                // waveform's sign is flipped, matching the 180° turn of that current's arrow.
                if (index >= 3 && FresnelCurrentInv[index - 3] == 180)
                {
                    for (int k = 0; k < ScrapObjectList.Count; k++)
                    {
                        ScrapObjectList[k] = new KeyValuePair<int, double>(ScrapObjectList[k].Key, -ScrapObjectList[k].Value);
                    }
                }

                if (GraphActiveSeries[index])
                {
                    graphValues.AddRange(ScrapObjectList);
                }
            });
        }

        /// <summary>
        /// Requests F01 to F06 in turn with 200 ms between them. The replies are matched later by
        /// CommandReceived and are not awaited here, and a send error ends the remaining requests
        /// for this tick.
        /// </summary>
        private async Task CommandF0x(object param)
        {
            try
            {
                for (int k = 0; k < 6; k++)
                {
                    await ComVBP.SendCommandAsync(SerialPort, String.Format("F0{0}", k + 1), "");
                    await Task.Delay(200);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The chart is exported at its laid-out width and height with no extra height offset.
        /// </summary>
        public void ExportGraphPng(String fileName)
        {
            EncodeVisual(ChartGraph, fileName, (int)ChartGraph.ActualWidth, 0);
        }

        public ICommand ClickReportLoad
        {
            get
            {
                if (_reportLoad == null)
                {
                    _reportLoad = new RelayCommand(param => this.LoadFileDialog(param, RapportExtension, RapportFilter, this.LoadReportLayout), param => true);
                }
                return _reportLoad;
            }
        }

        public ICommand ClickReportSave
        {
            get
            {
                if (_reportSave == null)
                {
                    // RapportDoc.Name is read each time the command runs, so the suggested file
                    // name follows the current report name.
                    _reportSave = new RelayCommand(param => this.SaveFileDialog(param, RapportExtension, RapportFilter, this.SaveReportLayout, RapportDoc.Name), param => true);
                }
                return _reportSave;
            }
        }

        public ICommand ClickReportGenerate
        {
            get
            {
                if (_reportGenerate == null)
                {
                    _reportGenerate = new RelayCommand(param => this.SaveFileDialog(param, PdfExtension, PdfFilter, this.GenerateReport, ""), param => true);
                }
                return _reportGenerate;
            }
        }

        public ICommand ClickSenderLoad
        {
            get
            {
                if (_senderLoad == null)
                {
                    _senderLoad = new RelayCommand(param => this.LoadFileDialog(param, ContactExtension, ContactFilter, this.LoadSenderPath), param => true);
                }
                return _senderLoad;
            }
        }

        public ICommand ClickReceiverLoad
        {
            get
            {
                if (_receiverLoad == null)
                {
                    _receiverLoad = new RelayCommand(param => this.LoadFileDialog(param, ContactExtension, ContactFilter, this.LoadReceiverPath), param => true);
                }
                return _receiverLoad;
            }
        }

        public RapportDoc RapportDoc { get; set; }

        /// <summary>
        /// Uses the same seeding as InitDiagramme, but for defaut.rpt, and then loads that file as
        /// the current report layout.
        /// </summary>
        public void InitStandard()
        {
            // On charge le fichier par défaut et on le recréé s'il n'exist pas
            var filePath = BaseFolder + "/defaut.rpt";
            if (!File.Exists(filePath))
            {
                Stream stream = Utils.GetStreamFromResource("FenroTec.Files.defaut.rpt");
                using (var fileStream = File.Create(filePath))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(fileStream);
                }
            }

            LoadReportLayout(filePath);
        }

        private void LoadReportLayout(String fileName)
        {
            string data = File.ReadAllText(fileName);
            var ser = new JavaScriptSerializer();
            try
            {
                RapportDoc = ser.Deserialize<RapportDoc>(data);
                OnPropertyChanged("RapportDoc");
            }
            catch (Exception e)
            {
                MessageBox.Show("Erreur de chargement du fichier " + fileName + " : \n\n " + e.Message);
            }
        }

        private void SaveReportLayout(String fileName)
        {
            var ser = new JavaScriptSerializer();
            File.WriteAllText(fileName, ser.Serialize(RapportDoc));
        }

        /// <summary>
        /// Writes one contact block into an existing paragraph with tab-aligned labels. The second
        /// address line appears only when it is non-empty, and no line break follows the e-mail, so
        /// callers add their own.
        /// </summary>
        public void WriteContact(Paragraph paragraph, ContactDoc contact)
        {
            paragraph.AddText("Organisme :\t\t" + contact.Company);
            paragraph.AddLineBreak();
            paragraph.AddText("Nom :\t\t\t" + contact.Surname + " " + contact.Name);
            paragraph.AddLineBreak();
            paragraph.AddText("Tél :\t\t\t" + contact.Phone);
            paragraph.AddLineBreak();
            paragraph.AddText("Fax :\t\t\t" + contact.Fax);
            paragraph.AddLineBreak();
            paragraph.AddText("Adresse :\t\t" + contact.Address1);
            paragraph.AddLineBreak();
            if (!String.IsNullOrEmpty(contact.Address2))
            {
                paragraph.AddText("\t\t\t" + contact.Address2);
                paragraph.AddLineBreak();
            }
            paragraph.AddText("\t\t\t" + contact.ZipCode + " " + contact.City + " " + contact.Country);
            paragraph.AddLineBreak();
            paragraph.AddText("E-Mail :\t\t\t" + contact.Email);
        }

        /// <summary>
        /// Fills the document's first section. It holds a shaded title, a bordered box with the
        /// edition date and both contacts, and a second box with the measurement date and device
        /// settings. The comment box then starts a new section. Contacts are read from the JSON
        /// files named in RapportDoc.
        /// </summary>
        private void BuildFirstPage(Document doc, DateTime date)
        {
            MigraDoc.DocumentObjectModel.Section section = doc.LastSection;

            Paragraph paragraph = section.AddParagraph();

            paragraph.AddLineBreak();

            paragraph = section.AddParagraph();

            paragraph.AddLineBreak();

            paragraph.AddText("RAPPORT VERIFICATION DE BRANCHEMENT");
            paragraph.AddLineBreak();
            paragraph.AddText(RapportDoc.Name);
            paragraph.AddLineBreak();
            paragraph.AddLineBreak();

            paragraph.Format.Font.Size = Unit.FromPoint(16);
            paragraph.Format.Alignment = ParagraphAlignment.Center;
            paragraph.Format.Shading.Color = MigraDoc.DocumentObjectModel.Colors.SlateGray;

            // One border is used as a template and cloned for each side, so every side gets its
            // own Border object.
            MigraDoc.DocumentObjectModel.Border border = new MigraDoc.DocumentObjectModel.Border();

            border.Width = Unit.FromPoint(1);
            border.Color = MigraDoc.DocumentObjectModel.Colors.DarkGray;

            paragraph = section.AddParagraph();

            paragraph.Format.Borders.Top = border.Clone();
            paragraph.Format.Borders.Bottom = border.Clone();
            paragraph.Format.Borders.Left = border.Clone();
            paragraph.Format.Borders.Right = border.Clone();

            paragraph.Format.SpaceBefore = Unit.FromCentimeter(0.5);
            paragraph.Format.SpaceAfter = Unit.FromCentimeter(0.5);

            paragraph.Format.Borders.Distance = Unit.FromCentimeter(0.2);

            paragraph.AddLineBreak();
            paragraph.AddFormattedText(String.Format("Date d'édition du rapport : {0}", DateTime.Now), TextFormat.Bold);
            paragraph.AddLineBreak();
            paragraph.AddLineBreak();
            paragraph.AddFormattedText("Emetteur :", TextFormat.Bold);
            paragraph.AddLineBreak();

            ContactDoc contact = null;

            // File.Exists returns false for a null or empty path, so an unset sender or receiver
            // path also gives an empty contact.
            if (File.Exists(RapportDoc.SenderPath))
            {
                string data = File.ReadAllText(RapportDoc.SenderPath);
                var ser = new JavaScriptSerializer();
                contact = ser.Deserialize<ContactDoc>(data);
            }
            else
            {
                contact = new ContactDoc();
            }

            WriteContact(paragraph, contact);
            paragraph.AddLineBreak();
            paragraph.AddLineBreak();

            paragraph.AddFormattedText("Destinataire :", TextFormat.Bold);
            paragraph.AddLineBreak();

            if (File.Exists(RapportDoc.ReceiverPath))
            {
                string data = File.ReadAllText(RapportDoc.ReceiverPath);
                var ser = new JavaScriptSerializer();
                contact = ser.Deserialize<ContactDoc>(data);
            }
            else
            {
                contact = new ContactDoc();
            }

            WriteContact(paragraph, contact);
            paragraph.AddLineBreak();
            paragraph.AddLineBreak();

            paragraph = section.AddParagraph();

            paragraph.Format.Borders.Top = border.Clone();
            paragraph.Format.Borders.Bottom = border.Clone();
            paragraph.Format.Borders.Left = border.Clone();
            paragraph.Format.Borders.Right = border.Clone();

            paragraph.Format.SpaceBefore = Unit.FromCentimeter(0.5);
            paragraph.Format.SpaceAfter = Unit.FromCentimeter(0.5);

            paragraph.Format.Borders.Distance = Unit.FromCentimeter(0.2);

            paragraph.AddLineBreak();
            paragraph.AddFormattedText(String.Format("Date des mesures: {0}", date), TextFormat.Bold);
            paragraph.AddLineBreak();
            paragraph.AddLineBreak();
            paragraph.AddFormattedText("Configuration de l'équipement :", TextFormat.Bold);
            paragraph.AddLineBreak();
            paragraph.AddLineBreak();

            paragraph.AddText("\tNuméro de série :\t\t" + ConfigDoc.Serie);
            paragraph.AddLineBreak();
            paragraph.AddText("\tVersion :\t\t\t" + ConfigDoc.Version);
            paragraph.AddLineBreak();
            paragraph.AddText("\tCode site :\t\t\t" + ConfigDoc.Site);
            paragraph.AddLineBreak();
            paragraph.AddText("\tCode opérateur :\t\t" + ConfigDoc.Operateur);
            paragraph.AddLineBreak();
            // The stored codes must be keys of the InitAppareil dictionaries; any other value
            // throws KeyNotFoundException and stops the report from being built.
            paragraph.AddText("\tConfiguration des entrées :\t" + Branchements[ConfigDoc.Branchement]);
            paragraph.AddLineBreak();
            paragraph.AddText("\tRéducteur de tension TT :\t" + ConfigDoc.TTPrim + " / " + ConfigDoc.TTSec);
            paragraph.AddLineBreak();
            paragraph.AddText("\tRéducteur de courant TC :\t" + ConfigDoc.TIPrim + " / " + TISecDict[ConfigDoc.TISec]);
            paragraph.AddLineBreak();
            paragraph.AddText("\tRéducteur de courant I4 :\t" + ConfigDoc.TIPrimI4 + " / " + TISecDict[ConfigDoc.TISecI4]);
            paragraph.AddLineBreak();

            // A new section starts a new page, so the comment box sits on page 2 as long as the
            // first section fits on one page. GenerateReport relies on this when it draws the
            // Fresnel diagram on Pages[2].
            paragraph = doc.AddSection().AddParagraph();

            paragraph.Format.Borders.Top = border.Clone();
            paragraph.Format.Borders.Bottom = border.Clone();
            paragraph.Format.Borders.Left = border.Clone();
            paragraph.Format.Borders.Right = border.Clone();

            paragraph.Format.SpaceBefore = Unit.FromCentimeter(0.5);
            paragraph.Format.SpaceAfter = Unit.FromCentimeter(0.5);

            paragraph.Format.Borders.Distance = Unit.FromCentimeter(0.2);

            paragraph.AddLineBreak();
            paragraph.AddFormattedText("Commentaire :", TextFormat.Bold);
            if (RapportDoc.Comment != null)
            {

                paragraph.AddLineBreak();
                paragraph.AddLineBreak();
                paragraph.AddText(RapportDoc.Comment);
                paragraph.AddLineBreak();
            }
        }

        /// <summary>
        /// Adds only a titled section. The circles, axes and arrows are drawn on that page with
        /// PdfSharp in GenerateReport, after rendering.
        /// </summary>
        private void BuildFresnelPage(Document doc)
        {
            MigraDoc.DocumentObjectModel.Paragraph paragraph = doc.AddSection().AddParagraph();

            paragraph.Format.SpaceAfter = Unit.FromCentimeter(1);

            paragraph.AddFormattedText("Diagramme de Fresnel", TextFormat.Bold);
            paragraph.Format.Alignment = ParagraphAlignment.Center;
        }

        private void BuildGrandeursPage(Document doc)
        {
            Section section = doc.AddSection();

            Paragraph paragraph = section.AddParagraph();

            paragraph.Format.SpaceAfter = Unit.FromCentimeter(1);

            paragraph.AddFormattedText("Grandeurs mesurées", TextFormat.Bold);
            paragraph.Format.Alignment = ParagraphAlignment.Center;
            paragraph.AddLineBreak();

            Paragraph paragraphFN = section.AddParagraph();

            paragraphFN.Format.SpaceAfter = Unit.FromCentimeter(1);

            paragraphFN.AddFormattedText(String.Format("F = {0} Hz, In = {1} A", MesuresDoc.F, MesuresDoc.In));
            paragraphFN.AddLineBreak();

            MigraDoc.DocumentObjectModel.Tables.Table table = section.AddTable();

            table.Borders.Width = 1;
            table.AddColumn(Unit.FromCentimeter(4));
            table.AddColumn(Unit.FromCentimeter(4));
            table.AddColumn(Unit.FromCentimeter(4));
            table.AddColumn(Unit.FromCentimeter(4));

            Row row = table.AddRow();

            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Shading.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
            row.Cells[0].AddParagraph("Voie 1");
            row.Cells[1].AddParagraph("Voie 2");
            row.Cells[2].AddParagraph("Voie 3");
            row.Cells[3].AddParagraph("Voie 4");

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph("V1 = " + MesuresDoc.FormatHighValue(MesuresDoc.V1, "V"));
            row.Cells[1].AddParagraph("V2 = " + MesuresDoc.FormatHighValue(MesuresDoc.V2, "V"));
            row.Cells[2].AddParagraph("V3 = " + MesuresDoc.FormatHighValue(MesuresDoc.V3, "V"));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph("I1 = " + MesuresDoc.FormatHighValue(MesuresDoc.I1, "A"));
            row.Cells[1].AddParagraph("I2 = " + MesuresDoc.FormatHighValue(MesuresDoc.I2, "A"));
            row.Cells[2].AddParagraph("I3 = " + MesuresDoc.FormatHighValue(MesuresDoc.I3, "A"));
            row.Cells[3].AddParagraph("I4 = " + MesuresDoc.FormatHighValue(MesuresDoc.I4, "A"));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph("P1 = " + MesuresDoc.FormatHighValue(MesuresDoc.P1, "W"));
            row.Cells[1].AddParagraph("P2 = " + MesuresDoc.FormatHighValue(MesuresDoc.P2, "W"));
            row.Cells[2].AddParagraph("P3 = " + MesuresDoc.FormatHighValue(MesuresDoc.P3, "W"));
            row.Cells[3].AddParagraph("Pt = " + MesuresDoc.FormatHighValue(MesuresDoc.PT, "W"));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph("Q1 = " + MesuresDoc.FormatHighValue(MesuresDoc.Q1, "var"));
            row.Cells[1].AddParagraph("Q2 = " + MesuresDoc.FormatHighValue(MesuresDoc.Q2, "var"));
            row.Cells[2].AddParagraph("Q3 = " + MesuresDoc.FormatHighValue(MesuresDoc.Q3, "var"));
            row.Cells[3].AddParagraph("Qt = " + MesuresDoc.FormatHighValue(MesuresDoc.QT, "var"));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph("S1 = " + MesuresDoc.FormatHighValue(MesuresDoc.S1, "VA"));
            row.Cells[1].AddParagraph("S2 = " + MesuresDoc.FormatHighValue(MesuresDoc.S2, "VA"));
            row.Cells[2].AddParagraph("S3 = " + MesuresDoc.FormatHighValue(MesuresDoc.S3, "VA"));
            row.Cells[3].AddParagraph("St = " + MesuresDoc.FormatHighValue(MesuresDoc.ST, "VA"));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph(String.Format("PF1 = {0:0.000}", MesuresDoc.PF1));
            row.Cells[1].AddParagraph(String.Format("PF2 = {0:0.000}", MesuresDoc.PF2));
            row.Cells[2].AddParagraph(String.Format("PF3 = {0:0.000}", MesuresDoc.PF3));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph(String.Format("Tg1 = {0:0.000}", MesuresDoc.Tg1));
            row.Cells[1].AddParagraph(String.Format("Tg2 = {0:0.000}", MesuresDoc.Tg2));
            row.Cells[2].AddParagraph(String.Format("Tg3 = {0:0.000}", MesuresDoc.Tg3));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph(String.Format("Phi1 = {0:0.0} °", MesuresDoc.Phi1));
            row.Cells[1].AddParagraph(String.Format("Phi2 = {0:0.0} °", MesuresDoc.Phi2));
            row.Cells[2].AddParagraph(String.Format("Phi3 = {0:0.0} °", MesuresDoc.Phi3));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph("U12 = " + MesuresDoc.FormatHighValue(MesuresDoc.U12, "V"));
            row.Cells[1].AddParagraph("U23 = " + MesuresDoc.FormatHighValue(MesuresDoc.U23, "V"));
            row.Cells[2].AddParagraph("U31 = " + MesuresDoc.FormatHighValue(MesuresDoc.U31, "V"));

            row = table.AddRow();
            row.Height = Unit.FromCentimeter(0.5);
            row.VerticalAlignment = VerticalAlignment.Center;
            row.Cells[0].AddParagraph(String.Format("V1^V2 = {0:0.0} °", MesuresDoc.V1V2));
            row.Cells[1].AddParagraph(String.Format("V2^V3 = {0:0.0} °", MesuresDoc.V2V3));
            row.Cells[2].AddParagraph(String.Format("V3^V1 = {0:0.0} °", MesuresDoc.V3V1));
        }

        /// <summary>
        /// Shows AvgMesuresDoc as three columns of voltages, currents and powers per phase, with I4
        /// and the power total on the last row. Until an average has been computed, the page holds
        /// only a notice.
        /// </summary>
        private void BuildMoyennePage(Document doc)
        {
            {
                Section section = doc.AddSection();

                Paragraph paragraph = section.AddParagraph();

                paragraph.Format.SpaceAfter = Unit.FromCentimeter(1);

                paragraph.AddFormattedText("Valeurs Moyennes", TextFormat.Bold);
                paragraph.Format.Alignment = ParagraphAlignment.Center;

                paragraph = section.AddParagraph();

                if (AvgMesuresDoc != null)
                {
                    Table table = section.AddTable();

                    table.Borders.Width = 1;
                    table.AddColumn(Unit.FromCentimeter(4));
                    table.AddColumn(Unit.FromCentimeter(4));
                    table.AddColumn(Unit.FromCentimeter(4));

                    Row row = table.AddRow();

                    row.Height = Unit.FromCentimeter(0.5);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    row.Shading.Color = MigraDoc.DocumentObjectModel.Colors.Gray;
                    row.Cells[0].AddParagraph("Tensions");
                    row.Cells[1].AddParagraph("Courants");
                    row.Cells[2].AddParagraph("Puissances");

                    row = table.AddRow();
                    row.Height = Unit.FromCentimeter(0.5);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    row.Cells[0].AddParagraph("V1 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.V1, "V"));
                    row.Cells[1].AddParagraph("I1 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.I1, "A"));
                    row.Cells[2].AddParagraph("P1 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.P1, "W"));

                    row = table.AddRow();
                    row.Height = Unit.FromCentimeter(0.5);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    row.Cells[0].AddParagraph("V2 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.V2, "V"));
                    row.Cells[1].AddParagraph("I2 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.I2, "A"));
                    row.Cells[2].AddParagraph("P2 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.P2, "W"));

                    row = table.AddRow();
                    row.Height = Unit.FromCentimeter(0.5);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    row.Cells[0].AddParagraph("V3 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.V3, "V"));
                    row.Cells[1].AddParagraph("I3 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.I3, "A"));
                    row.Cells[2].AddParagraph("P3 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.P3, "W"));

                    row = table.AddRow();
                    row.Height = Unit.FromCentimeter(0.5);
                    row.VerticalAlignment = VerticalAlignment.Center;
                    row.Cells[0].AddParagraph("");
                    row.Cells[1].AddParagraph("I4 = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.I4, "A"));
                    row.Cells[2].AddParagraph("PT = " + AvgMesuresDoc.FormatHighValue(AvgMesuresDoc.PT, "W"));
                }
                else
                {
                    paragraph.AddText("Aucune valeur moyenne n'a été calculée.");
                }
            }
        }

        /// <summary>
        /// Lists the manual readings from SaisieDoc using French culture, so decimals use a comma:
        /// 12.5 is written as 12,5.
        /// </summary>
        private void BuildManuelPage(Document doc)
        {
            {
                Section section = doc.AddSection();

                Paragraph paragraph = section.AddParagraph();

                paragraph.Format.SpaceAfter = Unit.FromCentimeter(1);

                paragraph.AddFormattedText("Relevés manuels", TextFormat.Bold);
                paragraph.Format.Alignment = ParagraphAlignment.Center;
                paragraph.AddLineBreak();
                paragraph.AddLineBreak();

                Paragraph paragraphFN = section.AddParagraph();

                paragraphFN.Format.SpaceAfter = Unit.FromCentimeter(1);

                IFormatProvider provider = CultureInfo.GetCultureInfo("fr-FR");

                paragraphFN.AddFormattedText("I1 = " + SaisieDoc.I1.ToString(provider) + " A");
                paragraphFN.AddLineBreak();
                paragraphFN.AddFormattedText("I2 = " + SaisieDoc.I2.ToString(provider) + " A");
                paragraphFN.AddLineBreak();
                paragraphFN.AddFormattedText("I3 = " + SaisieDoc.I3.ToString(provider) + " A");
                paragraphFN.AddLineBreak();
                paragraphFN.AddFormattedText("Soutirage = " + SaisieDoc.Soutirage.ToString(provider) + " kWh");
                paragraphFN.AddLineBreak();
                paragraphFN.AddFormattedText("Injection = " + SaisieDoc.Injection.ToString(provider) + " kWh");
                paragraphFN.AddLineBreak();
            }
        }

        /// <summary>
        /// Draws the stored waveforms as a MigraDoc line chart. Every series shares one
        /// voltage-scaled Y axis, with currents multiplied by VMax / IMax so that a current at IMax
        /// plots as high as a voltage at VMax. GenerateReport later draws the current tick labels
        /// on the right edge.
        /// </summary>
        private void BuildOndePage(Document doc)
        {
            Section paramSection = doc.AddSection();

            Paragraph paragraph = paramSection.AddParagraph();

            paragraph.Format.SpaceAfter = Unit.FromCentimeter(1);

            paragraph.AddFormattedText("Forme d'onde", TextFormat.Bold);
            paragraph.Format.Alignment = ParagraphAlignment.Center;

            MigraDoc.DocumentObjectModel.Shapes.Charts.Chart chart = paramSection.AddChart(MigraDoc.DocumentObjectModel.Shapes.Charts.ChartType.Line);

            chart.FooterArea.AddLegend();

            chart.Width = "18.5cm";
            chart.Height = "20cm";

            chart.XAxis.Title.Caption = "Evolution de la tension";
            chart.XAxis.MajorTickMark = MigraDoc.DocumentObjectModel.Shapes.Charts.TickMarkType.None;
            chart.XAxis.LineFormat.Width = 0.75;

            MigraDoc.DocumentObjectModel.Shapes.Charts.XSeries xSeries = chart.XValues.AddXSeries();

            // Uses the same range rule as ResizeAxis, with a floor of 50 for a small or zero VMax.
            // Example: VMax 230 gives ±500 and VMax 0 gives ±50.
            double limitV = MesuresDoc.VMax * 2;
            limitV /= 100;
            limitV = Math.Round(limitV);
            limitV *= 100;

            limitV = Math.Max(limitV, 50);

            chart.YAxis.MajorTickMark = MigraDoc.DocumentObjectModel.Shapes.Charts.TickMarkType.Outside;
            chart.YAxis.LineFormat.Width = 0.75;
            chart.YAxis.TickLabels.Format = "##0.# V";

            double ratioV = 1;

            // Above 1000 the axis switches to kV and every value is divided by ratioV, and a
            // second step switches to MV. Example: VMax 20000 gives 40000, shown as ±40 kV with
            // ratioV 1000.
            if (limitV > 1000)
            {
                chart.YAxis.TickLabels.Format = "##0.# kV";
                limitV /= 1000;
                ratioV = 1000;
            }

            if (limitV > 1000)
            {
                chart.YAxis.TickLabels.Format = "##0.# MV";
                limitV /= 1000;
                ratioV = 1000 * 1000;
            }

            chart.YAxis.MinimumScale = -limitV;
            chart.YAxis.MaximumScale = limitV;
            // Ten major ticks on each side of zero.
            chart.YAxis.MajorTick = limitV / 10;

            MigraDoc.DocumentObjectModel.Color[] Colors = new MigraDoc.DocumentObjectModel.Color[SeriesCount];
            for (int i = 0; i < SeriesCount; i++)
            {
                System.Windows.Media.Color smColor = ParamFresnel.ColorList[i];
                Colors[i] = new MigraDoc.DocumentObjectModel.Color(smColor.R, smColor.G, smColor.B);
            }

            String[] Labels = new string[] { "V1", "V2", "V3", "I1", "I2", "I3" };

            MigraDoc.DocumentObjectModel.Shapes.Charts.Series[] series = new MigraDoc.DocumentObjectModel.Shapes.Charts.Series[SeriesCount];
            for (int i = 0; i < SeriesCount; i++)
            {
                // A series is created only for an active channel, so series[i] stays null for
                // inactive ones. The sample loops below check ActiveList again before using
                // series[i].
                if (ParamFresnel.ActiveList[i])
                {
                    series[i] = chart.SeriesCollection.AddSeries();
                    series[i].MarkerStyle = MigraDoc.DocumentObjectModel.Shapes.Charts.MarkerStyle.None;
                    series[i].LineFormat.DashStyle = MigraDoc.DocumentObjectModel.Shapes.DashStyle.Solid;
                    series[i].LineFormat.Color = Colors[i];
                    series[i].LineFormat.Width = i < 3 ? 1.5 : 0;
                    series[i].Name = Labels[i];
                }
            }

            // An unnamed series of 200 zeros draws a black horizontal line at zero across the
            // chart.
            MigraDoc.DocumentObjectModel.Shapes.Charts.Series nullSeries = chart.SeriesCollection.AddSeries();
            nullSeries.MarkerStyle = MigraDoc.DocumentObjectModel.Shapes.Charts.MarkerStyle.None;
            nullSeries.LineFormat.DashStyle = MigraDoc.DocumentObjectModel.Shapes.DashStyle.Solid;
            nullSeries.LineFormat.Color = new MigraDoc.DocumentObjectModel.Color(0, 0, 0);
            nullSeries.Name = null;

            for (int i = 0; i < 200; i++)
            {
                nullSeries.Add(0);
            }

            for (int i = 0; i < 3; i++)
            {
                if (ParamFresnel.ActiveList[i])
                {
                    // A channel without exactly 200 stored samples is drawn flat at zero, which
                    // keeps every series aligned with the 200 X categories.
                    if (OndeDocs[i].Samples.Count == 200)
                    {
                        for (int j = 0; j < 200; j++)
                        {
                            series[i].Add((OndeDocs[i].Samples[j]) / ratioV);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < 200; j++)
                        {
                            series[i].Add(0);
                        }
                    }
                }
            }

            for (int i = 3; i < 6; i++)
            {
                if (ParamFresnel.ActiveList[i])
                {
                    if (OndeDocs[i].Samples.Count == 200)
                    {
                        for (int j = 0; j < 200; j++)
                        {
                            // Example: VMax 230 and IMax 5 give a factor of 46, so a 7.07 A sample
                            // plots at 325.2 on the voltage scale.
                            series[i].Add((OndeDocs[i].Samples[j] * (MesuresDoc.VMax / MesuresDoc.IMax)) / ratioV);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < 200; j++)
                        {
                            series[i].Add(0);
                        }
                    }
                }
            }


            // Labels every 20th sample with its time at two samples per millisecond, giving 0, 10
            // and so on up to 90 ms, and leaves the other categories blank.
            for (int i = 0; i < 200; i++)
            {
                if (i % 20 == 0)
                {
                    xSeries.Add(String.Format("{0} ms", i / 2));
                }
                else
                {
                    xSeries.AddBlank();
                }
            }
        }

        /// <summary>
        /// Only the path is stored; BuildFirstPage reads and parses the contact file when the
        /// report is built.
        /// </summary>
        public void LoadSenderPath(String fileName)
        {
            RapportDoc.SenderPath = fileName;
            OnPropertyChanged("RapportDoc");
        }

        public void LoadReceiverPath(String fileName)
        {
            RapportDoc.ReceiverPath = fileName;
            OnPropertyChanged("RapportDoc");
        }

        /// <summary>
        /// Builds the MigraDoc document from the sections selected by RapportDoc's Element flags
        /// and renders it. It then draws the Fresnel diagram and the waveform current axis with
        /// PdfSharp on the rendered pages, saves the file and opens it. Errors during rendering,
        /// drawing or saving are reported and logged in red.
        /// </summary>
        private void GenerateReport(String fileName)
        {
            PdfDocumentRenderer pdfRenderer = new PdfDocumentRenderer(false);
            Document document = new Document();

            pdfRenderer.Document = document;

            MigraDoc.DocumentObjectModel.Section section = document.AddSection();

            section.PageSetup.LeftMargin = Unit.FromCentimeter(0.5);
            section.PageSetup.RightMargin = Unit.FromCentimeter(0.5);
            section.PageSetup.TopMargin = Unit.FromCentimeter(2.5);
            section.PageSetup.BottomMargin = Unit.FromCentimeter(1.2);
            section.PageSetup.HeaderDistance = Unit.FromCentimeter(0.5);
            section.PageSetup.FooterDistance = Unit.FromCentimeter(0.5);

            MigraDoc.DocumentObjectModel.Border header_border = new MigraDoc.DocumentObjectModel.Border();

            header_border.Width = Unit.FromPoint(1);
            header_border.Color = MigraDoc.DocumentObjectModel.Colors.DarkGray;

            // The logo is embedded as a "base64:" image string for AddImage, so no temporary image
            // file is written.
            Stream logoStream = Utils.GetStreamFromResource("FenroTec.Files.logo_bleu.png");
            byte[] logoBytes = new byte[logoStream.Length];
            logoStream.Read(logoBytes, 0, (int)logoStream.Length);
            string logoBase64 = "base64:" + Convert.ToBase64String(logoBytes);

            Paragraph header = section.Headers.Primary.AddParagraph();

            header.Format.Alignment = ParagraphAlignment.Left;

            // Clears the built-in Header style and gives it one left tab at 14 cm, which is where
            // the header text after the logo starts.
            MigraDoc.DocumentObjectModel.Style style = document.Styles["Header"];
            style.ParagraphFormat.ClearAll();
            style.ParagraphFormat.TabStops.AddTabStop(Unit.FromCentimeter(14), TabAlignment.Left);

            header.AddImage(logoBase64);
            header.AddText("\tVBPocket+, Copyright EVDATRO 2025");
            header.AddLineBreak();

            header.Format.Borders.Bottom = header_border.Clone();

            Paragraph footer = section.Footers.Primary.AddParagraph();

            // The footer shows the current page number over the total page count.
            footer.AddPageField();
            footer.AddText("/");
            footer.AddNumPagesField();

            footer.Format.Borders.Top = header_border.Clone();

            footer.Format.Alignment = ParagraphAlignment.Center;

            BuildFirstPage(document, DateTime.Now);

            if (RapportDoc.ElementFresnel)
            {
                BuildFresnelPage(document);
            }

            if (RapportDoc.ElementGrandeurs)
            {
                BuildGrandeursPage(document);
            }

            if (RapportDoc.ElementMoyenne)
            {
                BuildMoyennePage(document);
            }

            if (RapportDoc.ElementManuel)
            {
                BuildManuelPage(document);
            }

            if (RapportDoc.ElementOnde)
            {
                BuildOndePage(document);
            }

            try
            {
                // Drawing below needs the rendered PdfDocument, so it must come after these two
                // calls and before Save.
                pdfRenderer.PrepareRenderPages();
                pdfRenderer.RenderDocument();

                if (RapportDoc.ElementFresnel)
                {
                    // The Fresnel section is the third page only when the first section fills page
                    // 1 and the comment section fills page 2.
                    XGraphics gfx = XGraphics.FromPdfPage(pdfRenderer.PdfDocument.Pages[2]);

                    XPen pen = new XPen(XColors.Black, 1);

                    // Circles of diameter 500 and 250 centred at (300, 400) match the 250- and
                    // 125-unit scales that UpdateFresnel uses for voltages and currents. The axes
                    // extend 10 units past the outer circle.
                    gfx.DrawEllipse(pen, 50, 150, 500, 500);
                    gfx.DrawEllipse(pen, 175, 275, 250, 250);

                    gfx.DrawLine(pen, 40, 400, 560, 400);
                    gfx.DrawLine(pen, 300, 140, 300, 660);

                    XFont xfont = new XFont("Times New Roman", 12, XFontStyleEx.Regular);

                    // A local copy of FresnelOffset's rule, so the PDF follows the same rotation
                    // setting and label placement as the screen.
                    int fresnelOffset = 90;

                    if (ParamFresnel.IsRotated)
                    {
                        fresnelOffset = 0;

                        gfx.DrawString("-90°", xfont, XBrushes.Black, 565, 400, XStringFormats.CenterLeft);
                        gfx.DrawString("0°", xfont, XBrushes.Black, 300, 135, XStringFormats.BottomCenter);
                        gfx.DrawString("180°", xfont, XBrushes.Black, 300, 665, XStringFormats.TopCenter);
                        gfx.DrawString("+90°", xfont, XBrushes.Black, 35, 400, XStringFormats.CenterRight);
                    }
                    else
                    {
                        gfx.DrawString("0°", xfont, XBrushes.Black, 565, 400, XStringFormats.CenterLeft);
                        gfx.DrawString("+90°", xfont, XBrushes.Black, 300, 135, XStringFormats.BottomCenter);
                        gfx.DrawString("-90°", xfont, XBrushes.Black, 300, 665, XStringFormats.TopCenter);
                        gfx.DrawString("180°", xfont, XBrushes.Black, 35, 400, XStringFormats.CenterRight);
                    }

                    // The arrows reuse ArrowAngles and ArrowLengths from the last UpdateFresnel,
                    // shifted to the page centre.
                    Point baseCenter = new Point(300, 400);

                    String[] Labels = new string[] { "V1", "V2", "V3", "I1", "I2", "I3" };

                    XColor[] Colors = new XColor[6];
                    for (int i = 0; i < 6; i++)
                    {
                        Color color = ParamFresnel.ColorList[i];
                        Colors[i] = XColor.FromArgb(color.A, color.R, color.G, color.B);
                    }

                    // Voltages get 2-point shafts with filled heads; the current loop below uses
                    // 1-point shafts with outlined heads.
                    for (int i = 0; i < 3; i++)
                    {
                        pen = new XPen(Colors[i], 2);
                        XSolidBrush solidBrush = new XSolidBrush(Colors[i]);

                        int pAngle = (int)ArrowAngles[i];
                        int pLength = (int)ArrowLengths[i];

                        Point arrowBase = PolarToCartesian(fresnelOffset + pAngle, (int)(pLength * 0.95));
                        arrowBase.Offset(baseCenter);

                        Point arrowSummit = PolarToCartesian(fresnelOffset + pAngle, pLength);
                        arrowSummit.Offset(baseCenter);

                        Point arrowBaseLeft = PolarToCartesian(fresnelOffset + pAngle - 2, (int)(pLength * 0.95));
                        arrowBaseLeft.Offset(baseCenter);

                        Point arrowBaseRight = PolarToCartesian(fresnelOffset + pAngle + 2, (int)(pLength * 0.95));
                        arrowBaseRight.Offset(baseCenter);

                        Point arrowText = PolarToCartesian(fresnelOffset + pAngle, pLength + 10);
                        arrowText.Offset(baseCenter);

                        gfx.DrawLine(pen, baseCenter.X, baseCenter.Y, arrowBase.X, arrowBase.Y);

                        gfx.DrawPolygon(solidBrush, new XPoint[]
                        {
                            new XPoint(arrowSummit.X, arrowSummit.Y), new XPoint(arrowBaseLeft.X, arrowBaseLeft.Y), new XPoint(arrowBaseRight.X, arrowBaseRight.Y)
                        }, XFillMode.Winding);

                        gfx.DrawString(Labels[i], xfont, solidBrush, arrowText.X, arrowText.Y, XStringFormats.Center);
                    }

                    for (int i = 3; i < 6; i++)
                    {
                        pen = new XPen(Colors[i], 1);
                        XSolidBrush solidBrush = new XSolidBrush(Colors[i]);

                        int pAngle = (int)ArrowAngles[i];
                        int pLength = (int)ArrowLengths[i];

                        Point arrowBase = PolarToCartesian(fresnelOffset + pAngle, (int)(pLength * 0.95));
                        arrowBase.Offset(baseCenter);

                        Point arrowSummit = PolarToCartesian(fresnelOffset + pAngle, pLength);
                        arrowSummit.Offset(baseCenter);

                        Point arrowBaseLeft = PolarToCartesian(fresnelOffset + pAngle - 2, (int)(pLength * 0.95));
                        arrowBaseLeft.Offset(baseCenter);

                        Point arrowBaseRight = PolarToCartesian(fresnelOffset + pAngle + 2, (int)(pLength * 0.95));
                        arrowBaseRight.Offset(baseCenter);

                        Point arrowText = PolarToCartesian(fresnelOffset + pAngle, pLength + 10);
                        arrowText.Offset(baseCenter);

                        gfx.DrawLine(pen, baseCenter.X, baseCenter.Y, arrowBase.X, arrowBase.Y);
                        // The four-point path returns to the tip, so the current arrowhead is
                        // drawn as a closed outline.
                        gfx.DrawLines(pen, new XPoint[]
                        {
                            new XPoint(arrowSummit.X, arrowSummit.Y), new XPoint(arrowBaseLeft.X, arrowBaseLeft.Y), new XPoint(arrowBaseRight.X, arrowBaseRight.Y), new XPoint(arrowSummit.X, arrowSummit.Y)
                        });

                        gfx.DrawString(Labels[i], xfont, solidBrush, arrowText.X, arrowText.Y, XStringFormats.Center);
                    }

                    // Prints the scale values of the outer circle at the top right of the diagram.
                    gfx.DrawString(MesuresDoc.FormatHighValue(MesuresDoc.VMax, "V"), xfont, XBrushes.Black, 520, 140, XStringFormats.CenterLeft);
                    gfx.DrawString(MesuresDoc.FormatHighValue(MesuresDoc.IMax, "A"), xfont, XBrushes.Black, 520, 155, XStringFormats.CenterLeft);

                }

                // Draws the current axis for the waveform chart on the last page at x 540. It has
                // 21 ticks 25.7 points apart, running from +upperLimitI down to -upperLimitI.
                // Example: IMax 5 gives 11 with a step of 1.1, so tick 10 reads 0 and tick 20
                // reads -11.
                if (RapportDoc.ElementOnde)
                {
                    XFont xfont = new XFont("Arial", 10, XFontStyleEx.Regular);
                    XGraphics gfx = XGraphics.FromPdfPage(pdfRenderer.PdfDocument.Pages[pdfRenderer.PdfDocument.Pages.Count - 1]);
                    XPen pen = new XPen(XColors.Black, 0.5);
                    int iAxisOriginX = 540;
                    int iAxisOriginY = 115;

                    gfx.DrawLine(pen, iAxisOriginX, iAxisOriginY, iAxisOriginX, 630);
                    // Uses the same formula as ResizeAxis's current range.
                    double upperLimitI = MesuresDoc.IMax * 2 + 1;
                    upperLimitI = Math.Round(upperLimitI, 1);
                    double limitStepI = upperLimitI / 10;

                    for (int i = 0; i < 21; i++)
                    {
                        double current = upperLimitI - i * limitStepI;
                        current = Math.Round(current, 1);
                        gfx.DrawLine(pen, iAxisOriginX, iAxisOriginY + 25.7 * i, iAxisOriginX + 5, iAxisOriginY + 25.7 * i);
                        gfx.DrawString(MesuresDoc.FormatHighValuePdf(current, "A"), xfont, XBrushes.Black, iAxisOriginX + 10, iAxisOriginY + 25.7 * i, XStringFormats.CenterLeft);
                    }

                }

                pdfRenderer.PdfDocument.Save(fileName);

                LogMessage = "Fichier de rapport géneré : " + fileName;
                OnPropertyChanged("LogMessage");
                LogColor = "LightGreen";
                OnPropertyChanged("LogColor");

                // UseShellExecute opens the saved PDF with whatever application the system
                // associates with it.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = fileName,
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                string caption = "Erreur lors de la generation du rapport pdf";
                MessageBoxImage icon = MessageBoxImage.Error;
                // The error box is shown on its own thread so the status update below runs without
                // waiting for the user.
                new Thread(() =>
                {
                    MessageBox.Show(e.Message, caption, MessageBoxButton.OK, icon, MessageBoxResult.OK);
                }).Start();

                LogMessage = "Echec de géneration du rapport";
                OnPropertyChanged("LogMessage");
                LogColor = "IndianRed";
                OnPropertyChanged("LogColor");
            }


        }


        private ContactDoc _contact = new ContactDoc();
        public ContactDoc Contact
        {
            get { return _contact; }
            set
            {
                // Compares by reference, so assigning a different object with equal contents still
                // raises the notification.
                if (value != _contact)
                {
                    _contact = value;
                    OnPropertyChanged("Contact");
                }
            }
        }

        public ICommand ClickContactLoad
        {
            get
            {
                if (_contactsLoad == null)
                {
                    _contactsLoad = new RelayCommand(param => this.LoadFileDialog(param, ContactExtension, ContactFilter, this.LoadContactLayout), param => true);
                }
                return _contactsLoad;
            }
        }

        public ICommand ClickContactSave
        {
            get
            {
                if (_contactsSave == null)
                {
                    _contactsSave = new RelayCommand(param => this.SaveFileDialog(param, ContactExtension, ContactFilter, this.SaveContactLayout, GetContactDefaultName()), param => true);
                }
                return _contactsSave;
            }
        }

        public ICommand ClickContactNew
        {
            get
            {
                if (_contactsNew == null)
                {
                    _contactsNew = new RelayCommand(param => this.NewContact(param), param => true);
                }
                return _contactsNew;
            }
        }

        /// <summary>
        /// Suggests a file name: Name_Surname when both are set, otherwise whichever one is set,
        /// otherwise empty. Whitespace-only values count as unset. Example: Name "A" and Surname
        /// "B" give "A_B".
        /// </summary>
        private String GetContactDefaultName()
        {
            String retour = string.Empty;
            if (!string.IsNullOrWhiteSpace(Contact.Name) && !string.IsNullOrWhiteSpace(Contact.Surname))
            {
                retour = Contact.Name + "_" + Contact.Surname;
            }
            else if (!string.IsNullOrWhiteSpace(Contact.Name))
            {
                retour = Contact.Name;
            }
            else if (!string.IsNullOrWhiteSpace(Contact.Surname))
            {
                retour += Contact.Surname;
            }

            return retour;
        }

        public void InitContact()
        {
        }

        public void LoadContactLayout(String fileName)
        {
            string data = File.ReadAllText(fileName);
            var ser = new JavaScriptSerializer();
            try
            {
                // On a deserialization error, the current contact is kept.
                Contact = ser.Deserialize<ContactDoc>(data);
                OnPropertyChanged("Contact");
            }
            catch (Exception e)
            {
                MessageBox.Show("Erreur de chargement du fichier " + fileName + " : \n\n " + e.Message);
            }
        }

        public void SaveContactLayout(String fileName)
        {
            var ser = new JavaScriptSerializer();
            File.WriteAllText(fileName, ser.Serialize(Contact));
        }

        public void NewContact(object param)
        {
            Contact = new ContactDoc();
        }

        public ObservableCollection<String> SerialCOMPorts { get; set; }

        public String SelectedCOMPort { get; set; }

        /// <summary>
        /// Keys are averaging durations in minutes; ComputeAvg uses the selected key directly as a
        /// TimeSpan in minutes.
        /// </summary>
        public Dictionary<int, String> AvgTimes { get; set; }

        public int SelectedAvgTime { get; set; }

        /// <summary>
        /// Counts A01 frames since ComputeAvg started. CommandA01Received uses it as the ring index
        /// before incrementing it.
        /// </summary>
        public int AvgFramesReceived { get; set; }

        public Func<double, string> DecimalFormatter { get; set; }

        public String ConnexionColor { get; set; }

        public String LogColor { get; set; }

        public String LogMessage { get; set; }

        public String ContextComment { get; set; }

        /// <summary>
        /// False while Connexion is opening the port, so the view can block a second connection
        /// attempt.
        /// </summary>
        public bool ConnexionPossible { get; set; }

        /// <summary>
        /// False during an averaging run; CancelAvg and averageFinished_Tick set it back to true.
        /// </summary>
        public bool AveragePossible { get; set; }

        public String Mesures { get; set; }

        public Label LogLabel { get; set; }

        private ICommand _saveContext;
        private ICommand _loadContext;
        private ICommand _contactsLoad;
        private ICommand _contactsSave;
        private ICommand _contactsNew;

        private ICommand _connexion;
        private ICommand _deconnexion;
        private ICommand _showHelp;
        private ICommand _closeApp;
        private ICommand _minimizeApp;
        private ICommand _maximizeApp;
        private ICommand _computeAvg;
        private ICommand _cancelAvg;


        private ICommand _reportLoad;
        private ICommand _reportSave;
        private ICommand _reportGenerate;
        private ICommand _senderLoad;
        private ICommand _receiverLoad;

        public ICommand ClickSaveContext
        {
            get
            {
                if (_saveContext == null)
                {
                    // Saving a context always asks for a comment first and stores it in
                    // ContextComment before the file dialog opens.
                    _saveContext = new RelayCommand(param => this.AskComment(param), param => true);
                }
                return _saveContext;
            }
        }

        public ICommand ClickLoadContext
        {
            get
            {
                if (_loadContext == null)
                {
                    // Uses the async dialog so that LoadContext's disconnect is awaited before the
                    // documents are replaced.
                    _loadContext = new RelayCommand(param => this.LoadFileDialogAsync(param, ContextExtension, ContextFilter, this.LoadContext), param => true);
                }
                return _loadContext;
            }
        }

        public ICommand ClickConnexion
        {
            get
            {
                if (_connexion == null)
                {
                    _connexion = new RelayCommand(param => this.Connexion(param), param => true);
                }
                return _connexion;
            }
        }

        public ICommand ClickDeconnexion
        {
            get
            {
                if (_deconnexion == null)
                {
                    _deconnexion = new RelayCommand(param => this.Deconnexion(param), param => true);
                }
                return _deconnexion;
            }
        }

        public ICommand ClickShowHelp
        {
            get
            {
                if (_showHelp == null)
                {
                    _showHelp = new RelayCommand(param => this.ShowHelp(param), param => true);
                }
                return _showHelp;
            }
        }
        public ICommand ClickCloseApp
        {
            get
            {
                if (_closeApp == null)
                {
                    _closeApp = new RelayCommand(param => this.CloseApp(param), param => true);
                }
                return _closeApp;
            }
        }
        public ICommand ClickMinimizeApp
        {
            get
            {
                if (_minimizeApp == null)
                {
                    _minimizeApp = new RelayCommand(param => this.MinimizeApp(param), param => true);
                }
                return _minimizeApp;
            }
        }
        public ICommand ClickMaximizeApp
        {
            get
            {
                if (_maximizeApp == null)
                {
                    _maximizeApp = new RelayCommand(param => this.MaximizeApp(param), param => true);
                }
                return _maximizeApp;
            }
        }

        public ICommand ClickComputeAvg
        {
            get
            {
                if (_computeAvg == null)
                {
                    _computeAvg = new RelayCommand(param => this.ComputeAvg(param), param => true);
                }
                return _computeAvg;
            }
        }

        public ICommand ClickCancelAvg
        {
            get
            {
                if (_cancelAvg == null)
                {
                    _cancelAvg = new RelayCommand(param => this.CancelAvg(param), param => true);
                }
                return _cancelAvg;
            }
        }

        private void ShowHelp(object param)
        {
            // Opens help modally, so the main window waits until help is closed.
            HelpWindow.ShowDialog();
        }

        private void CloseApp(object param)
        {
            // Closes the main window first and then ends the application.
            MainWindow.Close();
            Application.Current.Shutdown();
        }

        private void MinimizeApp(object param)
        {
            MainWindow.WindowState = WindowState.Minimized;
        }

        private void MaximizeApp(object param)
        {
            if (MainWindow.WindowState == WindowState.Maximized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            else
            {
                MainWindow.WindowState = WindowState.Maximized;
            }
        }

        private HelpWindow HelpWindow;
        private AverageWindow AverageWindow;


        private DispatcherTimer DateTimeTimer;
        /// <summary>
        /// Polls the device every three seconds while a port is open.
        /// </summary>
        private DispatcherTimer SerialTimer;
        /// <summary>
        /// Watchdog that checks every five seconds whether any frame was completed.
        /// </summary>
        private DispatcherTimer ActiveTimer;
        /// <summary>
        /// One-shot timer whose interval ComputeAvg sets to the chosen number of minutes; its tick
        /// handler stops it.
        /// </summary>
        private DispatcherTimer AverageTimer;

        /// <summary>
        /// Replaced by a new instance on every Connexion; the one created in the constructor is
        /// never opened.
        /// </summary>
        private SerialPort SerialPort;

        public MainWindow MainWindow;

        public TabControl Tabs;

        private Dispatcher _dispatcher;

        private String _dateHeureSysteme;

        private String BaseFolder;

        /// <summary>
        /// Only the clock timer starts here; the polling and watchdog timers start once a port is
        /// open. Handlers are registered under the same keys as CommandLengths, so every frame
        /// length the reader knows has a handler.
        /// </summary>
        public MainViewModel(Dispatcher dispatcher, String baseFolder)
        {
            _dispatcher = dispatcher;
            BaseFolder = baseFolder;

            DateTimeTimer = new DispatcherTimer();
            DateTimeTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            DateTimeTimer.Interval = new TimeSpan(0, 0, 1);
            DateTimeTimer.Start();

            SerialTimer = new DispatcherTimer();
            SerialTimer.Tick += new EventHandler(serialSends_Tick);
            SerialTimer.Interval = new TimeSpan(0, 0, 3);

            ActiveTimer = new DispatcherTimer();
            ActiveTimer.Tick += new EventHandler(active_Tick);
            ActiveTimer.Interval = new TimeSpan(0, 0, 5);

            AverageTimer = new DispatcherTimer();
            AverageTimer.Tick += new EventHandler(averageFinished_Tick);

            AveragePossible = true;

            DecimalFormatter = value => value.ToString("N2");

            HelpWindow = new HelpWindow();
            HelpWindow.Owner = null;
            SerialPort = new SerialPort();

            CommandHandlers.Add(CmdHashA01, CommandA01Received);
            CommandHandlers.Add(CmdHashF0x, CommandF0xReceived);
            CommandHandlers.Add(CmdHashCFG, CommandCFGReceived);
            CommandHandlers.Add(CmdHashAJx, CommandAJxReceived);

            ConnexionColor = Color_off;
            OnPropertyChanged("ConnexionColor");

            LogColor = "LightGray";
            OnPropertyChanged("LogColor");

            ConnexionPossible = true;
            OnPropertyChanged("ConnexionPossible");

            SerialCOMPorts = new ObservableCollection<String>();

            // With selectLast true, the highest-numbered available port is preselected.
            RefreshCOMSerial(true);

            AvgTimes = new Dictionary<int, String>();
            AvgTimes.Add(1, "1 min");
            AvgTimes.Add(5, "5 min");
            AvgTimes.Add(10, "10 min");
            AvgTimes.Add(15, "15 min");

            // Defaults to the longest option, 15 minutes.
            SelectedAvgTime = 15;

            // Order matters: InitGraphique creates SeriesGraph and the OndeDocs entries before
            // InitDiagramme's layout load calls RefreshGraph.
            InitAppareil();
            InitGraphique();
            InitCalibration();
            InitStandard();
            InitDiagramme();
            InitContact();
        }

        public void StopAutoSend()
        {
            SerialTimer.Stop();
            ActiveTimer.Stop();
        }

        /// <summary>
        /// Polling starts only with an open port, so a failed Open leaves both timers stopped.
        /// </summary>
        public void StartAutoSend()
        {
            if (SerialPort.IsOpen)
            {
                SerialTimer.Start();
                ActiveTimer.Start();
            }
        }

        public String DateHeureSysteme
        {
            get { return _dateHeureSysteme; }
            set
            {
                if (value == _dateHeureSysteme)
                {
                    return;
                }
                _dateHeureSysteme = value;
                OnPropertyChanged("DateHeureSysteme");
            }
        }

        /// <summary>
        /// Renders the element at 96 DPI into a bitmap of the given width, sized to its laid-out
        /// height plus heightOffset, and writes it as a PNG, replacing any existing file of that
        /// name.
        /// </summary>
        private void EncodeVisual(FrameworkElement visual, string fileName, int width, int heightOffset = 0)
        {
            var bmp = new RenderTargetBitmap(width, (int)visual.ActualHeight + heightOffset, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            var frame = BitmapFrame.Create(bmp);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(frame);

            var stream = File.Create(fileName);
            encoder.Save(stream);
            stream.Close();
        }

        /// <summary>
        /// The action runs only when the user confirms the dialog; cancelling does nothing.
        /// </summary>
        private void LoadFileDialog(object param, String extension, String filter, Action<String> action)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = extension;
            dlg.Filter = filter;

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                action(dlg.FileName);
            }
        }

        /// <summary>
        /// Same as LoadFileDialog, except that the action is awaited, so the command completes only
        /// after the load has finished.
        /// </summary>
        private async Task LoadFileDialogAsync(object param, String extension, String filter, Func<String, Task> action)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = extension;
            dlg.Filter = filter;

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                await action(dlg.FileName);
            }
        }

        /// <summary>
        /// The save dialog appears only after the comment window is confirmed. The typed comment is
        /// kept in ContextComment for SaveContext.
        /// </summary>
        private void AskComment(object param)
        {
            CommentWindow win = new CommentWindow();
            win.Comment.Focus();
            if (win.ShowDialog() == true)
            {
                ContextComment = win.Comment.Text;

                SaveFileDialog(param, ContextExtension, ContextFilter, this.SaveContext);
            }
        }

        /// <summary>
        /// name pre-fills the file name box; an empty name leaves the box blank.
        /// </summary>
        private void SaveFileDialog(object param, String extension, String filter, Action<String> action, String name = "")
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = extension;
            dlg.Filter = filter;
            dlg.FileName = name;

            bool? result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                action(dlg.FileName);
            }
        }

        /// <summary>
        /// Disconnects first, which stops the polling timers and closes the port before the
        /// documents are read. It then writes every document, together with the date, comment and
        /// port, as one JSON ContextDoc.
        /// </summary>
        private async void SaveContext(String fileName)
        {
            await Deconnexion(null);

            var ctx = new ContextDoc();

            ctx.Date = DateTime.Now;
            ctx.Comment = ContextComment;
            ctx.COMPort = SelectedCOMPort;

            ctx.Config = ConfigDoc;
            ctx.Saisie = SaisieDoc;
            ctx.ParamFresnel = ParamFresnel;
            ctx.Mesures = MesuresDoc;
            ctx.Moyennes = AvgMesuresDoc;
            ctx.Rapport = RapportDoc;
            ctx.Contact = Contact;
            ctx.Ajustage = AjustageDoc;
            ctx.Ondes = OndeDocs;

            JavaScriptSerializer ser = new JavaScriptSerializer();

            File.WriteAllText(fileName, ser.Serialize(ctx));

            LogMessage = "Fichier d'enregistrement sauvegardé : " + fileName;
            OnPropertyChanged("LogMessage");
            LogColor = "LightGreen";
            OnPropertyChanged("LogColor");

            OnPropertyChanged("ContextComment");
        }

        /// <summary>
        /// Loading from a live connection asks first, because it disconnects. It then replaces
        /// every document with the saved ones and refreshes the text, arrows and chart.
        /// </summary>
        public async Task LoadContext(String fileName)
        {
            String data = File.ReadAllText(fileName);
            var ser = new JavaScriptSerializer();
            if (ConnexionColor == Color_on)
            {
                if (MessageBox.Show("Le chargement du fichier va terminer la connexion active. Voullez vous continuer ?", "Déconnexion", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    LogMessage = "Chargement annulé";
                    OnPropertyChanged("LogMessage");
                    LogColor = "LightGreen";
                    OnPropertyChanged("LogColor");
                    return;
                }
            }
            try
            {
                await Deconnexion(null);
                var ctx = ser.Deserialize<ContextDoc>(data);
                ConfigDoc = ctx.Config;
                SaisieDoc = ctx.Saisie;
                ParamFresnel = ctx.ParamFresnel;
                MesuresDoc = ctx.Mesures;
                AvgMesuresDoc = ctx.Moyennes;
                RapportDoc = ctx.Rapport;
                Contact = ctx.Contact;
                AjustageDoc = ctx.Ajustage;
                ContextComment = ctx.Comment;
                SelectedCOMPort = ctx.COMPort;
                for (int i = 0; i < SeriesCount; i++)
                {
                    OndeDocs[i] = ctx.Ondes[i];
                    // Waveforms shorter than 200 samples are padded with zeros, so LoadFromDocs
                    // and BuildOndePage can read 200 entries.
                    while (OndeDocs[i].Samples.Count < 200)
                    {
                        OndeDocs[i].Samples.Add(0);
                    }
                }
                OnPropertyChanged("ConfigDoc");
                OnPropertyChanged("SelectedCOMPort");
                OnPropertyChanged("SaisieDoc");
                OnPropertyChanged("ParamFresnel");
                OnPropertyChanged("RapportDoc");
                OnPropertyChanged("Contact");
                OnPropertyChanged("AjustageDoc");
                OnPropertyChanged("MesuresDoc");
                OnPropertyChanged("ContextComment");

                // The display string is rebuilt from the loaded measurements, because Mesures
                // itself is not part of the saved context.
                Mesures = MesuresDoc.FormatToDisplay();

                RefreshFresnel(null);

                OnPropertyChanged("Mesures");

                LoadFromDocs();

                // LoadFromDocs still used the previous visibility flags, so RefreshGraph runs
                // afterwards to apply the loaded ones and clear any series that is now hidden.
                RefreshGraph(null);

                LogMessage = "Fichier d'enregistrement chargé : " + fileName;
                OnPropertyChanged("LogMessage");
                LogColor = "LightGreen";
                OnPropertyChanged("LogColor");
            }
            catch (Exception e)
            {
                MessageBox.Show("Erreur de chargement du fichier " + fileName + " : \n\n " + e.Message);
            }
        }

        /// <summary>
        /// Starts an averaging run. It resets the count and the previous result, opens the progress
        /// window (whose presence makes CommandA01Received fill the ring) and sets AverageTimer to
        /// the chosen number of minutes. Example: 15 minutes with one A01 request per 3-second tick
        /// gives up to about 300 frames, the ring size.
        /// </summary>
        private void ComputeAvg(object param)
        {
            AveragePossible = false;
            AvgFramesReceived = 0;
            AvgMesuresDoc = null;
            OnPropertyChanged("AveragePossible");

            AverageWindow = new AverageWindow();
            AverageWindow.InitWithContext(String.Format("Calcul des valeurs moyennes sur {0} min...", SelectedAvgTime), String.Format("Trames reçues : {0}", AvgFramesReceived), this);
            AverageWindow.Owner = MainWindow;
            AverageWindow.Show();

            AverageTimer.Interval = new TimeSpan(0, SelectedAvgTime, 0);
            AverageTimer.Start();
        }

        //Pour annuler le calcul des valeurs moyennes
        private void CancelAvg(object param)
        {
            // Nulling AverageWindow stops CommandA01Received from filling the ring right away, and
            // no average is produced.
            AverageWindow.Close();
            AverageWindow = null;
            AverageTimer.Stop();
            AveragePossible = true;
            AvgFramesReceived = 0;
            AvgMesuresDoc = null;
            OnPropertyChanged("AveragePossible");
        }

        /// <summary>
        /// Reopens the chosen port at 115200 baud on a worker thread while a loading window is
        /// shown. The form is cleared and MustUpdateConfig set, so the first valid CFG reply fills
        /// it again. The status turns green only when CommandReceived completes a frame.
        /// </summary>
        private async Task Connexion(object param)
        {
            ConnexionPossible = false;
            OnPropertyChanged("ConnexionPossible");

            ContextComment = string.Empty;
            OnPropertyChanged("ContextComment");

            MustUpdateConfig = true;
            ConfigDoc.Clear();
            OnPropertyChanged("ConfigDoc");
            //adding the loading window
            LoadingWindow = new LoadingWindow("Connexion en cours");
            LoadingWindow.Owner = MainWindow;
            //showing the loading window
            LoadingWindow.Show();

            await Task.Run(() =>
            {
                try
                {
                    StopAutoSend();
                    if (SerialPort.IsOpen)
                    {
                        // An already open port is flushed and closed, then replaced by a new
                        // SerialPort instance.
                        SerialPort.DiscardInBuffer();
                        SerialPort.DiscardOutBuffer();
                        SerialPort.Close();
                    }
                    SerialPort = new SerialPort(SelectedCOMPort, 115200);
                    SerialPort.Open();
                    // DataReceived fires once at least 10 bytes are waiting, and CommandReceived
                    // then completes frames across as many events as it needs.
                    SerialPort.ReceivedBytesThreshold = 10;
                    SerialPort.DataReceived += CommandReceived;
                    SerialPort.ReadTimeout = 1000;
                    SerialPort.WriteTimeout = 1000;

                    // The first CFG request is sent right away instead of waiting for the first
                    // three-second tick.
                    CommandCFG(null);
                    StartAutoSend();
                }
                catch (Exception)
                {
                    ConnexionColor = Color_off;
                    OnPropertyChanged("ConnexionColor");
                    LogColor = "IndianRed";
                    OnPropertyChanged("LogColor");
                    LogMessage = "Connexion inactive";
                    OnPropertyChanged("LogMessage");
                }
            });

            ConnexionPossible = true;
            OnPropertyChanged("ConnexionPossible");
            LoadingWindow.Close();     
        }

        /// <summary>
        /// Stops both polling timers and closes the port on a worker thread, swallowing errors. It
        /// then always shows the red inactive status and re-enables connecting.
        /// </summary>
        private async Task Deconnexion(object param)
        {

            await Task.Run(() =>
            {
                try
                {
                    StopAutoSend();
                    if (SerialPort.IsOpen)
                    {
                        SerialPort.DiscardInBuffer();
                        SerialPort.DiscardOutBuffer();
                        SerialPort.Close();
                    }
                }
                catch (Exception)
                {
                }
            });

            ConnexionColor = Color_off;
            OnPropertyChanged("ConnexionColor");
            RecvFrame = 0;

            LogColor = "IndianRed";
            OnPropertyChanged("LogColor");
            LogMessage = "Connexion inactive";
            OnPropertyChanged("LogMessage");
            ConnexionPossible = true;
            OnPropertyChanged("ConnexionPossible");

        }

        /// <summary>
        /// Sorts the ports by the first number in their name, so COM10 follows COM9. The loop
        /// leaves the highest-numbered port selected, and selectLast false restores the previous
        /// choice. A name without digits makes int.Parse throw before any port is added, so the
        /// list stays empty.
        /// </summary>
        public void RefreshCOMSerial(bool selectLast)
        {
            String prev = SelectedCOMPort;
            SerialCOMPorts.Clear();
            try
            {
                foreach(String port in SerialPort.GetPortNames().OrderBy(p => int.Parse(Regex.Match(p, @"\d+").Value)).ToArray())
                {
                    SerialCOMPorts.Add(port);
                    SelectedCOMPort = port;
                }

                if (!selectLast)
                {
                    SelectedCOMPort = prev;
                }

                OnPropertyChanged("SelectedCOMPort");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each key is formed from a frame's first two bytes, first byte high. CommandLengths and
        /// CommandHandlers must use the same four keys.
        /// </summary>
        private const ushort CmdHashA01 = 0x4130;
        private const ushort CmdHashF0x = 0x4630;
        private const ushort CmdHashCFG = 0x4346;
        private const ushort CmdHashAJx = 0x414A;

        private Dictionary<ushort, System.Action<byte[]>> CommandHandlers = new Dictionary<ushort, System.Action<byte[]>>();

        /// <summary>
        /// Total frame lengths, including the three header bytes read first. RcvBuffer is sized for
        /// the longest, 418.
        /// </summary>
        private readonly Dictionary<ushort, int> CommandLengths = new Dictionary<ushort, int>
        {
            { CmdHashA01, 238 },
            { CmdHashF0x, 418 },
            { CmdHashCFG, 119 },
            { CmdHashAJx, 14 }
        };

        /// <summary>
        /// Created by InitGraphique and replaced by LoadContext, in the same index order as
        /// SeriesName.
        /// </summary>
        private OndeDoc[] OndeDocs = new OndeDoc[SeriesCount];

        /// <summary>
        /// A single buffer reused for every frame. Handlers receive this array and run
        /// synchronously, so they finish with it before the next frame is read into it.
        /// </summary>
        private byte[] RcvBuffer = new byte[418];

        /// <summary>
        /// 0 means no header has been read yet; any other value means the header is in RcvBuffer
        /// and the body is still awaited.
        /// </summary>
        private ushort cmdHash = 0x0;

        /// <summary>
        /// Frames completed since the last watchdog tick; active_Tick reads and resets it.
        /// </summary>
        int RecvFrame = 0;

        /// <summary>
        /// A two-phase frame reader. It first waits for three header bytes and forms the key from
        /// bytes 0 and 1, then waits until the rest of that key's fixed length is buffered and
        /// reads it in one go. cmdHash carries this state across events. Example: for an A01 frame
        /// it waits until 235 body bytes are buffered and reads them into RcvBuffer[3..237].
        /// </summary>
        private void CommandReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (cmdHash == 0)
                {
                    if (SerialPort.BytesToRead >= 3)
                    {
                        SerialPort.Read(RcvBuffer, 0, 3);
                        cmdHash = RcvBuffer[0];
                        cmdHash <<= 8;
                        cmdHash |= RcvBuffer[1];
                    }
                }

                // Use the actual byte count
                if (CommandLengths.TryGetValue(cmdHash, out int length))
                {
                    // At most one frame is completed per event; bytes past it stay in the port
                    // buffer for a later event.
                    if (SerialPort.BytesToRead >= length - 3)
                    {
                        SerialPort.Read(RcvBuffer, 3, length - 3);
                        CommandHandlers[cmdHash](RcvBuffer);
                        cmdHash = 0;
                        RecvFrame++;
                        // The log text changes only on the transition to connected, while the
                        // green indicator is set again on every frame.
                        if (ConnexionColor != Color_on)
                        {
                            LogMessage = "Connecté";
                            OnPropertyChanged("LogMessage");
                            LogColor = "LightGreen";
                            OnPropertyChanged("LogColor");
                        }
                        ConnexionColor = Color_on;
                        OnPropertyChanged("ConnexionColor");
                    }
                }
                else if (cmdHash != 0)
                {
                    // Unknown command - clear buffer
                    SerialPort.ReadExisting();
                    Array.Clear(RcvBuffer, 0, RcvBuffer.Length);
                    // Resetting the key makes the next event treat its first three bytes as a new
                    // header.
                    cmdHash = 0;
                }
            }
            catch (Exception)
            {
                // Any read or handler error drops the partial frame, and the next event starts
                // with a new header.
                cmdHash = 0;
            }
        }


        /// <summary>
        /// Runs every second on the UI thread, updating the clock and, during averaging, the frame
        /// count shown in the progress window.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            DateHeureSysteme = System.DateTime.Now.ToString("d MMMM yyyy HH:mm:ss");

            if (AverageWindow != null)
            {
                AverageWindow.Progress.Content = String.Format("Trames reçues : {0}", AvgFramesReceived);
            }
        }

        /// <summary>
        /// Every three seconds it first sends any queued PRG built from OldConf, then polls CFG,
        /// measurements and all six waveforms in that order. Errors are swallowed so the timer
        /// keeps running.
        /// </summary>
        private async void serialSends_Tick(object sender, EventArgs e)
        {
            try
            {
                if (MustProgramDevice)
                {
                    await ComVBP.SendCommandAsync(SerialPort, "PRG", OldConf.SaveToPRG());
                    // The flags are set only after the PRG was sent, so the following CFG reply
                    // refills the form and confirms the result. If sending throws,
                    // MustProgramDevice stays true and the PRG is sent again on the next tick.
                    await Task.Delay(500);
                    MustUpdateConfig = true;
                    MustConfirmConfig = true;
                    MustProgramDevice = false;
                }

                await CommandCFG(null);
                await CommandA01(null);
                await CommandF0x(null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When no frame was completed since the last tick, the status turns red; the counter then
        /// restarts for the next window.
        /// </summary>
        private void active_Tick(object sender, EventArgs e)
        {
            if (RecvFrame == 0)
            {
                ConnexionColor = Color_off;
                OnPropertyChanged("ConnexionColor");
                LogColor = "IndianRed";
                OnPropertyChanged("LogColor");
                LogMessage = "Connexion inactive";
                OnPropertyChanged("LogMessage");
            }
            RecvFrame = 0;
        }

        private void averageFinished_Tick(object sender, EventArgs e)
        {
            AverageWindow.Close();
            AverageWindow = null;
            AverageTimer.Stop();
            AveragePossible = true;
            OnPropertyChanged("AveragePossible");

            if (AvgFramesReceived == 0)
            {
                return;
            }

            // Past 300 frames the ring holds the last 300, so only the filled slots are averaged.
            AvgFramesReceived = Math.Min(AvgFramesReceived, ArrayMesures.Length);

            // Only V1 to V3, I1 to I4, P1 to P3 and PT are summed; every other field keeps the
            // value of a new MesuresDoc.
            AvgMesuresDoc = new MesuresDoc();

            for (int i = 0; i < AvgFramesReceived; i++)
            {
                AvgMesuresDoc.V1 += ArrayMesures[i].V1;
                AvgMesuresDoc.V2 += ArrayMesures[i].V2;
                AvgMesuresDoc.V3 += ArrayMesures[i].V3;

                AvgMesuresDoc.I1 += ArrayMesures[i].I1;
                AvgMesuresDoc.I2 += ArrayMesures[i].I2;
                AvgMesuresDoc.I3 += ArrayMesures[i].I3;
                AvgMesuresDoc.I4 += ArrayMesures[i].I4;

                AvgMesuresDoc.P1 += ArrayMesures[i].P1;
                AvgMesuresDoc.P2 += ArrayMesures[i].P2;
                AvgMesuresDoc.P3 += ArrayMesures[i].P3;
                AvgMesuresDoc.PT += ArrayMesures[i].PT;
            }

            // Each field is an arithmetic mean. Example: three frames with V1 at 229, 230 and 231
            // give 230.
            AvgMesuresDoc.V1 /= AvgFramesReceived;
            AvgMesuresDoc.V2 /= AvgFramesReceived;
            AvgMesuresDoc.V3 /= AvgFramesReceived;

            AvgMesuresDoc.I1 /= AvgFramesReceived;
            AvgMesuresDoc.I2 /= AvgFramesReceived;
            AvgMesuresDoc.I3 /= AvgFramesReceived;
            AvgMesuresDoc.I4 /= AvgFramesReceived;

            AvgMesuresDoc.P1 /= AvgFramesReceived;
            AvgMesuresDoc.P2 /= AvgFramesReceived;
            AvgMesuresDoc.P3 /= AvgFramesReceived;
            AvgMesuresDoc.PT /= AvgFramesReceived;

            AvgResult.SetValues(AvgMesuresDoc);
            AvgResult.Hide();
            AvgResult.Show();
        }
    }
}
