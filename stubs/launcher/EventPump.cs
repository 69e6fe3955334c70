// 串口事件泵替身（补 Mono 不触发的 DataReceived，不属于程序本身），见 README 的 Stubs 一节
using System;
using System.Collections;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BraveLix.Stubs
{
    /// <summary>
    /// 串口事件泵替身：Mono 声明了 SerialPort.DataReceived 却从不触发（其内部 OnDataReceived 无人调用）。
    /// 后台线程查看各打开窗体的 SerialPort 字段，端口已打开且有数据可读时经该内部方法触发事件，
    /// 与 Windows 在线程池线程上触发一样。
    /// </summary>
    public static class EventPump
    {
        private static readonly MethodInfo _onDataReceived = typeof(SerialPort).GetMethod(
            "OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null,
            new[] { typeof(SerialDataReceivedEventArgs) }, null);
        private static readonly ConstructorInfo _newArgs = typeof(SerialDataReceivedEventArgs).GetConstructor(
            BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialData) }, null);

        public static void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        private static void Run()
        {
            while (true)
            {
                Thread.Sleep(10);
                try
                {
                    foreach (Form form in new ArrayList(Application.OpenForms))
                    {
                        foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            var port = field.GetValue(form) as SerialPort;
                            // This raises DataReceived with SerialData.Chars whenever any byte
                            // waits to be read, and again every 10 ms while bytes stay unread; it
                            // ignores ReceivedBytesThreshold and never reports SerialData.Eof,
                            // unlike .NET on Windows.
                            if (port != null && port.IsOpen && port.BytesToRead > 0)
                                _onDataReceived.Invoke(port, new[] { _newArgs.Invoke(new object[] { SerialData.Chars }) });
                        }
                    }
                }
                catch (Exception)
                {
                    // 查看期间窗体关闭或端口被关闭：下一轮再看
                }
            }
        }
    }
}
