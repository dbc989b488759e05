/*
 * Main window of a motion-platform emulator, which builds the 3D view (in metres) and the
 * kinematic structure (in millimetres) from the hardware settings. It loads calibration for the
 * default device serial number, creates the emulated base and turntable, starts the device-search
 * responder and then installs the view model as DataContext. Once the DataContext is set, incoming
 * UDP data drives the 3D pose through the view model's event. The sliders drive the pose directly
 * in pose mode, or through forward kinematics from actuator strokes in stroke mode. A per-frame
 * rendering hook publishes the frame rate, and closing the window unsubscribes the static language
 * event and disposes the responder and the turntable.
 */
using HelixToolkit.Wpf;
using MathNet.Numerics;
using MahApps.Metro.Controls;
using MotionHost.Core.kinematic;
using MotionHost.ThreeD;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Emulator
{
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// The view model currently subscribed to, kept so its PropertyChanged handler can be
        /// detached when the DataContext is replaced.
        /// </summary>
        private MainWindowViewModel _vm;
        /// <summary>
        /// Structure geometry in millimetres, shared by the emulated base and by every
        /// forward-kinematics call in stroke mode. It is filled in the constructor before the base
        /// is created from it.
        /// </summary>
        private readonly StructureData _motionBaseStructureData = new StructureData();

        // FPS calculation, updated by CompositionTarget.Rendering
        private readonly Stopwatch _fpsStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Frames counted since the stopwatch was last restarted; reset to zero each time the rate
        /// is published.
        /// </summary>
        private int _frameCount;
        /// <summary>
        /// Backing field for CurrentFps.
        /// </summary>
        private int hw;

        /// <summary>
        /// The setter raises PropertyChanged only when the value differs from the stored one.
        /// </summary>
        public int CurrentFps
        {
            get => hw;
            private set
            {
                if (hw == value) return;
                hw = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Held only so OnClosed can dispose the turntable.
        /// </summary>
        private TurntableEmulator _turntable;

        // Answers the host's "Device Search" broadcast (UDP 10255) for the emulated devices.
        private DeviceSearchResponder _searchResponder;

        // Pose computed from the actuator strokes and the forward-kinematics workspace it reuses.
        private float[] _pose = new float[6];
        /// <summary>
        /// Reused on every forward-kinematics call; _pose is also fed back as the starting guess
        /// for the next solve, so consecutive stroke changes start from the last solution.
        /// </summary>
        private StewartKinematicV2.FkWorkspace _ws = new StewartKinematicV2.FkWorkspace();

        /// <summary>
        /// The order matters: ViewModel events are hooked before DataContext is assigned at the
        /// end, so the handler sees that first assignment.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ApplyMenuLanguage();
            LanguageChanger.LanguageChanged += HandleLanguageChanged;
            CompositionTarget.Rendering += OnRendering;

            // The callback receives a model group and adds one extra STL mesh to it. A missing
            // file or a first child that is not a GeometryModel3D throws inside the callback.
            SixDof3DView.InitExtModels = ra =>
            {
                string basePath = Path.Combine(AppContext.BaseDirectory, "Models");
                string modelPath = Path.Combine(basePath, "ZALROVEX.stl");

                // This throws if the STL file is missing from the Models folder beside the
                // program.
                Model3DGroup m3g = new ModelImporter().Load(modelPath);
                MaterialGroup mg = new MaterialGroup();
                mg.Children.Add(new EmissiveMaterial(new SolidColorBrush(Colors.DodgerBlue)));
                mg.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.DodgerBlue)));
                mg.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.DodgerBlue), 100));
                // Freezing makes the material group immutable, so the same instance can serve as
                // both front and back material.
                mg.Freeze();
                GeometryModel3D gModel = (GeometryModel3D)m3g.Children[0];
                gModel.Material = mg;
                gModel.BackMaterial = mg;

                // Transform3DGroup applies its children in order: rotate, then scale, then
                // translate. For example, model point (1,0,0) rotates -90 degrees about Z to
                // (0,-1,0), scales to (0,-160,0) and translates to (-1360,-140,0). The translation
                // is therefore in final, scaled units.
                Transform3DGroup t3DG = new Transform3DGroup();
                var rt3D = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -90), 0, 0, 0);
                var st3D = new ScaleTransform3D(160, 160, 160);
                var tt3D = new TranslateTransform3D(-1360, 300, 0);
                t3DG.Children.Add(rt3D);
                t3DG.Children.Add(st3D);
                t3DG.Children.Add(tt3D);

                gModel.Transform = t3DG;

                ra.Children.Add(gModel);
            };

            // The view takes metres, so every millimetre setting is divided by 1000. Minimum
            // actuator length is ZeroLength+stroke, and maximum is ZeroLength+2*stroke. For
            // example, ZeroLength 500 and stroke 100 give 0.6 m and 0.7 m, and the last argument
            // starts the actuators at the minimum.
            SixDof3DView.InitStructure(
                Parameters.Dofs.HardwareSettings.Default.BaseLongSide / 1000f,
                Parameters.Dofs.HardwareSettings.Default.BaseShortSide / 1000f,
                Parameters.Dofs.HardwareSettings.Default.MotionLongSide / 1000f,
                Parameters.Dofs.HardwareSettings.Default.MotionShortSide / 1000f,
                (Parameters.Dofs.HardwareSettings.Default.ZeroLength + Parameters.Dofs.HardwareSettings.Default.stroke) / 1000f,
                (Parameters.Dofs.HardwareSettings.Default.ZeroLength + Parameters.Dofs.HardwareSettings.Default.stroke + Parameters.Dofs.HardwareSettings.Default.stroke) / 1000f,
                [.. SixDof3DView.Structure.BasePos],
                (Parameters.Dofs.HardwareSettings.Default.ZeroLength + Parameters.Dofs.HardwareSettings.Default.stroke) / 1000f);

            // Emulator operates in mm only (kinematic solvers require mm).
            _motionBaseStructureData.Init(
                Parameters.Dofs.HardwareSettings.Default.BaseLongSide,
                Parameters.Dofs.HardwareSettings.Default.BaseShortSide,
                Parameters.Dofs.HardwareSettings.Default.MotionLongSide,
                Parameters.Dofs.HardwareSettings.Default.MotionShortSide,
                Parameters.Dofs.HardwareSettings.Default.ZeroLength + Parameters.Dofs.HardwareSettings.Default.stroke,
                Parameters.Dofs.HardwareSettings.Default.ZeroLength + Parameters.Dofs.HardwareSettings.Default.stroke + Parameters.Dofs.HardwareSettings.Default.stroke,
                [.. SixDof3DView.Structure.BasePos]);

            // The title shows the assembly version plus the motion-base and turntable endpoints
            // read from settings at construction time; later settings changes do not update it.
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string versionString = $"Torlalin Motion Platform Emulator v{version.Major}.{version.Minor}.{version.Build}" +
                $" (Host:{Parameters.Dofs.IPAddressSettings.Default.HostIp}:{Parameters.Dofs.IPAddressSettings.Default.HostPort}" +
                $" <--> {Parameters.Dofs.IPAddressSettings.Default.BaseIp}:{Parameters.Dofs.IPAddressSettings.Default.BasePort} TFTPPort:10069" +
                $" | Turntable: {Parameters.Turntable.TurntableIPAddressSettings.Default.HostIp}:{Parameters.Turntable.TurntableIPAddressSettings.Default.HostPort}" +
                $" <--> {Parameters.Turntable.TurntableIPAddressSettings.Default.BaseIp}:{Parameters.Turntable.TurntableIPAddressSettings.Default.BasePort}" +
                $" TFTPPort:{Parameters.Turntable.TurntableIPAddressSettings.Default.TftpPort})";
            Title = versionString;

            // Must be hooked before the DataContext assignment at the end of the constructor, or
            // the first view model would never be subscribed.
            DataContextChanged += MainWindow_DataContextChanged;

            // TFTP GET/PUT of the Calibration folder is served by the app-wide ParametersTftpServer
            // (app.TFTP, port 69). The folder holds the protocol XML for Base, Turntable and SDK.

            // Host calibration params are read for the first device SN found in the
            // Calibration folder and applied to the hardware settings.
            _ = TFunction.CalibrationFolder;
            // The serial number found here becomes Host.CurrentSN and selects which calibration
            // file is loaded.
            string sn = TFunction.DefaultDeviceSn();
            Host.CurrentSN = sn;
            // A null result means no calibration was found for this SN, in which case the current
            // settings are written out instead of applied.
            var hal = TFunction.LoadHalPhysical(sn);
            if (hal != null)
            {
                TFunction.ApplyHalToHardwareSettings(hal);
            }
            else
            {
                // No file to load — emulator is allowed to keep its Settings.Default
                // values (write them back out so the next session finds a file).
                TFunction.WriteCurrentSettingsToHC();
            }

            // A serial number that is empty or not a valid unsigned integer becomes 0.
            EmulatorBase motionBase = new EmulatorBase(_motionBaseStructureData)
            {
                SN = uint.TryParse(Parameters.Dofs.GeneralParasSettings.Default.SN, out uint v) ? v : 0,
            };
            // Expose the emulated platform state to the app-wide TFTP server
            if (App.Current is App bootApp && bootApp.ParametersTftpServer is { } tftpServer) tftpServer.PlatformState = () => motionBase.StatusWord;

            // The turntable object always exists, because the view model and search replies need
            // it, but it is started only when enabled in settings.
            TurntableEmulator emulatorTurntable = new TurntableEmulator();
            if (Parameters.Turntable.TurntableIPAddressSettings.Default.Enabled)
                emulatorTurntable.Start();
            _turntable = emulatorTurntable;

            // Host's startup device discovery broadcasts "Device Search" on UDP 10255 and
            // waits for one reply per device. Answer it for the Base and, when the turntable
            // is simulated, the turntable. Best-effort: discovery must not block emulator startup.
            try
            {
                // If binding the port fails, the error is logged and _searchResponder stays null;
                // OnClosed tolerates that with a null-conditional dispose.
                _searchResponder = new DeviceSearchResponder(() => BuildSearchReplies(emulatorTurntable));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Device search responder failed to bind port {Port}", DeviceSearchResponder.Port);
            }

            DataContext = new MainWindowViewModel(motionBase, emulatorTurntable);
        }

        /// <summary>
        /// An iterator, so the settings are read on each enumeration and replies reflect current
        /// values. The base reply always comes first; a second reply follows only while the
        /// turntable is running.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MotionHost.Core.ControllerInfo> BuildSearchReplies(TurntableEmulator turntable)
        {
            yield return new MotionHost.Core.ControllerInfo
            {
                BaseIP = Parameters.Dofs.IPAddressSettings.Default.BaseIp,
                BasePort = Parameters.Dofs.IPAddressSettings.Default.BasePort,
                HostIP = Parameters.Dofs.IPAddressSettings.Default.HostIp,
                HostPort = Parameters.Dofs.IPAddressSettings.Default.HostPort,
                TFTPPort = 10069,
                ControllerType = "Emulator",
                DeviceType = 0, // the six-axis platform
            };
            // Ends the sequence after the base reply when the turntable is stopped or disabled.
            if (!turntable.IsRunning)
                yield break;
            var tt = Parameters.Turntable.TurntableIPAddressSettings.Default;
            yield return new MotionHost.Core.ControllerInfo
            {
                BaseIP = tt.BaseIp,
                BasePort = tt.BasePort,
                HostIP = tt.HostIp,
                HostPort = tt.HostPort,
                TFTPPort = tt.TftpPort,
                ControllerType = "Emulator",
                DeviceType = MotionHost.Core.DeviceTypes.Turntable,
            };
        }

        /// <summary>
        /// Only PropertyChanged is detached from the previous view model before the new one is
        /// subscribed to both events.
        /// </summary>
        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm is not null)
                _vm.PropertyChanged -= Vm_PropertyChanged;

            if (DataContext is MainWindowViewModel vm)
            {
                _vm = vm;
                _vm.PropertyChanged += Vm_PropertyChanged;
                _vm.UDPDataReceived += Vm_UdpDataReceived;
            }
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Raised by the view model when UDP data arrives. The pose values are narrowed from double
        /// to float in the order roll, pitch, yaw, surge, sway, heave, then the turntable angle.
        /// </summary>
        private void Vm_UdpDataReceived(object sender, EventArgs e)
        {
            if (_vm is null) return;
            // Update 3D view when UDP data arrives
            SixDof3DView.SetPose((float)_vm.Roll, (float)_vm.Pitch, (float)_vm.Yaw, (float)_vm.Surge, (float)_vm.Sway, (float)_vm.Heave, (float)_vm.TurntableEmulator.Angle);
        }

        #region Sliders

        /// <summary>
        /// In pose mode, any slider change redraws from all six pose sliders plus the turntable. In
        /// stroke mode, only the turntable slider matters here; it reuses the last
        /// forward-kinematics pose so the platform does not move.
        /// </summary>
        private void Slider_Pos_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (RadioButtonPose.IsChecked == true)
            {
                SixDof3DView.SetPose((float)SliderRoll.Value, (float)SliderPitch.Value,
                                             (float)SliderYaw.Value, (float)SliderSurge.Value,
                                             (float)SliderSway.Value, (float)SliderHeave.Value,
                                             (float)SliderTurntable.Value);
            }
            else if (e.Source == SliderTurntable && (RadioButtonStroke.IsChecked == true))
            {
                SixDof3DView.SetPose(_pose[0], _pose[1], _pose[2], _pose[3], _pose[4], _pose[5],
                                     (float)SliderTurntable.Value);
            }
        }

        /// <summary>
        /// Stroke sliders are ignored outside stroke mode, so switching back to pose mode leaves
        /// them untouched.
        /// </summary>
        private void Slider_StrokePercent_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (RadioButtonStroke.IsChecked == true)
            {
                RefreshAllJointsByStrokePercent();
            }
        }

        /// <summary>
        /// Redraws immediately on a mode switch so the view matches the newly active set of
        /// sliders.
        /// </summary>
        private void ModesSelected(object sender, RoutedEventArgs e)
        {
            if (RadioButtonPose.IsChecked == true)
            {
                SixDof3DView.SetPose((float)SliderRoll.Value, (float)SliderPitch.Value,
                                                 (float)SliderYaw.Value, (float)SliderSurge.Value,
                                                 (float)SliderSway.Value, (float)SliderHeave.Value,
                                                 (float)SliderTurntable.Value);
            }
            else if (RadioButtonStroke.IsChecked == true)
            {
                RefreshAllJointsByStrokePercent();
            }
        }

        /// <summary>
        /// Converts the six stroke sliders into actuator lengths and solves for the pose. Each
        /// slider value multiplies MaxStroke directly, so 1.0 means full stroke. For example, with
        /// MaxStroke 200 and slider 0.5, the stroke is 100 mm and the length is 100 plus
        /// ActuatorShortest.
        /// </summary>
        private void RefreshAllJointsByStrokePercent()
        {
            float[] strokes = new float[6]
            {
                _motionBaseStructureData.MaxStroke * (float)SliderStrokePercent1.Value,
                _motionBaseStructureData.MaxStroke * (float)SliderStrokePercent2.Value,
                _motionBaseStructureData.MaxStroke * (float)SliderStrokePercent3.Value,
                _motionBaseStructureData.MaxStroke * (float)SliderStrokePercent4.Value,
                _motionBaseStructureData.MaxStroke * (float)SliderStrokePercent5.Value,
                _motionBaseStructureData.MaxStroke * (float)SliderStrokePercent6.Value
            };

            float[] lengths = new float[6];
            for (int i = 0; i < 6; i++)
                lengths[i] = strokes[i] + _motionBaseStructureData.ActuatorShortest;

            // Solves with the previous _pose as the starting vector and the shared workspace, then
            // replaces _pose with the result. That result is also what the turntable slider reuses
            // in stroke mode.
            _pose = StewartKinematicV2.FK(_motionBaseStructureData, lengths, new MathNet.Numerics.LinearAlgebra.Single.DenseVector(_pose), _ws);
            SixDof3DView.SetPose(_pose[0], _pose[1], _pose[2], _pose[3], _pose[4], _pose[5], (float)SliderTurntable.Value);
        }

        #endregion Sliders

        #region Buttons

        private void ButtonResetCamera_OnClick(object sender, RoutedEventArgs e)
        {
            SixDof3DView.ResetCameraWithAnimation();
        }

        /// <summary>
        /// Each assignment raises ValueChanged, so in pose mode the view may redraw once per
        /// slider. The turntable slider is left as it is.
        /// </summary>
        private void ButtonResetPose_OnClick(object sender, RoutedEventArgs e)
        {
            SliderRoll.Value = 0;
            SliderPitch.Value = 0;
            SliderYaw.Value = 0;
            SliderSurge.Value = 0;
            SliderSway.Value = 0;
            SliderHeave.Value = 0;
        }

        /// <summary>
        /// In stroke mode, each reset triggers a forward-kinematics solve and redraw through the
        /// slider handler.
        /// </summary>
        private void ButtonResetStrokes_OnClick(object sender, RoutedEventArgs e)
        {
            SliderStrokePercent1.Value = 0;
            SliderStrokePercent2.Value = 0;
            SliderStrokePercent3.Value = 0;
            SliderStrokePercent4.Value = 0;
            SliderStrokePercent5.Value = 0;
            SliderStrokePercent6.Value = 0;
        }

        #endregion Buttons

        #region FPS

        /// <summary>
        /// Runs once per WPF render frame. Once at least a second has passed, fps equals frames
        /// times 1000 divided by elapsed milliseconds; for example, 61 frames in 1016 ms gives 60.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            _frameCount++;
            if (_fpsStopwatch.ElapsedMilliseconds >= 1000)
            {
                CurrentFps = (int)(_frameCount * 1000.0 / _fpsStopwatch.ElapsedMilliseconds);
                _frameCount = 0;
                _fpsStopwatch.Restart();
                OnPropertyChanged(nameof(CurrentFps));
            }
        }

        #endregion FPS

        #region Menu

        /// <summary>
        /// Opens the clicked button's context menu, if it has one, in place of a normal click
        /// action.
        /// </summary>
        private void ButtonMenu_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.ContextMenu is { } cm)
                cm.IsOpen = true;
        }

        private void Settings_OnClick(object sender, RoutedEventArgs e)
        {
            SettingsWindow settingsWindow = new() { Owner = this };
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// Opens the per-user application-data folder for the emulator in Explorer.
        /// </summary>
        private void OpenLogsAndSettingsFolder_OnClick(object sender, RoutedEventArgs e)
        {
            string logsAndSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torlalin", "Emulator");
            Process.Start("explorer.exe", logsAndSettingsPath);
        }

        private void About_OnClick(object sender, RoutedEventArgs e)
        {
            AboutWindow aboutWindow = new() { Owner = this };
            aboutWindow.ShowDialog();
        }

        private void HandleLanguageChanged(string lang) => ApplyMenuLanguage();

        /// <summary>
        /// Only menu items whose Tag is a string key get a translated header; other items keep
        /// their header.
        /// </summary>
        private void ApplyMenuLanguage()
        {
            foreach (var it in TopRightMenu.Items)
            {
                if (it is MenuItem mi && mi.Tag is string key) mi.Header = LanguageChanger.Text(key);
            }
        }

        #endregion Menu

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion INotifyPropertyChanged

        /// <summary>
        /// LanguageChanger is static, so the handler is removed here so the closed window is no
        /// longer referenced. The responder and turntable are disposed and cleared.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            LanguageChanger.LanguageChanged -= HandleLanguageChanged;
            _searchResponder?.Dispose();
            _searchResponder = null;
            _turntable?.Dispose();
            _turntable = null;
            base.OnClosed(e);
        }

        #region Turntable
        /// <summary>
        /// Setting the slider raises its ValueChanged handler, which redraws the pose with the
        /// turntable at zero.
        /// </summary>
        private void ButtonResetAngle_OnClick(object sender, RoutedEventArgs e)
        {
            SliderTurntable.Value = 0;
        }
        #endregion Turntable
    }
}
