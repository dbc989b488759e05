/*
 * Prism event with no payload, used to request the maintenance window.
 */
using Prism.Events;

namespace MotionHost.ViewModels;

public class ShowMaintenanceWindowEvent : PubSubEvent;
