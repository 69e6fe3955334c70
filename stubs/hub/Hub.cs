// 集线器替身（设备的替身，不属于程序本身），见 README 的 Stubs 一节
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace BraveLix.Stubs
{
    /// <summary>
    /// 集线器替身：五口 RS-485 集线器是一台设备，这里没有。本程序从标准输入读串口线上的字节，
    /// 从标准输出回复，由 socat 接到虚拟串口的另一端。
    /// 收到 AA 5B：以所持参数回复 43 字节帧；收到 ParseReadResponse 接受的设置帧：保存参数，回复 AA 00 5B；
    /// 其余忽略。
    /// </summary>
    static class Hub
    {
        static void Main()
        {
            var held = new DeviceConfig();
            held.Version = "1.0.1";

            Stream input  = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            var buffer = new List<byte>();
            byte[] chunk = new byte[256];
            Task<int> pending = null;

            while (true)
            {
                if (pending == null)
                    pending = input.ReadAsync(chunk, 0, chunk.Length);
                // 线路空闲 200 ms：丢弃未收完的指令
                if (!pending.Wait(200))
                {
                    buffer.Clear();
                    continue;
                }
                int n = pending.Result;
                pending = null;
                if (n <= 0) return;
                buffer.AddRange(new ArraySegment<byte>(chunk, 0, n));

                while (buffer.Count >= 2)
                {
                    if (buffer[0] != ProtocolHelper.StartByte)
                    {
                        buffer.RemoveAt(0);
                        continue;
                    }
                    if (buffer[1] == ProtocolHelper.EndByte)
                    {
                        buffer.RemoveRange(0, 2);
                        Reply(output, ProtocolHelper.BuildSetCommand(held));
                        continue;
                    }
                    if (buffer.Count < ProtocolHelper.FrameLength) break;

                    DeviceConfig config;
                    if (ProtocolHelper.ParseReadResponse(buffer.GetRange(0, ProtocolHelper.FrameLength).ToArray(), out config))
                    {
                        held = config;
                        buffer.RemoveRange(0, ProtocolHelper.FrameLength);
                        Reply(output, new byte[] { ProtocolHelper.StartByte, 0x00, ProtocolHelper.EndByte });
                    }
                    else
                    {
                        buffer.RemoveAt(0);
                    }
                }
            }
        }

        private static void Reply(Stream output, byte[] frame)
        {
            output.Write(frame, 0, frame.Length);
            output.Flush();
        }
    }
}
