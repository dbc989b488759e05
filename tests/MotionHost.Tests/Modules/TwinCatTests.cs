/*
 * Drives the TwinCAT settings popup end to end against an emulated PLC. A parameter tree is
 * registered under a fixed AMS address, the emulated platform is connected as a TwinCAT
 * controller, and the module is initialized into a container. Opening the motion page of the
 * settings window then brings up the popup, and the test works through the popup's own view model.
 * Each read, write or export ends in a message box that Outcome waits for, checks and dismisses.
 * The static PLC registry and folder-dialog hook are reset in Dispose so later tests in the
 * collection start clean, and the last test checks SymbolModel's parse and range rules with no PLC
 * at all.
 */
using System.Text.Json.Nodes;
using MessageBox.Shared;
using MotionHost.Core;
using MotionHost.Modules.TwinCAT.ViewModels;
using MotionHost.Tests.Emulator;
using MotionHost.ViewModels;
using MotionHost.ViewModels.CrossPlatform;
using Prism.Ioc;
using Prism.Modularity;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;
using static MotionHost.Tests.TestEnvironment;
using static MotionHost.Tests.ViewModels.ViewModelsHost;

namespace MotionHost.Tests.Modules;

/// <summary>
/// The TwinCAT module joined as the program joins it: TwinCATModule registers into the shell's
/// container and hooks its popup into the settings window. The controller is the emulated platform
/// on 127.0.0.1 added as a TwinCAT controller, and its PLC the symbol tree registered at
/// "127.0.0.1.1.1", port 350.
/// </summary>
[Collection(nameof(EmulatorCollection))]
public sealed class TwinCatTests(EmulatorHost emulator) : IDisposable
{
    /// <summary>
    /// Static, so every test targets the same registry entry; Dispose removes it, which is what
    /// lets the failure test's first read find no tree.
    /// </summary>
    private static readonly AmsAddress Plc = new("127.0.0.1.1.1", 350);
    /// <summary>
    /// xUnit builds a new instance per test, so each test exports into its own folder, and Dispose
    /// deletes it with whatever Paras.json was written.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("twincat-").FullName;

