/*
 * Event data carrying a received byte buffer and a count. The array reference is stored as passed,
 * and Length is never checked against Data.Length.
 */
using System;
using MotionHost.Core.Enums;

// ReSharper disable once CheckNamespace

namespace ValteNo.CommonModule;


public sealed class DataReceivedEventArgs : EventArgs
{
    public DataReceivedEventArgs(byte[] data, int length)
    {
        Data = data;
        Length = length;
    }

    public byte[] Data { get; }

    public int Length { get; }
}
