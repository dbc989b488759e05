namespace MotionHost.AppServices.Services;

/// <summary>
/// Plays stroke-percent scripts for digital-input triggers (the joystick module provides it; when
/// that module is not loaded, nothing implements it and the triggers are ignored).
/// </summary>
public interface IStrokeScriptPlayback
{
    /// <summary>
    /// Plays the stroke script in <paramref name="scriptFile"/>. With
    /// <paramref name="resumeIfLoaded"/> a paused script from the same file resumes instead of
    /// restarting. False when the script could not be started.
    /// </summary>
    bool TryPlayStrokeScript(string scriptFile, bool resumeIfLoaded);

    /// <summary>Stops the stroke script if it is the one from <paramref name="scriptFile"/>.</summary>
    bool TryStopStrokeScript(string scriptFile);

    /// <summary>Pauses the stroke script if it is the one from <paramref name="scriptFile"/>.</summary>
    bool TryPauseStrokeScript(string scriptFile);
}