    /// <summary>
    /// Undoes the process-wide changes a test can make: the registered tree and the folder dialog
    /// factory are both static and would otherwise leak into later tests.
    /// </summary>
    public void Dispose()
    {
        AdsTargets.Remove(Plc);
        CurrentPlatform.CreateOpenFolderDialog = null;
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Only two type names are produced: "REAL" for ADST_REAL32 and "UDINT" for anything else,
    /// which covers the UINT32 serial number.
    /// </summary>
    private static AdsSymbol Symbol(string name, AdsDataTypeId type, object value) =>
        new(name, type == AdsDataTypeId.ADST_REAL32 ? "REAL" : "UDINT", type) { Value = value };

    /// <summary>Parameters at the top, and a structure (ADST_BIGTYPE, 65) holding two more.</summary>
    private static List<ISymbol> ParameterTree()
    {
        // The structure is given no value of its own, only children, which is why its tree title
        // later reads "GVL = ".
        var gvl = new AdsSymbol("GVL", "ST_Paras", (AdsDataTypeId)65);
        gvl.SubSymbols.Add(Symbol("maxRoll", AdsDataTypeId.ADST_REAL32, 10f));
        gvl.SubSymbols.Add(Symbol("homeOffset", AdsDataTypeId.ADST_REAL32, 2f));
        // Order matters: the tests index SymbolModels by position (0 maxPitch, 1 KpPos, 2 stroke,
        // 3 SN, 4 GVL), and the export is checked in the same order.
        return
        [
            Symbol("maxPitch", AdsDataTypeId.ADST_REAL32, 20f),
            Symbol("KpPos", AdsDataTypeId.ADST_REAL32, 5f),
            Symbol("stroke", AdsDataTypeId.ADST_REAL32, 450f),
            Symbol("SN", AdsDataTypeId.ADST_UINT32, 1234u),
            gvl,
        ];
    }

    /// <summary>
    /// Searches only top-level AdsSymbols, so GVL's children are out of reach; Single throws if the
    /// name is absent, as KpPos is once the second test removes it.
    /// </summary>
    private static object? PlcValue(List<ISymbol> tree, string name) => tree.OfType<AdsSymbol>().Single(s => s.InstanceName == name).Value;

    /// <summary>The emulated platform, added by hand as a TwinCAT controller.</summary>
    private async Task<MotionBase> ConnectTwinCatAsync()
    {
        // The controller type is changed on the connection info before Connect, so MotionBase
        // talks to the platform as a TwinCAT controller.
        var info = emulator.PlatformConnection();
        info.MotionControllerType = MotionControllerTypes.TwinCat;
        var motion = new MotionBase();
        motion.Start();
        motion.Connect(info);
        // Waits up to 15 000 ms for the link before any popup is opened.
        await WaitUntil(() => motion.IsConnected, 15_000, "the platform link");
        return motion;
    }

    private static IContainerProvider Join(MotionBase motion)
    {
        var container = CreateContainer(motion);
        // Registered before the module's own types, so resolving "TwinCATSettingsView" yields a
        // View whose DataContext OpenPopup reads back.
        container.Register<object, View>("TwinCATSettingsView");
        IModule module = new TwinCATModule();
        // RegisterTypes runs before OnInitialized, the order Prism uses, so the initialization
        // step can resolve what was registered.
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    /// <summary>Opens the motion page of the settings window, which opens the TwinCAT popup.</summary>
    private static (SettingsWindowViewModel Settings, MessageBoxViewModel Popup, TwinCatSettingsViewModel ViewModel) OpenPopup(IContainerProvider container)
    {
        var settings = container.Resolve<SettingsWindowViewModel>();
        // Switching to the motion page is what opens the popup; Single fails if it opened zero
        // times or more than once.
        settings.SelectedIndex = SettingsWindowViewModel.PageMotionSettings;
        var popup = OpenMessageBoxes().Single(b => b.Title == "LangResTwinCATSettingsTitle");
        // The view model is taken from the popup's content rather than resolved again, so the test
        // drives the same instance bound to the popup.
        return (settings, popup, Assert.IsType<TwinCatSettingsViewModel>(((View)popup.CustomizeContent!).DataContext));
    }

    /// <summary>Waits for the outcome of a read or write box, checks it and closes it with OK.</summary>
    private static async Task Outcome(string message)
    {
        // Outcome boxes are told apart from the popup by their OK button; the test waits for one,
        // then requires exactly one.
        await WaitUntil(() => OpenMessageBoxes().Any(b => b.ButtonBehaviors.Any(x => x.ButtonContent == "LangResOK")), what: message);
        var box = OpenMessageBoxes().Single(b => b.ButtonBehaviors.Any(x => x.ButtonContent == "LangResOK"));
        Assert.Equal(message, box.Message);
        // Closing it matters: otherwise the next Outcome call would find two OK boxes and Single
        // would fail.
        box.Click("LangResOK");
    }

    [Fact]
    public async Task ThePopupFromTheSettingsWindowReadsTheTreeWritesOneAndAllAndExportsParas()
    {
        var tree = ParameterTree();
        // Registered before connecting, so the first read already finds the tree.
        AdsTargets.Add(Plc, tree);
        using var motion = await ConnectTwinCatAsync();
        var (settings, popup, vm) = OpenPopup(Join(motion));

        popup.Click("Read");
        await Outcome("LangResSuccessToReadSettings");
        Assert.True(vm.HasRead);
        // Values render in short form, so 20f shows as "20", and the structure shows an empty
        // value.
        Assert.Equal(["maxPitch = 20", "KpPos = 5", "stroke = 450", "SN = 1234", "GVL = "], vm.SymbolModels.Select(s => s.TreeItemTitle));
        var gvl = vm.SymbolModels[4];
        Assert.Equal(["maxRoll = 10", "homeOffset = 2"], gvl.SubSymbols.Select(s => s.TreeItemTitle));
        // These limits and read-only flags are not carried by the tree: maxPitch reads back as
        // 0..40 and writable, homeOffset as 0..20.
        Assert.Equal((0f, 40f, false), (vm.SymbolModels[0].MinValue, vm.SymbolModels[0].MaxValue, vm.SymbolModels[0].IsReadonly));
        Assert.Equal((0f, 20f), (gvl.SubSymbols[1].MinValue, gvl.SubSymbols[1].MaxValue));
        Assert.True(vm.SymbolModels[2].IsReadonly && vm.SymbolModels[3].IsReadonly);

        // One value, edited within its range and written.
        var maxPitch = vm.SymbolModels[0];
        // The write command acts on the selected symbol, so selection comes before editing.
        vm.SelectedSymbolModel = maxPitch;
        maxPitch.NewValue = "50";
        // 50 lies above maxPitch's maximum of 40, so the value is flagged and writing is disabled;
        // 25 then clears both.
        Assert.Equal("LangResValidValueRange", maxPitch.NewValueErrorMessage);
        Assert.False(vm.WriteCommand.CanExecute());
        maxPitch.NewValue = "25";
        Assert.True(vm.WriteCommand.CanExecute());
        await vm.WriteCommand.Execute();
        await Outcome("LangResSuccessToSaveSettings");
        // The write reaches the emulated tree itself, and the row's title follows the new value.
        Assert.Equal(25f, PlcValue(tree, "maxPitch"));
        Assert.Equal("maxPitch = 25", maxPitch.TreeItemTitle);

        // All writable values at once; a read-only one is left as the PLC has it.
        vm.SymbolModels[1].NewValue = "7";
        // stroke is read-only, so its 999 is not sent and the PLC keeps 450, while KpPos takes 7.
        vm.SymbolModels[2].NewValue = "999";
        popup.Click("LangResWriteAll");
        await Outcome("LangResSuccessToSaveSettings");
        Assert.Equal((25f, 7f, 450f), (PlcValue(tree, "maxPitch"), PlcValue(tree, "KpPos"), PlcValue(tree, "stroke")));

        // The dialog returns the temp folder without showing anything, so Export writes straight
        // to disk.
        CurrentPlatform.CreateOpenFolderDialog = () => new FolderDialog(_dir);
        vm.ExportCommand.Execute();
        // Paras.json is a JSON array of objects with Name and Value, and with SubSymbols for a
        // structure.
        var paras = JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "Paras.json")))!.AsArray();
        Assert.Equal(["maxPitch", "KpPos", "stroke", "SN", "GVL"], paras.Select(p => (string)p!["Name"]!));
        // The exported values are those after both writes: 25, 7 and 450.
        Assert.Equal([25f, 7f, 450f], paras.Take(3).Select(p => (float)p!["Value"]!));
        // SN keeps its unsigned integer form in the file.
        Assert.Equal(1234u, (uint)paras[3]!["Value"]!);
        Assert.Equal(["maxRoll", "homeOffset"], paras[4]!["SubSymbols"]!.AsArray().Select(p => (string)p!["Name"]!));

