/*
 * Backs one external input trigger: a title, an on/off switch, the signal it fires and, for the
 * two play signals, a cancel action. It selects a pose script from FilePlayViewModel's list and a
 * stroke script from a collection passed in. Stored file paths are resolved to list items at
 * construction by a case-insensitive full-path match. Selecting an item copies its full path into
 * the stored file name, while clearing the selection keeps the last path. A saved path therefore
 * survives even when no list entry matches it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MotionHost.Core;
using MotionHost.Core.Enums;
using MotionHost.ViewModels.MovementCommands;
using MotionHost.ViewModels.Settings;

namespace MotionHost.ViewModels;

/// <summary>
/// 单个外部输入触发器的后台模型
/// </summary>
public class InputSignalsViewModel : ViewModelBase
    {

        private string _title;
        private bool _isOn;
        private InputSignals _signal;
        private InputCancelActions _cancelAction;

        /// <param name="cancelAction">撤回动作</param>
        public InputSignalsViewModel(string title, bool isOn, InputSignals signal, string scriptFileName, string strokeScriptFileName, FilePlayViewModel filePlayViewModel, ObservableCollection<FileListItem> strokeScriptFilesList, InputCancelActions cancelAction = InputCancelActions.None)
        {
            Title = title;
            IsOn = isOn;
            Signal = signal;
            CancelAction = cancelAction;
            FilePlayViewModel = filePlayViewModel;
            StrokeScriptFilesList = strokeScriptFilesList;
            // The path fields are written directly, so the given paths are kept even if no list
            // item matches them.
            _scriptFileName = scriptFileName;
            _strokeScriptFileName = strokeScriptFileName;

            // A stored path that differs from an item's FullName only in letter case still selects
            // that item. When nothing matches, the selection is null while ScriptFileName keeps
            // the path.
            _fileListItem = scriptFileName != null ? FilePlayViewModel.PoseScriptFilesList.FirstOrDefault(v => string.Equals(v.FullName, scriptFileName, System.StringComparison.OrdinalIgnoreCase)) : null;
            _strokeScriptFileListItem = strokeScriptFileName != null ? StrokeScriptFilesList.FirstOrDefault(v => string.Equals(v.FullName, strokeScriptFileName, System.StringComparison.OrdinalIgnoreCase)) : null;
        }



        public string Title
        {
            get => _title;
            set
            {
                if (string.Equals(_title, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// 开关状态
        /// </summary>
        public bool IsOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                {
                    return;
                }
                _isOn = value;
                OnPropertyChanged(nameof(IsOn));
            }
        }

        /// <summary>
        /// 触发的信号源
        /// </summary>
        public InputSignals Signal
        {
            get => _signal;
            set
            {
                if (_signal == value)
                {
                    return;
                }
                _signal = value;
                // ShowsCancelAction is derived from Signal, so it is announced with it.
                OnPropertyChanged(nameof(ShowsCancelAction));
                OnPropertyChanged(nameof(Signal));
            }
        }

        /// <summary>
        /// 撤回动作（仅对播放动作有意义）
        /// </summary>
        public InputCancelActions CancelAction
        {
            get => _cancelAction;
            set
            {
                if (_cancelAction == value)
                {
                    return;
                }
                _cancelAction = value;
                OnPropertyChanged(nameof(CancelAction));
            }
        }

        /// <summary>
        /// 仅播放动作需要选择撤回动作
        /// </summary>
        public bool ShowsCancelAction => Signal == InputSignals.PlayScript || Signal == InputSignals.PlayStrokeScript;

        /// <summary>
        /// 运动位姿脚本文件列表
        /// </summary>
        public FilePlayViewModel FilePlayViewModel { get; }

        private FileListItem _fileListItem;

        /// <summary>
        /// 当前选中文件
        /// </summary>
        public FileListItem FileListItem
        {
            get => _fileListItem;
            set
            {
                if (Equals(_fileListItem, value))
                {
                    return;
                }
                _fileListItem = value;
                OnPropertyChanged(nameof(FileListItem));
                //核准
                if (value != null)
                {
                    _scriptFileName = value.FullName;
                }
            }
        }

        private string _scriptFileName;

        /// <summary>
        /// 当前选中文件的绝对文件路径
        /// </summary>
        public string ScriptFileName => _scriptFileName;

        /// <summary>
        /// 打击节拍时间脚本文件列表
        /// </summary>
        public ObservableCollection<FileListItem> StrokeScriptFilesList { get; }

        private FileListItem _strokeScriptFileListItem;

        /// <summary>
        /// 当前选中文件
        /// </summary>
        public FileListItem StrokeScriptFileListItem
        {
            get => _strokeScriptFileListItem;
            set
            {
                if (Equals(_strokeScriptFileListItem, value))
                {
                    return;
                }
                _strokeScriptFileListItem = value;
                OnPropertyChanged(nameof(StrokeScriptFileListItem));
                //核准
                if (value != null)
                {
                    _strokeScriptFileName = value.FullName;
                }
            }
        }

        private string _strokeScriptFileName;

        /// <summary>
        /// 当前选中文件的绝对文件路径
        /// </summary>
        public string StrokeScriptFileName => _strokeScriptFileName;

        /// <summary>
        /// 按需刷新打击节拍时间脚本文件列表
        /// </summary>
        public void ReloadStrokeScriptFilesList()
        {
            // Hands the collection received at construction to ScriptFileScanner.Reload with the
            // stroke-percent directory. The current selection and the stored path are not
            // re-resolved here.
            ScriptFileScanner.Reload(StrokeScriptFilesList, ScriptDirectories.StrokePercent);
        }
    }
