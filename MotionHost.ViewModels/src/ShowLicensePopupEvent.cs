/*
 * Prism event with no payload, used to request the license popup.
 */
using Prism.Events;

namespace MotionHost.ViewModels;

public class ShowLicensePopupEvent : PubSubEvent;