        // Going back closes the popup; the settings window returns to the page it came from.
        popup.Click("GoBack");
        Assert.DoesNotContain(popup, OpenMessageBoxes());
        // The page change back to Device is waited for rather than checked at once.
        await WaitUntil(() => settings.SelectedIndex == SettingsWindowViewModel.PageDevice, what: "the device page");
    }

    [Fact]
    public async Task WithoutAnAnsweringPlcNothingIsReadAndAValueThatFailsToLoadIsNotWritten()
    {
        // No tree is registered here, so nothing answers at the PLC address on the first read.
        using var motion = await ConnectTwinCatAsync();
        var (_, popup, vm) = OpenPopup(Join(motion));
        // The finally clause closes the popup even when an assertion fails, so no open box carries
        // over into another test.
        try
        {
            // No PLC at the controller's address yet.
            popup.Click("Read");
            await Outcome("LangResFailedToReadSettings");
            Assert.False(vm.HasRead);
            // Write-all stays disabled until a read has succeeded.
            Assert.False(popup.ButtonBehaviors.Single(b => b.ButtonContent == "LangResWriteAll").CanExecute);

            var tree = ParameterTree();
            AdsTargets.Add(Plc, tree);
            popup.Click("Read");
            await Outcome("LangResSuccessToReadSettings");
            Assert.True(popup.ButtonBehaviors.Single(b => b.ButtonContent == "LangResWriteAll").CanExecute);

            // KpPos is gone from the PLC: selecting it cannot load its value, so it cannot be written.
            tree.RemoveAt(1);
            var kpPos = vm.SymbolModels[1];
            vm.SelectedSymbolModel = kpPos;
            kpPos.NewValue = "7";
            // The value failed to load on selection, so the title shows only the name, and writing
            // stays disabled even though 7 is a valid value.
            Assert.False(kpPos.IsValueLoaded);
            Assert.Equal("KpPos", kpPos.TreeItemTitle);
            Assert.False(vm.WriteCommand.CanExecute());
        }
        finally
        {
            popup.Click("GoBack");
        }
    }

    [Fact]
    public void ANewValueIsCheckedByTheSymbolsTypeAndLimits()
    {
        // Builds a model with no PLC behind it, with limits 1..10 unless others are given.
        SymbolModel Model(AdsDataTypeId type, float min = 1, float max = 10, bool readOnly = false) =>
            new(new AdsSymbol("x", "", type)) { DataTypeId = type, MinValue = min, MaxValue = max, IsReadonly = readOnly };
        string Error(SymbolModel model, string value)
        {
            model.NewValue = value;
            // This check runs for every value passed through Error: CanWrite is true exactly when
            // the message is empty.
            Assert.Equal(model.NewValueErrorMessage == "", model.CanWrite);
            return model.NewValueErrorMessage;
        }

        var real = Model(AdsDataTypeId.ADST_REAL32);
        Assert.Equal("LangResInvalidValue", Error(real, "fast"));
        // Both ends are inclusive: 1 and 10 pass, while 0 and 11 fail the range check.
        Assert.Equal("", Error(real, "1"));
        Assert.Equal("", Error(real, "10"));
        Assert.Equal("LangResValidValueRange", Error(real, "11"));
        Assert.Equal("LangResValidValueRange", Error(real, "0"));

        var count = Model(AdsDataTypeId.ADST_UINT32);
        // For UINT32, a negative or fractional text is an invalid value rather than an
        // out-of-range one; 11 parses but is out of range.
        Assert.Equal("LangResInvalidValue", Error(count, "-1"));
        Assert.Equal("LangResInvalidValue", Error(count, "2.5"));
        Assert.Equal("LangResValidValueRange", Error(count, "11"));
        Assert.Equal("", Error(count, "10"));

        // Other types are never rejected; a symbol without listed limits accepts no number.
        Assert.Equal("", Error(Model((AdsDataTypeId)65), "anything"));
        // With no limits set, even 0 falls outside the range.
        Assert.Equal("LangResValidValueRange", Error(new SymbolModel(new AdsSymbol("x", "", AdsDataTypeId.ADST_REAL32)) { DataTypeId = AdsDataTypeId.ADST_REAL32 }, "0"));

        // The range message names the limits, in invariant form.
        var resources = ResourcesProvider.GetResource;
        // Swaps the static resource lookup for a two-placeholder format; the finally clause
        // restores it for other tests.
        ResourcesProvider.GetResource = key => key == "LangResValidValueRange" ? "{0} .. {1}" : key;
        try
        {
            // The limits 0.1 and 10 are written with two decimals in invariant form: "0.10 ..
            // 10.00".
            Assert.Equal("0.10 .. 10.00", Error(Model(AdsDataTypeId.ADST_REAL32, 0.1f), "20"));
        }
        finally
        {
            ResourcesProvider.GetResource = resources;
        }

        // A read-only symbol shows no error yet cannot be written, the one case where Error's
        // check would not hold, so it is tested directly.
        var readOnly = Model(AdsDataTypeId.ADST_REAL32, readOnly: true);
        readOnly.NewValue = "5";
        Assert.Equal("", readOnly.NewValueErrorMessage);
        Assert.False(readOnly.CanWrite);
    }

    private sealed class FolderDialog(string folder) : IOpenFolderDialog
    {
        public string? Title { get; set; }
        public string? InitialDirectory { get; set; }
        public bool Multiselect { get; set; }
        public string? FolderName { get; set; }

        /// <summary>
        /// Sets FolderName to the given folder and reports success, as if the user had picked it.
        /// </summary>
        public bool? ShowDialog()
        {
            FolderName = folder;
            return true;
        }
    }
}
