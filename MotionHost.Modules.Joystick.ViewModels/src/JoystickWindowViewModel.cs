/*
 * Lets an operator drive a motion base by hand from a six-axis joystick, and follow a knob with a
 * turntable as a seventh axis. Joystick samples become Descend or FollowUp commands, gated by
 * IsEnable, OperateMode and IsManualModeSelected. Knob samples pass a following-error check before
 * going to the turntable, and they feed a scrolling plot that is redrawn on platform frame
 * updates. Each M2H message from the motion base may append a CSV row, and external I/O inputs,
 * licence checks and stroke-script commands change the same enable and mode state. The shared
 * _commandId lets the joystick handler give up control when another client has commanded the base,
 * and the constructor must build the plot before LanguageChanged touches its series.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Serilog;
using MessageBox.Shared;
using MotionHost.AppServices.Services;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.Devices;
using MotionHost.Devices.ExternalIODevice;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using MotionHost.ViewModels.Settings;
using MotionHost.Script;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using Prism.Events;
using Prism.Navigation.Regions;
using System.Diagnostics.CodeAnalysis;
using ValteNo.CommonModule;

namespace MotionHost.Modules.Joystick.ViewModels
{
    public class JoystickWindowViewModel : ViewModelBase, IStrokeScriptPlayback
    {
        /// <summary>
        /// Called once from the constructor; each further call would add a second subscription to
        /// both joystick events.
        /// </summary>
        private void Init6Axis()
        {
            Joystick6AxesClient.DataReceived += Joystick6AxesClient_DataReceived;
            Joystick6AxesClient.PropertyChanged += Joystick6AxesClient_PropertyChanged;
        }


        private void Joystick6AxesClient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// In Descending mode each sample issues Descend again while enabled, even when manual mode
        /// is off. Otherwise the six values, in the fixed order roll, pitch, yaw, surge, sway,
        /// heave, go to FollowUp only when the view model is enabled, in Run mode and connected, so
        /// the array must hold at least six elements.
        /// </summary>
        private void Joystick6AxesClient_DataReceived(object? sender, float[] e)
        {
            if (OperateMode == OperateModes.Descending)
            {
                if (IsEnable)
                {
                    _commandId = MotionBase.Descend();
                }
            }
            else if (IsManualModeSelected)
            {
                if (IsEnable && OperateMode == OperateModes.Run && MotionBase.IsConnected)
                {
                    // avoid other client modifies the motion base.
                    if (!MotionBase.IsLastCommandMine(_commandId))
                    {
                        // Turning IsEnable off also clears manual mode, and that resets _commandId
                        // to 0, so control stays off until the operator enables it again.
                        IsEnable = false;
                        return;
                    }
                    // The returned id is kept so the next sample can check whether the motion
                    // base's latest command is still this one.
                    _commandId= MotionBase.FollowUp(
                        e[0], // Roll
                        e[1], // pitch
                        e[2], // Yaw
                        e[3], // Surge
                        e[4], // Sway
                        e[5]  // Heave
                    );
                }
            }
        }
        #region 7th Axis

        /// <summary>
        /// The attribute promises the compiler that PlotModel and both axes are set after this
        /// call, which holds because SetupPlotModel carries the same promise; the plot must exist
        /// before knob data or a language change arrives.
        /// </summary>
        [MemberNotNull(nameof(PlotModel), nameof(_lAxis), nameof(_rAxis))]
        private void Init7ThAxis()
        {
            SetupPlotModel();
            TurntableClient.ConnectionFailed += TurntableClient_ConnectionFailed;
            TurntableClient.PropertyChanged += TurntableClient_PropertyChanged;
            KnobClient.DataReceived += KnobClient_DataReceived;
            KnobClient.PropertyChanged += KnobClient_PropertyChanged;
        }

        #region Knob

        /// <summary>
        /// The constructor overwrites this with the saved setting directly, so loading does not
        /// trigger a save.
        /// </summary>
        private bool _isKnobEnable=false;

        public bool IsKnobEnable
        {
            get => _isKnobEnable;
            set
            {
                if (_isKnobEnable == value)
                {
                    return;
                }

                _isKnobEnable = value;
                OnPropertyChanged(nameof(IsKnobEnable));
                // Every real change is written to the settings and saved at once.
                JoystickSettings.Default.IsKnobEnable= value;
                JoystickSettings.Default.Save();
            }
        }


        /// <summary>
        /// Both combined flags are refreshed from the knob and turntable PropertyChanged handlers,
        /// since either client can change them.
        /// </summary>
        public bool AreKnobAndTurntableConnected => KnobClient.IsConnected && TurntableClient.IsConnected;
        public bool AreKnobOrTurntableConnecting =>
            KnobClient.IsConnecting || TurntableClient.IsConnecting;
        private void KnobClient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IClient.IsConnecting))
                OnPropertyChanged(nameof(AreKnobOrTurntableConnecting));
            if (e.PropertyName == nameof(IClient.IsConnected))
                OnPropertyChanged(nameof(AreKnobAndTurntableConnected));
        }

        /// <summary>
        /// Absolute difference between the knob angle and the turntable angle, recomputed on every
        /// knob sample.
        /// </summary>
        private float _followingError = 0;
        private bool _isFollowingErrorExceeded;

        public float FollowingError
        {
            get => _followingError;
            set
            {

                if (_followingError == value)
                {
                    return;
                }

                _followingError = value;
                OnPropertyChanged(nameof(FollowingError));
            }
        }
        public bool IsFollowingErrorExceeded
        {
            get => _isFollowingErrorExceeded;
            set
            {
                if (_isFollowingErrorExceeded == value)
                {
                    return;
                }

                _isFollowingErrorExceeded = value;
                OnPropertyChanged(nameof(IsFollowingErrorExceeded));
            }
        }


        /// <summary>
        /// Hysteresis between 5 and 90: above 90, or above 5 during the knob's first 10 samples,
        /// the error is flagged and the turntable is sent its own angle. Below 5 the flag clears
        /// and the knob angle is sent. In between the previous state decides: flagged at 100, then
        /// 30 still sends the turntable angle, then 4 sends the knob angle again. A NaN angle makes
        /// every comparison false, so it also falls to the last branch.
        /// </summary>
        private void KnobClient_DataReceived(object? sender, EventArgs e)
        {
            float value;
            FollowingError = Math.Abs(KnobClient.Angle - TurntableClient.Angle);
            if (FollowingError > 90 || (KnobClient.ReceiveCount < 10 && FollowingError > 5))
            {
                IsFollowingErrorExceeded = true;
                 value = TurntableClient.Angle;
            }
            else if (FollowingError < 5)
            {
                IsFollowingErrorExceeded = false;
                 value = KnobClient.Angle;
            }
            else
            {
                value= IsFollowingErrorExceeded ? TurntableClient.Angle: KnobClient.Angle;
            }

            // The turntable is commanded only when every gate holds, but the plot is updated on
            // every sample either way.
            if (IsEnable && IsKnobEnable && IsManualModeSelected && KnobClient.IsConnected && TurntableClient.IsConnected)
            {
                SendDataToTurntable(value);
            }
            // Update changes point lists and axis limits, so it runs under the plot's SyncRoot,
            // which OxyPlot uses to guard the model while it renders.
            lock (PlotModel.SyncRoot)
            {
                Update();
            }
            
        }

        /// <summary>
        /// Send failures are logged and swallowed, so a broken turntable link does not stop the
        /// knob handler or the plot update that follows.
        /// </summary>
        private void SendDataToTurntable(float value)
        {
            try
            {
                TurntableClient.SendValue(value);
            }
            catch (Exception e)
            {
                Log.Error(e,"Failed to send knob value to turntable");
            }
        }

        #endregion

        #region Turntable -> Turntable

        /// <summary>
        /// Holds the message of the last turntable connection failure; it is cleared once the
        /// turntable reports connected.
        /// </summary>
        private string _turntableErrorMsg = "";
        public string TurntableErrorMsg
        {
            get => _turntableErrorMsg;
            set
            {
                if (string.Equals(_turntableErrorMsg, value, StringComparison.Ordinal))
                {
                    return;
                }
                _turntableErrorMsg = value;
                OnPropertyChanged(nameof(TurntableErrorMsg));
            }
        }
        private void TurntableClient_ConnectionFailed(object? sender, Exception e)
        {
            TurntableErrorMsg= e.Message;
        }
        private void TurntableClient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TurntableClient.IsConnected))
            {
                // CanRecordFile depends on TurntableClient.IsConnected, so it is re-evaluated
                // here.
                OnPropertyChanged(nameof(CanRecordFile));
                OnPropertyChanged(nameof(AreKnobAndTurntableConnected));

                if (TurntableClient.IsConnected)
                {
                    TurntableErrorMsg = string.Empty;
                }
            }
            else if (e.PropertyName == nameof(TurntableClient.IsConnecting))
            {
                OnPropertyChanged(nameof(AreKnobOrTurntableConnecting));
            }
        }

        #endregion

        #region Knob -> Plot

        private PlotModel? _plotModel;
        /// <summary>
        /// Half-height of both vertical axes; it starts at 50 and Update recomputes it, never
        /// letting it drop below 50.
        /// </summary>
        private double _vRange= 50;

        public PlotModel? PlotModel
        {
            get => _plotModel;
            private set
            {
                if (Equals(_plotModel, value))
                {
                    return;
                }

                _plotModel = value;
                OnPropertyChanged(nameof(PlotModel));
            }
        }
        [MemberNotNull(nameof(PlotModel), nameof(_lAxis), nameof(_rAxis))]
        private void SetupPlotModel()
        {
            // Builds a borderless plot with an inside legend, a right and a left vertical axis
            // that share one symmetric range, and a bottom axis for the sample index.
            var plotModel = new PlotModel
            {
                PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0),
            };


            {
                var legend = new Legend
                {
                    LegendBackground = OxyColor.FromAColor(60, OxyColors.White),
                    LegendTextColor = OxyColor.FromAColor(200, OxyColors.White),
                    LegendBorderThickness = 0,
                    LegendPosition = LegendPosition.LeftTop,
                    LegendPlacement = LegendPlacement.Inside,
                    LegendOrientation = LegendOrientation.Horizontal,
                    LegendItemOrder = LegendItemOrder.Normal,
                    LegendItemAlignment = OxyPlot.HorizontalAlignment.Left,
                    LegendSymbolPlacement = LegendSymbolPlacement.Left,
                };
                plotModel.Legends.Add(legend);
            }



            // Both vertical axes are kept in fields so that Update can rescale them without
            // searching the axis list.
            _rAxis= new LinearAxis()
            {
                Position = AxisPosition.Right,

                AxislineStyle = LineStyle.Solid,
                AxislineColor = OxyColors.White,
                AxislineThickness = 1d,
                TextColor = OxyColors.White,
                TicklineColor = OxyColors.White,
                MinorTicklineColor = OxyColors.White,
                Minimum = -_vRange,
                Maximum = _vRange,
            };
            plotModel.Axes.Add(_rAxis);

            _lAxis = new LinearAxis
            {
                Position = AxisPosition.Left,

                AxislineStyle = LineStyle.Solid,
                AxislineColor = OxyColors.White,
                AxislineThickness = 1d,
                TextColor = OxyColors.White,
                TicklineColor = OxyColors.White,
                MinorTicklineColor = OxyColors.White,
                Minimum = -_vRange,
                Maximum = _vRange,
            };

            plotModel.Axes.Add(_lAxis);


            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,

                AxislineStyle = LineStyle.Solid,
                AxislineColor = OxyColors.White,
                AxislineThickness = 1d,
                TextColor = OxyColors.White,
                TicklineColor = OxyColors.White,
                MinorTicklineColor = OxyColors.White,
            });


            // The loop body runs once. It adds series 0 for the knob and series 1 for the
            // turntable; Update and LanguageChanged reach them by position, so this order must not
            // change.
            for (int i = 0; i < 1; i++)
            {
                plotModel.Series.Add(new LineSeries
                {
                    LineStyle = LineStyle.Solid,
                    Title = "LangResKnob".GetResource() as string
                });
                plotModel.Series.Add(new LineSeries
                {
                    LineStyle = LineStyle.Solid,
                    Title = "LangResTurntable".GetResource() as string,
                    Color = OxyColor.FromArgb(0xFF, 0xFF, 0x00, 0x00)
                });

            }


            PlotModel = plotModel;
        }

        /// <summary>
        /// Appends one point to each series at an x one past the knob's last x, so x keeps growing
        /// after trimming. Each series holds at most 300 points, because the oldest is dropped
        /// first: with x values 0..299, the next call removes x=0 and adds x=300. Then both axes
        /// are set to plus and minus the largest absolute angle shown, floored at 50: a peak of
        /// 73.2 gives -73.2..73.2, and a peak of 20 gives -50..50.
        /// </summary>
        private void Update()
        {
            var knob = (LineSeries) PlotModel.Series[0];
            var x = knob.Points.Count > 0 ? knob.Points[^1].X + 1 : 0;
            if (knob.Points.Count >= 300)
            {
                knob.Points.RemoveAt(0);
            }

            knob.Points.Add(new DataPoint(x, KnobClient.Angle));
            var turntable = (LineSeries) PlotModel.Series[1];
            if (turntable.Points.Count >= 300)
            {
                turntable.Points.RemoveAt(0);
            }

            turntable.Points.Add(new DataPoint(x, TurntableClient.Angle));

            var knobRange = knob.Points.Max(v => Math.Abs(v.Y));
            // Turntable NaN readings are skipped, and DefaultIfEmpty(0) keeps Max from throwing
            // when no value is left.
            var turntableRange = turntable.Points.Select(v => Math.Abs(v.Y)).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max();

            _vRange = Math.Max(knobRange, turntableRange);
            if (_vRange < 50)
            {
                _vRange = 50;
            }

            _lAxis.Minimum = -_vRange;
            _lAxis.Maximum = _vRange;
            _rAxis.Minimum = -_vRange;
            _rAxis.Maximum = _vRange;
            // Only a flag is set here; the redraw happens on the next frame update through
            // TryInvalidatePlot.
            _needInvalidate = true;
        }

        private bool _needInvalidate;
        private OxyPlot.Axes.LinearAxis _lAxis;
        private OxyPlot.Axes.LinearAxis _rAxis;

        /// <summary>
        /// Runs on each platform frame, so any number of samples between two frames causes at most
        /// one invalidation; passing true tells OxyPlot to refresh the series data.
        /// </summary>
        private void TryInvalidatePlot()
        {
            if (_needInvalidate)
            {
                _needInvalidate = false;
                PlotModel.InvalidatePlot(true);
            }
        }

        #endregion

        #endregion

        #region Base

        public MotionBase MotionBase { get; }

        /// <summary>
        /// The joystick and knob clients belong to this instance, while the turntable and external
        /// I/O clients are the shared Default instances.
        /// </summary>
        public Joystick6AxesClient Joystick6AxesClient { get; } = new();
        public KnobClient KnobClient { get; } = new();
        public TurntableClient TurntableClient { get; } = TurntableClient.Default;
        public ExternalIOClient ExternalIOClient { get; } = ExternalIOClient.Default;

        public MessageBoxManager? MessageBoxManager
        {
            get => _messageBoxManager;
            set
            {
                if (Equals(_messageBoxManager, value))
                {
                    return;
                }

                _messageBoxManager = value;
                OnPropertyChanged(nameof(MessageBoxManager));
            }
        }

        public bool IsRunning => MotionBase.StatusWord == eState.STATE_Running;

        /// <summary>
        /// Order matters here: the settings value is read before any handler can fire, Init7ThAxis
        /// creates the plot, and only then can LanguageChanged set the series titles.
        /// </summary>
        public JoystickWindowViewModel(MotionBase motionBase, ScriptPlayer scriptPlayer,
            IRegionManager regionManager, IEventAggregator ea)
        {
            _regionManager = regionManager;
            _ea = ea;
            MotionBase = motionBase;
            ScriptPlayer = scriptPlayer;

            JoystickSettings.Default.Save();
            _isKnobEnable = JoystickSettings.Default.IsKnobEnable;

            // Frame updates drive plot redraws; see TryInvalidatePlot.
            CrossPlatform.CurrentPlatform.OnFrameUpdate += OnFrameUpdate;

            MotionBase.PropertyChanged += MotionBase_PropertyChanged;
            MotionBase.M2HReceived += MotionBase_M2HReceived;
            // When the motion base signals that output must stop, joystick control is switched
            // off, which also leaves manual mode.
            MotionBase.MotionOutputMustStop += (_, _) =>
            {
                IsEnable = false;
            };

            ExternalIOClient.PropertyChanged += ExternalIOClient_PropertyChanged;

            Init6Axis();
            Init7ThAxis();

            ea.GetEvent<LanguageChangedEvent>().Subscribe(LanguageChanged);
            // Applies the current language's titles at start and schedules a redraw; the argument
            // is ignored.
            LanguageChanged("");
            Log.Information("JoystickWindowViewModel Loaded.");
        }

        #region Can(Min)Run

        /// <summary>
        /// False when there is no licence status or no entry under LicenseKeyName.
        /// </summary>
        public bool IsLicensed => FindModuleLicense()?.IsLicensed ?? false;

        public DateTime? ExpirationDate => FindModuleLicense()?.ExpirationDate;

        private static ModuleLicense? FindModuleLicense()
            => LicenseStatus.Default?.ModuleLicenses.FirstOrDefault(v => v.Key == LicenseKeyName);

        public event EventHandler? OnInvalidLicense;
        /// <summary>
        /// Shows one of two boxes: one when the module is unlicensed, and one when it is licensed
        /// but its expiration date has passed. Nothing is shown for a licence without an expiry,
        /// one not yet expired, or when no MessageBoxManager is set. Each box's default button
        /// publishes ShowLicensePopupEvent and then raises OnInvalidLicense.
        /// </summary>
        public void ShowLicenseTip()
        {
            if (!IsLicensed)
            {
                var content = new MessageBoxViewModel
                {
                    Title =  "LangResAuthorizationRequired".GetResource() as string,
                    Message = string.Format("LangResNeedLicense".GetResource() as string,
                        LicenseKeyName.GetResource() as string),
                };

                content.ButtonBehaviors.Add(new ButtonBehavior
                {
                    ButtonContent = "LangResShowLicense".GetResource() as string,
                    IsDefault = true,
                    ClickAction = () =>
                    {
                        _ea.GetEvent<ShowLicensePopupEvent>().Publish();
                        OnInvalidLicense?.Invoke(this, EventArgs.Empty);

                    }
                });
                MessageBoxManager?.ShowMessageBox(content);
            }
            else if (ExpirationDate != null)
            {
                // The expiry is compared with local time.
                if (DateTime.Now > ExpirationDate.Value)
                {
                    var content = new MessageBoxViewModel
                    {
                       Title = "LangResAuthorizationRequired".GetResource() as string,
                       Message = string.Format("LangResLicenseHasExpired".GetResource() as string,
                            LicenseKeyName.GetResource() as string),
                    };
                    content.ButtonBehaviors.Add(new ButtonBehavior
                    {
                        ButtonContent = "LangResShowLicense".GetResource() as string,
                        IsDefault = true,
                        ClickAction = () =>
                        {
                            _ea.GetEvent<ShowLicensePopupEvent>().Publish();
                            OnInvalidLicense?.Invoke(this, EventArgs.Empty);
                        }
                    });
                    MessageBoxManager?.ShowMessageBox(content);
                }
            }

        }
        #endregion

        /// <summary>
        /// The lan argument is unused; titles are read again from the resources, and series 0 and 1
        /// must already exist.
        /// </summary>
        private void LanguageChanged(string lan)
        {
            PlotModel.Series[0].Title = "LangResKnob".GetResource() as string;
            PlotModel.Series[1].Title = "LangResTurntable".GetResource() as string;
            _needInvalidate = true;
        }

        /// <summary>
        /// Input changes count only while the external I/O device is enabled and connected; each of
        /// X1 to X4 is handled by its own configured setting.
        /// </summary>
        private void ExternalIOClient_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (ExternalIOClient != null&& ExternalIOClient.IsEnable && ExternalIOClient.IsConnected)
            {
                switch (e.PropertyName)
                {
                    case nameof(ExternalIOClient.X1):
                        RunExternalIOAction(ExternalIOSettings.Default.X1, ExternalIOClient.X1);
                        break;
                    case nameof(ExternalIOClient.X2):
                        RunExternalIOAction(ExternalIOSettings.Default.X2, ExternalIOClient.X2);
                        break;
                    case nameof(ExternalIOClient.X3):
                        RunExternalIOAction(ExternalIOSettings.Default.X3, ExternalIOClient.X3);
                        break;
                    case nameof(ExternalIOClient.X4):
                        RunExternalIOAction(ExternalIOSettings.Default.X4, ExternalIOClient.X4);
                        break;
                }
            }
        }
        /// <summary>
        /// A null setting, or one that is not switched on, does nothing. Only JoystickSwitch,
        /// JoystickRun, Descend and JoystickHold signals are handled.
        /// </summary>
        private void RunExternalIOAction(InputSetting inputSetting, bool value)
        {
            if (inputSetting != null)
            {
                switch (inputSetting.Signal)
                {
                    case InputSignals.JoystickSwitch:
                        if (inputSetting.IsOn)
                        {
                            // The joystick switch input follows the signal level in both directions.
                            IsEnable = value;
                        }

                        break;
                    case InputSignals.JoystickRun:
                        if (inputSetting.IsOn)
                        {
                            // Joystick run and hold act only on a true level, while Descend
                            // reacts to any change of its input, whatever its value.
                            if (CanSwitchToRun && value)
                            {
                                OperateMode = OperateModes.Run;
                            }
                        }

                        break;
                    case InputSignals.Descend:
                        if (inputSetting.IsOn)
                        {
                            // Both edges reach this line, so releasing the Descend input also
                            // starts a descent.
                            OperateMode = OperateModes.Descending;
                        }

                        break;
                    case InputSignals.JoystickHold:
                        if (inputSetting.IsOn)
                        {
                            if (CanSwitchToHold && value)
                            {
                                OperateMode = OperateModes.Hold;
                            }
                        }

                        break;
                }
            }
        }

        private void OnFrameUpdate()
        {
            TryInvalidatePlot();
        }

        /// <summary>
        /// Each M2H message may record one CSV row and re-evaluates CanChangeScale, so the
        /// recording rate follows the motion base's message rate.
        /// </summary>
        private void MotionBase_M2HReceived(object? sender, EventArgs e)
        {
            TryRecordData();
            UpdateCanChangeScale();
        }

        private void MotionBase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MotionHost.Core.MotionBase.StatusWord))
            {
                OnPropertyChanged(nameof(IsRunning));
            }
            else if (e.PropertyName == nameof(IClient.IsConnected))
            {
                // Losing or regaining the connection changes CanRecordFile and whether the scale
                // may be changed.
                OnPropertyChanged(nameof(CanRecordFile));
                UpdateCanChangeScale();

                if (!MotionBase.IsConnected)
                {
                    // disconnect
                    IsEnable = false;
                }
            }
        }

        #endregion

        #region Base -> Check

        /// <summary>
        /// Enabling first runs the manual-mode checks. On failure it shows the message and raises
        /// PropertyChanged with the value still false, so a bound toggle returns to off. On success
        /// IsManualModeSelected follows the new value, and its setter runs the checks again. Then
        /// every JoystickSwitch output mirrors the new state.
        /// </summary>
        public bool IsEnable
        {
            get => _isEnable;
            set
            {
                if (_isEnable == value)
                {
                    return;
                }

                if(value==true)
                {
                    var (can, message) = CheckCanChangeToManualMode();
                    if (!can)
                    {
                        MessageBoxManager?.ShowOkMessage(message);
                        _isEnable = false;
                        OnPropertyChanged(nameof(IsEnable));
                        return;
                    }
                }
                _isEnable = value;

                OnPropertyChanged(nameof(IsEnable));

                if (!_isEnable)
                {
                    IsManualModeSelected = false;
                }
                else
                {
                    IsManualModeSelected = true;
                }
                // Every output configured as JoystickSwitch mirrors the new enable state, but only
                // while the external I/O device is enabled and connected.
                var ex = ExternalIOClient;
                if (ex != null && ex.IsEnable && ex.IsConnected)
                {
                    foreach (var y in ExternalIOSettings.Default.EnumerableY())
                    {
                        if (y != null && y.IsOn && y.Signal == OutputSignals.JoystickSwitch)
                        {
                            // The output index is cast to byte when it is passed to the device.
                            ExternalIOClient.SwitchY((byte)y.Index, _isEnable);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only enables the joystick and knob clients; the finally block just logs, and any
        /// exception still reaches the caller.
        /// </summary>
        public void Connect()
        {
            Log.Debug("JoystickWindowViewModel_Connect");
            try
            {
                Joystick6AxesClient.IsEnable = true;
                KnobClient.IsEnable = true;
            }
            finally
            {
                Log.Debug("JoystickWindowViewModel_Connect Done");

            }
        }
        /// <summary>
        /// Ending the recording closes its file, so the Dispose that follows only acts when a
        /// logger is still open. IsEnable is left as it is, while manual mode is cleared.
        /// </summary>
        public void Disconnect()
        {
            Log.Debug("JoystickWindowViewModel_Disconnect");
            IsRecording = false;
            Joystick6AxesClient.IsEnable = false;
            KnobClient.IsEnable = false;
            ScriptPlayer.Pause();
            _csvLogger?.Dispose();
            _csvLogger = null;
            Log.Debug("JoystickWindowViewModel_Disconnect _csvLogger.Dispose()");
            IsManualModeSelected = false;
            Log.Information($"JoystickWindowViewModel_Disconnect done");
        }

        /// <summary>
        /// Run cannot be entered from Hold, and Hold cannot be entered while Descending; both need
        /// a connected motion base.
        /// </summary>
        public bool CanSwitchToRun => OperateMode != OperateModes.Hold && MotionBase.IsConnected;
        public bool CanSwitchToHold => OperateMode != OperateModes.Descending && MotionBase.IsConnected;

        /// <summary>
        /// Leaving Run pauses a playing script. Entering Descending sends one Descend when
        /// connected, and the joystick handler keeps repeating it on each sample while enabled.
        /// </summary>
        public OperateModes OperateMode
        {
            get => _operateMode;
            set
            {
                if (_operateMode == value)
                {
                    return;
                }

                _operateMode = value;

                OnPropertyChanged(nameof(CanSwitchToRun));
                OnPropertyChanged(nameof(CanSwitchToHold));
                OnPropertyChanged(nameof(OperateMode));

                if (_operateMode != OperateModes.Run)
                {
                    if (ScriptPlayer.IsPlaying)
                    {
                        ScriptPlayer.Pause();
                    }
                }

                if (MotionBase.IsConnected)
                {
                    if (_operateMode == OperateModes.Descending)
                    {
                        _commandId= MotionBase.Descend();
                    }
                }
            }
        }
        /// <summary>
        /// Written from several event handlers and setters; volatile makes each read see the latest
        /// write. It is 0 whenever manual mode is off.
        /// </summary>
        private volatile uint _commandId = 0;
        /// <summary>
        /// Selecting runs the same checks as IsEnable, but on failure it returns without raising
        /// PropertyChanged. On success, when the turntable is connected with a valid angle, the
        /// knob's base angle is moved by the knob-minus-turntable difference: a knob at 30 and a
        /// turntable at 10 add 20. Deselecting clears _commandId.
        /// </summary>
        public bool IsManualModeSelected
        {
            get => _isManualModeSelected;
            set
            {
                if (_isManualModeSelected == value)
                {
                    return;
                }
                if (value)
                {
                    var (can, message) = CheckCanChangeToManualMode();
                    if (!can)
                    {

                        MessageBoxManager?.ShowOkMessage(message);
                        return;
                    }
                    else
                    {
                        if (TurntableClient.IsConnected && !float.IsNaN(TurntableClient.Angle))
                        {
                            KnobClient.BaseAngle += KnobClient.Angle - TurntableClient.Angle;
                        }
                    }
                }
                _isManualModeSelected = value;
                OnPropertyChanged(nameof(CanRecordFile));
                OnPropertyChanged(nameof(IsManualModeSelected));
                if (!_isManualModeSelected)
                {
                    _commandId = 0;
                }
                Log.Information($"_manualModeSelected changed=>{_isManualModeSelected}  !IsRecording:{!IsRecording}");
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first to fail supplies the message: not
        /// connected, playback running, actuators not at the bottom, joystick not centred.
        /// </summary>
        private (bool, string) CheckCanChangeToManualMode()
        {
            if (!MotionBase.IsConnected)
            {
                return (false, "LangResMotionControllerNotConnected".GetResource() as string);
            }

            if (ScriptPlayer.IsPlaying)
            {
                return (false, "LangResPlaybackInProgress".GetResource() as string);
            }

            if (!IsAtOrigin())
            {
                return (false, "LangResControllerNotBottom".GetResource() as string);
            }

            if (!Are6AxesSensorNearZero(Joystick6AxesClient.Sensor.ToArray()))
            {
                return (false, "LangResJoystickNotBottom".GetResource() as string);
            }

            return (true, string.Empty);
        }

        /// <summary>
        /// Every actuator stroke must lie strictly within plus or minus 2; an empty actuator list
        /// counts as at origin.
        /// </summary>
        private bool IsAtOrigin()
        {
            return MotionBase.Actuators.All(v => Math.Abs(v.Stroke) < 2);
        }

        public bool CanChangeScale
        {
            get => _canChangeScale;
            private set
            {
                if (_canChangeScale == value)
                {
                    return;
                }

                _canChangeScale = value;
                OnPropertyChanged(nameof(CanChangeScale));
            }
        }
        private bool _canChangeScale = true;

        private void UpdateCanChangeScale()
        {
            // The scale may change while the motion base is disconnected, or while connected only
            // when every actuator is at origin.
            CanChangeScale = !MotionBase.IsConnected || IsAtOrigin();
        }

        public string RecordingTime
        {
            get => _recordingTime;
            private set
            {
                if (string.Equals(_recordingTime, value, StringComparison.Ordinal))
                {
                    return;
                }

                _recordingTime = value;
                OnPropertyChanged(nameof(RecordingTime));
            }
        }

        private string _recordingTime = "";


        private void UpdateRecordingTime()
        {

            // Elapsed time is taken as 10 ms for each unit of the logger's Length: a Length of
            // 1234 gives 12340 ms, shown as 00:00:12.340.
            RecordingTime = _csvLogger == null ? "00:00:00.000" : TimeSpan.FromMilliseconds(_csvLogger.Length * 10).ToString(@"hh\:mm\:ss\.fff");
        }

        /// <summary>
        /// Needs manual mode and a connected motion base; the turntable must be connected only when
        /// it is enabled.
        /// </summary>
        public bool CanRecordFile => IsManualModeSelected && MotionBase.IsConnected &&
                                     (!TurntableClient.IsEnable || TurntableClient.IsConnected);

        public string RecordingFileName
        {
            get => _recordingFileName;
            private set
            {
                if (string.Equals(_recordingFileName, value, StringComparison.Ordinal))
                {
                    return;
                }

                _recordingFileName = value;
                OnPropertyChanged(nameof(RecordingFileName));
            }
        }

        /// <summary>
        /// Starting creates the Motion folder under the user's Documents if it is missing, names
        /// the file after the local time, and writes a seven-column header. If the logger reports
        /// itself disposed after that write, a message is shown and the property is set back to
        /// false, which disposes the logger and raises the change. Stopping disposes the logger and
        /// clears it.
        /// </summary>
        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                if (_isRecording == value)
                {
                    return;
                }

                _isRecording = value;
                if (_isRecording)
                {
                    var folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "Motion");
                    var info = new DirectoryInfo(folder);
                    if (!info.Exists)
                    {
                        info.Create();
                    }

                    var fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                    var path = Path.Combine(folder, fileName);
                    RecordingFileName = fileName;
                    _csvLogger = new CsvLogger(path);
                    _csvLogger.LogData(new[] { "Roll", "Pitch", "Yaw", "Surge", "Sway", "Heave", "Turntable" });
                    UpdateRecordingTime();
                    if (_csvLogger != null && _csvLogger.IsDisposed)
                    {
                        MessageBoxManager?.ShowOkMessage("The file has been closed, please reopen the file.");
                        IsRecording = false;
                    }
                    else
                    {
                        OnPropertyChanged(nameof(IsRecording));
                    }
                }
                else
                {
                    _csvLogger?.Dispose();

                    _csvLogger = null;
                    OnPropertyChanged(nameof(IsRecording));
                }
            }
        }

        /// <summary>
        /// Writes one seven-value row only while enabled and recording; the turntable column stays
        /// 0 when the turntable is disabled.
        /// </summary>
        private void TryRecordData()
        {
            if (IsEnable && IsRecording)
            {
                var data = new float[7];
                data[0] = MotionBase.DOFs[0].ActualValue;
                data[1] = MotionBase.DOFs[1].ActualValue;
                data[2] = MotionBase.DOFs[2].ActualValue;
                data[3] = MotionBase.DOFs[3].ActualValue;
                data[4] = MotionBase.DOFs[4].ActualValue;
                data[5] = MotionBase.DOFs[5].ActualValue;
                if (TurntableClient.IsEnable)
                {
                    data[6] = TurntableClient.Angle;
                }

                _csvLogger?.LogData(data);
                UpdateRecordingTime();
            }
        }

        #endregion


        public ScriptPlayer ScriptPlayer { get; }

        #region IStrokeScriptPlayback

        // The main screen's inputs reach the joystick module's player only while the module is
        // licensed, as its window does.
        public bool TryPlayStrokeScript(string scriptFile, bool resumeIfLoaded) => IsLicensed && PlayStrokeScript(scriptFile, resumeIfLoaded);

        /// <summary>
        /// The same licence gate applies, so false means either unlicensed or refused by the inner
        /// method.
        /// </summary>
        public bool TryStopStrokeScript(string scriptFile) => IsLicensed && StopStrokeScript(scriptFile);

        public bool TryPauseStrokeScript(string scriptFile) => IsLicensed && PauseStrokeScript(scriptFile);

        /// <summary>
        /// Plays a stroke-percent script file on this window's script player, as asked by a digital
        /// input of the main screen. A running or preparing playback is never interrupted, and a
        /// file that is not a stroke script is refused.
        /// </summary>
        internal bool PlayStrokeScript(string scriptFile, bool resumeIfLoaded)
        {
            // A busy player or a missing file refuses the request without touching the loaded
            // script.
            if (ScriptPlayer.IsPlaying || ScriptPlayer.IsPreparing || !File.Exists(scriptFile))
            {
                return false;
            }

            // A paused script from the same file resumes where it stopped; otherwise the file is
            // read again and replaces whatever was loaded.
            if (!(resumeIfLoaded && ScriptPlayer.Index > 0 && IsLoaded(scriptFile)))
            {
                // Index above 0 means the loaded script has already advanced, which is the case
                // for a paused one.
                var script = ScriptReader.Read(scriptFile);
                if (script.MotionMode != MotionModes.StrokePercent)
                {
                    Log.Warning("Stroke script playback refused {File}: it is not a stroke-percent script", scriptFile);
                    return false;
                }
                ScriptPlayer.OpenScript(script, scriptFile);
            }

            // CanPlay is checked after loading, and PlayAsync is not awaited, so true means
            // playback was started, not that it finished.
            if (!ScriptPlayer.CanPlay)
            {
                return false;
            }
            ScriptPlayer.PlayAsync().Forget();
            return true;
        }

        /// <summary>
        /// Stops only when the named file is the one loaded; any other name returns false and
        /// leaves playback alone.
        /// </summary>
        internal bool StopStrokeScript(string scriptFile)
        {
            if (!IsLoaded(scriptFile))
            {
                return false;
            }
            ScriptPlayer.Stop();
            return true;
        }

        internal bool PauseStrokeScript(string scriptFile)
        {
            if (!IsLoaded(scriptFile))
            {
                return false;
            }
            ScriptPlayer.Pause();
            return true;
        }

        /// <summary>File names compare case-insensitively, as the main screen compares them.</summary>
        private bool IsLoaded(string scriptFile)
            => string.Equals(ScriptPlayer.SourceFileName, scriptFile, StringComparison.OrdinalIgnoreCase);

        #endregion

        private string _recordingFileName = string.Empty;
        private MessageBoxManager? _messageBoxManager;
        private OperateModes _operateMode;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _ea;
        /// <summary>
        /// Used both to find the licence entry and as the resource key for the module's name in
        /// licence messages.
        /// </summary>
        const string LicenseKeyName = "Joystick";
        /// <summary>
        /// Eleven scale choices from 0 to 1 in steps of 0.1.
        /// </summary>
        private ObservableCollection<float> _scaleValues = [0, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f];
        private bool _isEnable= false;
        private bool _isManualModeSelected=false;
        private CsvLogger? _csvLogger;
        private bool _isRecording=false;

        /// <summary>
        /// 缩放
        /// </summary>
        public ObservableCollection<float> ScaleValues
        {
            get => _scaleValues;
            set
            {
                if (Equals(_scaleValues, value))
                {
                    return;
                }

                _scaleValues = value;
                OnPropertyChanged(nameof(ScaleValues));
            }
        }


        /// <summary>
        /// Written as not greater than the threshold, so a value exactly at 1.0 passes and NaN
        /// passes too; an empty list also counts as near zero.
        /// </summary>
        private static bool Are6AxesSensorNearZero(IList<float> data, float threshold = 1.0f)
        {
            return data.All(value => !(Math.Abs(value) > threshold));
        }

    }
}
