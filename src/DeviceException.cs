/*
 * Plain exception with an optional message; ToString simply defers to the base.
 */
using System;

internal class DeviceException : Exception
{
    public DeviceException() { }
    public DeviceException(String msg)
        : base(msg)
    {
    }
    public override string ToString()
    {
        return base.ToString();
    }
}
