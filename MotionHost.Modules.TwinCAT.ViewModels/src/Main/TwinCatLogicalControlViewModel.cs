using System.Collections.ObjectModel;
using MotionControl.Core;
using MotionHost.Modules.TwinCAT.Interfaces;
using MotionHost.Modules.TwinCAT.ViewModels.Constants;
using MotionHost.Modules.TwinCAT.ViewModels.Json;
using TwinCAT.Ads;
using TwinCAT.TypeSystem;

namespace MotionHost.Modules.TwinCAT.ViewModels.Main;

/// <summary>
///     TwinCAT 轴逻辑控制视图模型
///     包含：IO、速度组、模拟量组、离散量组、指令、参数
/// </summary>
public partial class TwinCatLogicalControlViewModel : LogicalControlViewModel
{
    #region Local Properties

    /// <summary>
    ///     控制逻辑
    /// </summary>
    public ControlLogics ControlLogic { get; set; } = ControlLogics.Default;

    /// <summary>
    ///     组前缀
    /// </summary>
    public ControlLogicPrefix Prefix { get; set; } = new();

    /// <summary>
    ///     实例名称
    /// </summary>
    public string InstanceName { get; set; } = null!;

    /// <summary>
    ///     模块类型名称
    /// </summary>
    public string ModuleTypeName { get; set; } = null!;

    /// <summary>
    ///     指令元数据类型
    /// </summary>
    public IDataType? CommandType { get; set; }

    /// <summary>
    ///     指令符号集合元数据
    /// </summary>
    public ObservableCollection<SymbolModel> CommandSymbols { get; } = [];

    /// <summary>
    ///     参数元数据类型
    /// </summary>
    public IDataType? ParameterType { get; set; }

    /// <summary>
    ///     参数符号集合元数据
    /// </summary>
    public ObservableCollection<SymbolModel> ParameterSymbols { get; } = [];

    /// <summary>
    ///     模拟量变量集合元数据
    /// </summary>
    public ObservableCollection<SymbolModel> AnalogSymbols { get; } = [];

    /// <summary>
    ///     离散量变量集合元数据
    /// </summary>
    public ObservableCollection<SymbolModel> DiscreteSymbols { get; } = [];

    /// <summary>
    ///     速度变量集合元数据
    /// </summary>
    public ObservableCollection<SymbolModel> VelocitySymbols { get; } = [];

    #endregion
}
