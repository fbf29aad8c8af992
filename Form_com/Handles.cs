namespace Form_com
{
    public delegate void ShowMsgHandle(object msg);
    public delegate void RunningStateChangeHandle(bool isRunning);
    /// <summary>The log window asks the AI about the text given.</summary>
    public delegate void AIstartHandle(string text);
}
