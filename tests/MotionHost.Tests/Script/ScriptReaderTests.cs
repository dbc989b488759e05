/*
 * Checks ScriptReader.Read against small CSV scripts, each written into a temporary folder that
 * this instance creates and Dispose deletes with its contents. One case is one file, and its path
 * goes straight to the reader. The cases cover titled pose scripts, untitled scripts whose mode
 * follows from their values, and files the reader must refuse with an ApplicationException.
 */
using MotionHost.Script;

namespace MotionHost.Tests.Script;

public sealed class ScriptReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("MotionHostScripts_").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The name hides System.IO.File inside this class, which is why the body spells that type out
    /// in full.
    /// </summary>
    private string File(string name, params string[] lines)
    {
        var path = Path.Combine(_dir, name);
        System.IO.File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void ATitledPoseScriptIsReadInAxisOrderWithItsTurntableAndSwitchChanges()
    {
        var script = ScriptReader.Read(File("pose.CSV",
            "Heave,Roll,Pitch,Yaw,Surge,Sway,Turntable,ExternalIOY2",
            "6,2,1,3,5,4,10.5,0",
            "12,2,1.5,3,5,4,11,1",
            "18,2,2,3,5,4,11.5,1",
            "24,2,2.5,3,5,4,12,0"));

        // A header row of axis names gives Pose mode. The second data row, Heave 12, Roll 2, Pitch
        // 1.5, Yaw 3, Surge 5, Sway 4, is expected back as 1.5, 2, 3, 4, 5, 12.
        Assert.Equal(MotionModes.Pose, script.MotionMode);
        // Values are Pitch, Roll, Yaw, Sway, Surge, Heave whatever the column order.
        Assert.Equal([1.5f, 2, 3, 4, 5, 12], script.Items[1].Values);
        Assert.Equal([10.5f, 11, 11.5f, 12], script.Items.Select(i => i.Turntable));
        Assert.True(script.HasTurntableData);
        // A switch keeps only its changes: off, on, (on), off.
        Assert.Equal(new bool?[] { false, true, null, false }, script.Items.Select(i => i.Y[1]));
        // Only ExternalIOY2 is present, so index 1 holds the switch and index 0 stays unset in
        // every item.
        Assert.All(script.Items, i => Assert.Null(i.Y[0]));
        Assert.True(script.HasExternalIOData);

        // Without a turntable column the items carry no turntable value.
        var platformOnly = ScriptReader.Read(File("platform.csv", "Pitch,Roll,Yaw,Sway,Surge,Heave", "1,2,3,4,5,6"));
        // NaN rather than zero marks the missing value, so a real turntable value of zero stays
        // distinct from no value.
        Assert.True(float.IsNaN(platformOnly.Items[0].Turntable));
        Assert.False(platformOnly.HasTurntableData);
    }

    [Fact]
    public void AnUntitledScriptIsAStrokeScriptWhileEveryAxisStaysWithinZeroToHundred()
    {
        // With no header row, six values from 0 to 100 make this a stroke-percent script.
        var stroke = ScriptReader.Read(File("stroke.csv", "10,20,30,40,50,60,", "0,100,50,50,50,50,"));
        Assert.Equal(MotionModes.StrokePercent, stroke.MotionMode);
        Assert.Equal([0f, 100, 50, 50, 50, 50], stroke.Items[1].Values);
        // An empty turntable column is no turntable data.
        Assert.False(stroke.HasTurntableData);
        Assert.False(stroke.HasExternalIOData);

        // A single -5 in the second row lies outside 0 to 100, and that alone makes the whole
        // untitled script a pose script.
        var pose = ScriptReader.Read(File("pose.csv", "0,0,0,0,0,0,1", "-5,0,0,0,0,0,2"));
        Assert.Equal(MotionModes.Pose, pose.MotionMode);
        Assert.Equal([1f, 2], pose.Items.Select(i => i.Turntable));
    }

    [Fact]
    public void IncompleteOrUnreadableScriptsAreRefused()
    {
        void Refused(string file) => Assert.Throws<ApplicationException>(() => ScriptReader.Read(file));

        // The refused files, in order: pose and stroke columns mixed, an axis missing, an unknown
        // column, a bad cell in a later row, and a turntable column filled in one row but empty in
        // the next.
        Refused(File("mixed.csv", "Pitch,Roll,Yaw,Sway,Surge,Heave,Stroke1", "0,0,0,0,0,0,0"));
        Refused(File("missing.csv", "Pitch,Roll,Yaw,Sway,Surge", "0,0,0,0,0"));
        Refused(File("unknown.csv", "Pitch,Roll,Yaw,Sway,Surge,Heave,Speed", "0,0,0,0,0,0,0"));
        Refused(File("cell.csv", "Stroke1,Stroke2,Stroke3,Stroke4,Stroke5,Stroke6", "1,2,3,4,5,6", "1,2,x,4,5,6"));
        Refused(File("turntable.csv", "0,0,0,0,0,0,1", "0,0,0,0,0,0,"));
        // The layout of .dpsf files is nowhere in the code.
        Refused(File("show.dpsf", "anything"));
        Refused(File("script.txt", "0,0,0,0,0,0"));
    }
}
