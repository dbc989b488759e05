/*
 * Event data carrying the exception tied to a disconnection, stored as passed with no null check.
 */
using System;

// ReSharper disable once CheckNamespace

namespace ValteNo.CommonModule;

public sealed class DisconnectedEventArgs : EventArgs
{
    public DisconnectedEventArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
