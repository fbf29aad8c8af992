/*
 * Declares a driver shell that a host fills in. Its public delegate fields are typed from Drivers,
 * and it holds a string parameter map. Its lifecycle, control and receive hooks have empty bodies,
 * so calling them changes nothing.
 */
using System.Collections.Generic;
using Drivers;

public class csDriver
{
    public DataReturnHandle DataReturn;   //内置函数，回送数据
    public SendDataHandle SendData;     //内置函数，向网口、串联发送数据
    public CrossRefHandle CrossRef;      //内置函数  
    public CrossCtrlHandle CrossCtrl;   //内置函数
    public GotoNextHandle GotoNext;   //内置函数
    public ShowMsgHandle ShowMsg;  //内置函数
    public ModBus_485 modbus_485;  //内置函数
    /// <summary>
    /// The constructor does not create this map, so it stays null until something outside assigns
    /// it.
    /// </summary>
    public Dictionary<string, string> ParamList;

    public csDriver()
    {
    }

    //系统在点击"测试"按钮的时候执行,加载参数都应放在本函数
    public void initialize()
    {

    }
    
    //系统在点击"退出测试"按钮的时候执行,保存参数都应放在本函数
    public void end()
    {


    }

    //获取控件的值
    public void getValue(string control)
    {

    }

    //向控件设置值
    public void setValue(string control, object sv)
    {

    }

    //系统在接收到 设备 发来的数据之后执行
    public void receiver(object rawdata)
    {

    }
}
