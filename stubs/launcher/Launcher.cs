// 启动器替身（不属于程序本身），见 README 的 Stubs 一节
using System;

namespace BraveLix.Stubs
{
    /// <summary>
    /// 启动器替身：先启动串口事件泵（Mono 不触发 DataReceived），再调用 BraveLix.exe 的入口点，
    /// 由 Program.Main 原样启动程序。
    /// </summary>
    static class Launcher
    {
        [STAThread]
        static void Main()
        {
            EventPump.Start();
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
