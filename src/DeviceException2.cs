using System;
using System.Text;

// An error a J2534 function returned, with the DLL's last-error text.
internal class DeviceException2 : DeviceException
{
    public J2534Err err;
    public DeviceException2(J2534Err err, StringBuilder errMsg)
        : base(errMsg.ToString())
    {
        this.err = err;
    }
    public int ErrorCode { get { return (int)err; } }
    public String ErrorDescription()
    {
        return err + ": " + Message;
    }
}
