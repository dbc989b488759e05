/*
 * Turns device state and motion sub-state enum values into display text by looking up a localized
 * resource key through ResourcesProvider.GetResource. Both methods work the same way: a switch
 * picks the key for each known value, and the trailing null-coalescing falls back to the enum's
 * own name whenever no text comes back. They keep no state of their own; the only shared input is
 * the GetResource delegate, read anew on each call.
 */
using MotionHost.Core.Enums;

namespace MotionHost.Core
{
    public static class StatusWordConverter
    {
        /// <summary>
        /// The result comes in two stages: the switch maps the state to a resource key and invokes
        /// GetResource, then ?? replaces a null result with statusWord.ToString(). A null comes
        /// back when GetResource is unset, when the lookup returns null, or when it returns
        /// something other than a string. Example: with GetResource unset, STATE_Fault yields
        /// "STATE_Fault". Values with no arm, including numbers cast to eState that have no name,
        /// take the default arm and print their name or number.
        /// </summary>
        public static string StatusWordToString(eState statusWord)
        {
            // STATE_MovingToNeutral and STATE_ActuatorToNeutral share one key, so both show the
            // same text.
            return statusWord switch
            {
                eState.STATE_OFF => ResourcesProvider.GetResource?.Invoke("LangRes_State_Off") as string,
                eState.STATE_PoweredUp => ResourcesProvider.GetResource?.Invoke("LangRes_State_PoweredUp") as string,
                eState.STATE_Zeroing => ResourcesProvider.GetResource?.Invoke("LangRes_State_Zeroing") as string,
                eState.STATE_Origin => ResourcesProvider.GetResource?.Invoke("LangRes_State_Origin") as string,
                eState.STATE_Ascending => ResourcesProvider.GetResource?.Invoke("LangRes_State_Ascending") as string,
                eState.STATE_Neutral => ResourcesProvider.GetResource?.Invoke("LangRes_State_Neutral") as string,
                eState.STATE_Running => ResourcesProvider.GetResource?.Invoke("LangRes_State_Running") as string,
                eState.STATE_MovingToNeutral => ResourcesProvider.GetResource?.Invoke("LangRes_State_ToNeutral") as string,
                eState.STATE_ActuatorToNeutral => ResourcesProvider.GetResource?.Invoke("LangRes_State_ToNeutral") as string,
                eState.STATE_Descending => ResourcesProvider.GetResource?.Invoke("LangRes_State_Descending") as string,
                eState.STATE_Holding => ResourcesProvider.GetResource?.Invoke("LangRes_State_Holding") as string,
                eState.STATE_Fault => ResourcesProvider.GetResource?.Invoke("LangRes_State_Fault") as string,
                eState.STATE_Emergency => ResourcesProvider.GetResource?.Invoke("LangRes_State_Emergency") as string,
                eState.STATE_Frozen => ResourcesProvider.GetResource?.Invoke("LangRes_State_Frozen") as string,
                eState.STATE_ActuatorFollowUp => ResourcesProvider.GetResource?.Invoke("LangRes_State_FollowUp") as string,
                eState.STATE_ActuatorToSettled => ResourcesProvider.GetResource?.Invoke("LangRes_State_Settled") as string,
                eState.STATE_PoweringUp => ResourcesProvider.GetResource?.Invoke("LangRes_State_PoweringUp") as string,
                eState.STATE_Inhibited => ResourcesProvider.GetResource?.Invoke("LangRes_State_PoweringDown") as string,
                eState.STATE_Resetting => ResourcesProvider.GetResource?.Invoke("LangRes_State_Initialized") as string,
                eState.STATE_FaultResetting => ResourcesProvider.GetResource?.Invoke("LangRes_State_FaultResetting") as string,
                eState.STATE_Maintenance => ResourcesProvider.GetResource?.Invoke("LangRes_State_Maintenance") as string,
                _ => statusWord.ToString(),
            } ?? statusWord.ToString();
        }

        /// <summary>
        /// Same pattern for sub-states: key lookup first, enum name as fallback. PLAYBACK_STOPPED
        /// and PTP_STOPPED share a key, so both read alike on screen.
        /// </summary>
        public static string MotionStateToString(eSubState motionState)
        {
            return motionState switch
            {
                eSubState.IDLE => ResourcesProvider.GetResource?.Invoke("LangResMotionStateIDLE") as string,
                eSubState.DOF => ResourcesProvider.GetResource?.Invoke("LangResMotionStateDOF") as string,
                eSubState.ActuatorPos => ResourcesProvider.GetResource?.Invoke("LangResMotionStateActuatorPosition") as string,
                eSubState.Washout => ResourcesProvider.GetResource?.Invoke("LangResMotionStateCueing") as string,
                eSubState.PLAYBACK_PLAYING => ResourcesProvider.GetResource?.Invoke("LangResMotionStatePlaying") as string,
                eSubState.PLAYBACK_PAUSED => ResourcesProvider.GetResource?.Invoke("LangResMotionStatePaused") as string,
                eSubState.PLAYBACK_FINISHED => ResourcesProvider.GetResource?.Invoke("LangResMotionStateFinished") as string,
                eSubState.PLAYBACK_STOPPED => ResourcesProvider.GetResource?.Invoke("LangResMotionStateStopped") as string,
                eSubState.PLAYBACK_ERROR => ResourcesProvider.GetResource?.Invoke("LangResMotionStateFailed") as string,
                eSubState.AutoCompensation => ResourcesProvider.GetResource?.Invoke("LangResXXX") as string,
                eSubState.PTP_MOVING => ResourcesProvider.GetResource?.Invoke("LangResMotionStateMoving") as string,
                eSubState.PTP_REACHED => ResourcesProvider.GetResource?.Invoke("LangResMotionStateReached") as string,
                eSubState.PTP_STOPPED => ResourcesProvider.GetResource?.Invoke("LangResMotionStateStopped") as string,
                eSubState.SINE => ResourcesProvider.GetResource?.Invoke("LangResMotionStateSine") as string,
                eSubState.ACTUATOR_SINE => ResourcesProvider.GetResource?.Invoke("LangResMotionStateActuatorSine") as string,
                _ => motionState.ToString(),
            } ?? motionState.ToString();
        }
    }
}
