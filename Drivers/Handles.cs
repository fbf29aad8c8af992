namespace Drivers
{
    /// <summary>A driver's frame or command to its port: a string or a byte[].</summary>
    public delegate void SendDataHandle(object data);
    /// <summary>A driver's reading of one control, kept by its device.</summary>
    public delegate void DataReturnHandle(string control, object value);
    /// <summary>The last value of another device's control, or null.</summary>
    public delegate object CrossRefHandle(string device, string control);
    /// <summary>Sets another device's control.</summary>
    public delegate void CrossCtrlHandle(string device, string control, object sv);
    public delegate void ShowMsgHandle(object msg);
    /// <summary>Ends the running recipe step early.</summary>
    public delegate void GotoNextHandle();
}
