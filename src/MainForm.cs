/*
 * Provides a serial-port tool window: it opens a chosen COM port, sends a read or set frame built
 * by ProtocolHelper, waits for the device's reply and shows or applies it, and logs every byte
 * received. Sends run on thread-pool tasks, and the port's DataReceived handler runs on its own
 * thread. They meet through the shared _receiveBuffer (guarded by _bufferLock) and the
 * _pendingResponse completion source, which a waiting send creates before writing and the receive
 * handler completes when a frame is extracted. Waiting sends take _requestLock one at a time. All
 * UI updates go through AppendReceive or Invoke/BeginInvoke, because none of these threads is the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BraveLix
{
    /// <summary>
    /// Builds every control in code rather than a designer file. Holds one SerialPort for the life
    /// of the window; it is only reconfigured while closed.
    /// </summary>
    public class MainForm : Form
    {
        // 串口对象
        private SerialPort _serialPort;

        // 接收缓冲区（线程安全）
        private readonly List<byte> _receiveBuffer = new List<byte>();
        /// <summary>
        /// Guards _receiveBuffer, which the receive thread appends to and sending tasks clear;
        /// every access in this class takes this lock.
        /// </summary>
        private readonly object    _bufferLock     = new object();

        // 异步响应等待
        /// <summary>
        /// Set by a waiting send and completed either by a received frame or by that send's
        /// timeout.
        /// </summary>
        private TaskCompletionSource<byte[]> _pendingResponse;
        // 等待响应的发送逐个进行，防止后一个覆盖前一个的 _pendingResponse
        private readonly object _requestLock = new object();

        // 接收区最大总行数
        private const int MaxReceiveLines = 5000;

        // 界面控件
        private GroupBox grpConnect;
        /// <summary>
        /// Connection settings for the local port; they are disabled while connected so the open
        /// port's settings cannot drift from what is shown.
        /// </summary>
        private ComboBox cmbPortName;
        private ComboBox cmbBaudRate;
        private ComboBox cmbDataBits;
        private ComboBox cmbStopBits;
        private ComboBox cmbParity;
        private Panel pnlStatusLight;
        private Button btnOpenPort;
        private Button btnClosePort;
        private Button btnRefreshPort;
        private Button btnSearch;
        private Label lblConnectTip;
        private GroupBox grpParams;
        /// <summary>
        /// The four per-port arrays are parallel and indexed by device port index 0..PortCount-1;
        /// ReadConfigFromUI and FillConfigToUI walk them with the same index.
        /// </summary>
        private ComboBox[] cmbPortBaudRate;
        private ComboBox[] cmbPortDataBits;
        private ComboBox[] cmbPortParity;
        private ComboBox[] cmbPortStopBits;
        private TextBox txtVersion;
        private TextBox txtModel;
        /// <summary>
        /// Device-wide parameters; their Minimum/Maximum bound the casts to ushort and byte in
        /// ReadConfigFromUI.
        /// </summary>
        private NumericUpDown nudReadInterval;
        private NumericUpDown nudMaxPacketLen;
        private NumericUpDown nudTimeout;
        private NumericUpDown nudCleanupTimeout;
        private Button btnSetConfig;
        private Button btnReadConfig;
        private RichTextBox rtbSend;
        private CheckBox chkSendHex;
        private ContextMenuStrip cmsCommandSamples;
        private Button btnSampleCmd;
        private Button btnSend;
        private Button btnClearSend;
        private RichTextBox rtbReceive;
        private CheckBox chkReceiveHex;
        private Button btnClearReceive;
        private Label lblCopyright;
        /// <summary>
        /// Owns the context menu, so the Dispose override releases it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // ============================================================
        // 构造函数 + 初始化
        // ============================================================

        public MainForm()
        {
            // Controls must exist before RefreshPortList, which fills cmbPortName and may log to
            // rtbReceive.
            InitializeComponent();
            InitSerialPort();
            RefreshPortList();
        }

        private void InitSerialPort()
        {
            _serialPort = new SerialPort();

            // 数据接收事件（在后台线程触发）
            _serialPort.DataReceived      += SerialPort_DataReceived;
            // SerialPort raises both events on a background thread, so their handlers marshal any
            // UI work.
            _serialPort.ErrorReceived     += SerialPort_ErrorReceived;
        }

        private void RefreshPortList()
        {
            // Remembers the current selection so a refresh keeps the same port selected when it
            // still exists.
            string current = cmbPortName.Text;
            cmbPortName.Items.Clear();
            string[] ports = SerialPort.GetPortNames();

            if (ports.Length == 0)
            {
                // 无串口时插入提示项
                cmbPortName.Items.Add("无可用串口");
                // The placeholder text is matched literally in btnOpenPort_Click, so the two
                // strings must stay identical.
                cmbPortName.SelectedIndex = 0;
                AppendReceive("[系统] 未检测到可用串口\r\n", Color.Yellow);
            }
            else
            {
                // 排序：COM1, COM2, ...
                Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
                // Ordinal comparison sorts character by character, so with COM2 and COM10 present,
                // COM10 is listed first because '1' < '2'.
                cmbPortName.Items.AddRange(ports);

                // 自动选中上次/第一个串口
                if (Array.Exists(ports, p => p == current))
                    cmbPortName.Text = current;
                else
                    cmbPortName.SelectedIndex = 0;
            }
        }

        // ============================================================
        // 串口连接按钮
        // ============================================================

        private void btnOpenPort_Click(object sender, EventArgs e)
        {
            // A second click while already open does nothing.
            if (_serialPort.IsOpen) return;

            string portName = cmbPortName.Text;
            if (string.IsNullOrEmpty(portName) || portName == "无可用串口")
            {
                MessageBox.Show("请先选择有效串口！", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                _serialPort.PortName  = portName;
                // Parse failures from any combo box, as well as Open failures, land in the catch
                // below and leave the port closed.
                _serialPort.BaudRate  = int.Parse(cmbBaudRate.Text);
                _serialPort.DataBits  = int.Parse(cmbDataBits.Text);
                _serialPort.StopBits  = ParseStopBits(cmbStopBits.Text);
                _serialPort.Parity    = ParseParity(cmbParity.Text);
                _serialPort.ReadBufferSize  = 4096;
                _serialPort.WriteBufferSize = 4096;
                _serialPort.ReadTimeout  = 3000;
                // With a 3000 ms WriteTimeout, a stalled Write throws TimeoutException, which
                // SendBytesAsync catches and logs.
                _serialPort.WriteTimeout = 3000;

                _serialPort.Open();

                // The UI switches to connected only after Open has succeeded.
                SetConnectedState(true);
                AppendReceive($"[系统] 串口 {portName} 已打开（波特率:{_serialPort.BaudRate} 数据位:{_serialPort.DataBits} 停止位:{cmbStopBits.Text} 校验:{cmbParity.Text}）\r\n",
                    Color.LimeGreen);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开串口失败：\n{ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnClosePort_Click(object sender, EventArgs e)
        {
            CloseSerialPort();
            AppendReceive("[系统] 串口已关闭\r\n", Color.Yellow);
        }

        private void btnRefreshPort_Click(object sender, EventArgs e)
        {
            // Refreshing is refused while open because the port combo box is disabled then and the
            // open port must stay listed.
            if (_serialPort.IsOpen)
            {
                MessageBox.Show("请先关闭串口再刷新！", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RefreshPortList();
            AppendReceive("[系统] 串口列表已刷新\r\n", Color.Cyan);
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            // Searching is just a read command; a device that answers it is considered found.
            if (!_serialPort.IsOpen)
            {
                MessageBox.Show("请先打开串口！", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            AppendReceive("[系统] 正在搜索设备（发送读取指令）...\r\n", Color.Cyan);
            SendReadCommand();
        }

        // ============================================================
        // 辅助方法
        // ============================================================

        private void CloseSerialPort()
        {
            // Close errors are swallowed so the UI is still reset to the closed state.
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                    _serialPort.Close();
            }
            catch { }

            SetConnectedState(false);
        }

        /// <summary>
        /// 统一管理连接状态下的控件启用/禁用
        /// </summary>
        private void SetConnectedState(bool connected)
        {
            // This is the only place the buttons and combo boxes switch between states; search,
            // refresh and sample buttons stay enabled and check IsOpen themselves.
            pnlStatusLight.BackColor = connected ? Color.LimeGreen : Color.Red;

            btnOpenPort.Enabled    = !connected;
            btnClosePort.Enabled   = connected;
            btnSetConfig.Enabled   = connected;
            btnReadConfig.Enabled  = connected;
            btnSend.Enabled        = connected;

            cmbPortName.Enabled    = !connected;
            cmbBaudRate.Enabled    = !connected;
            cmbDataBits.Enabled    = !connected;
            cmbStopBits.Enabled    = !connected;
            cmbParity.Enabled      = !connected;

            lblConnectTip.Text     = connected
                ? $"串口已连接：{_serialPort.PortName}"
                : "串口已关闭";
            lblConnectTip.ForeColor = connected
                ? Color.FromArgb(0, 180, 0)
                : Color.Gray;
        }

        // ============================================================
        // 参数设置按钮
        // ============================================================

        private void btnReadConfig_Click(object sender, EventArgs e)
        {
            if (!_serialPort.IsOpen) return;

            AppendReceive("[参数] 发送读取指令 AA 5B...\r\n", Color.Cyan);
            SendReadCommand();
        }

        /// <summary>
        /// Sends the read frame and waits up to 3 s. The callback runs on the sending task's
        /// thread, with _requestLock still held. A null response means timeout; otherwise the frame
        /// is parsed and applied to the controls through Invoke, which blocks the task until the UI
        /// thread has finished.
        /// </summary>
        private void SendReadCommand()
        {
            byte[] frame = ProtocolHelper.BuildReadCommand();

            SendBytesAsync(frame, waitForResponse: true, timeoutMs: 3000, onResponse: (respFrame) =>
            {
                if (respFrame == null)
                {
                    AppendReceive("[参数] 读取超时，未收到设备响应\r\n", Color.Orange);
                    return;
                }

                DeviceConfig config;
                bool ok = ProtocolHelper.ParseReadResponse(respFrame, out config);
                if (!ok)
                {
                    AppendReceive("[参数] 帧解析失败，请检查设备连接\r\n", Color.Orange);
                    return;
                }
                // FillConfigToUI touches controls directly, unlike AppendReceive, so it must be
                // marshaled here.
                this.Invoke(new Action(() =>
                {
                    FillConfigToUI(config);
                    AppendReceive("[参数] 读取成功，参数已回填\r\n", Color.LimeGreen);

                    // 输出读取到的参数明细
                    string[] portNames = { "从站口", "主站口1", "主站口2", "主站口3", "主站口4" };
                    Color detailColor = Color.FromArgb(100, 220, 100);
                    // Each value in PortIndexMap indexes both config.Ports and portNames, so it
                    // must lie in 0..4.
                    foreach (byte index in ProtocolHelper.PortIndexMap)
                    {
                        SerialPortConfig port = config.Ports[index];
                        // Mark and Space both print as "M". For example, 9600 baud, 8 data bits
                        // and odd parity print as "9600 8O1".
                        string parity = port.Parity == Parity.None ? "N"
                            : port.Parity == Parity.Even ? "E"
                            : port.Parity == Parity.Odd ? "O" : "M";
                        AppendReceive(string.Format("  ├─ {0}: {1} {2}{3}1\r\n",
                            portNames[index], port.BaudRate, port.DataBits, parity), detailColor);
                    }
                    AppendReceive(string.Format("  ├─ 读取频率: {0} ms  超时: {1} ms  最大包长: {2} byte  清除冗余: {3} s\r\n",
                        config.ReadInterval, config.Timeout, config.MaxPacketLen, config.CleanupTimeout), detailColor);
                    AppendReceive(string.Format("  └─ 型号: {0}  版本: {1}\r\n",
                        config.ModelName, string.IsNullOrEmpty(config.Version) ? "(空)" : config.Version), detailColor);
                }));
            });
        }

        private void nudMaxPacketLen_Leave(object sender, EventArgs e)
        {
            // Leave fires only when focus leaves the box, so the 70-byte cap is applied then, not
            // while typing.
            if (nudMaxPacketLen.Value > 70)
            {
                MessageBox.Show("最大限制70字节！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nudMaxPacketLen.Value = 70;
            }
        }

        private void nudCleanupTimeout_Leave(object sender, EventArgs e)
        {
            // The control's own Maximum is already 255; this repeats the cap with a message.
            if (nudCleanupTimeout.Value > 255)
            {
                MessageBox.Show("最大限制255s！", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nudCleanupTimeout.Value = 255;
            }
        }

        private void btnSetConfig_Click(object sender, EventArgs e)
        {
            if (!_serialPort.IsOpen) return;

            // The frame is built from what the controls show now, not from the last values read
            // from the device.
            DeviceConfig config = ReadConfigFromUI();
            byte[] frame = ProtocolHelper.BuildSetCommand(config);
            string hex    = ProtocolHelper.BytesToHexString(frame);

            AppendReceive($"[参数] 发送设置指令：{hex}\r\n", Color.Cyan);

            // 用异步方法发送，复用等待响应逻辑
            SendBytesAsync(frame, waitForResponse: true, timeoutMs: 3000, onResponse: (respFrame) =>
            {
                if (respFrame == null)
                {
                    AppendReceive("[参数] 设置超时，未收到设备确认\r\n", Color.Orange);
                    return;
                }
                string respHex = ProtocolHelper.BytesToHexString(respFrame);
                AppendReceive($"[参数] 设置成功，设备回复：{respHex}\r\n", Color.LimeGreen);
            });
        }

        /// <summary>
        /// Builds a fresh DeviceConfig from the controls, one row per port index. Unparsable baud
        /// or data-bit text falls back to 9600 and 8.
        /// </summary>
        private DeviceConfig ReadConfigFromUI()
        {
            var config = new DeviceConfig();

            for (int i = 0; i < ProtocolHelper.PortCount; i++)
            {
                config.Ports[i].PortIndex = (byte)i;
                config.Ports[i].BaudRate  = int.TryParse(cmbPortBaudRate[i].Text, out int br) ? br : 9600;
                config.Ports[i].DataBits  = int.TryParse(cmbPortDataBits[i].Text, out int db) ? db : 8;
                config.Ports[i].Parity    = ParseParity(cmbPortParity[i].Text);
                config.Ports[i].StopBits  = ParseStopBits(cmbPortStopBits[i].Text);
            }

            // The casts cannot overflow because each NumericUpDown's Maximum is 65535 or 255.
            config.ReadInterval    = (ushort)nudReadInterval.Value;
            config.MaxPacketLen    = (byte)nudMaxPacketLen.Value;
            config.Timeout         = (ushort)nudTimeout.Value;
            config.CleanupTimeout  = (byte)nudCleanupTimeout.Value;
            config.Version         = txtVersion.Text;

            return config;
        }

        /// <summary>
        /// Mirror of ReadConfigFromUI, writing the device's values back into the same controls,
        /// including the read-only version and model boxes.
        /// </summary>
        private void FillConfigToUI(DeviceConfig config)
        {
            for (int i = 0; i < ProtocolHelper.PortCount; i++)
            {
                SetComboText(cmbPortBaudRate[i], config.Ports[i].BaudRate.ToString());
                SetComboText(cmbPortDataBits[i], config.Ports[i].DataBits.ToString());
                // Parity.ToString gives the enum name, such as "Even", which matches the combo
                // items. Mark and Space have no item and take SetComboText's Text branch.
                SetComboText(cmbPortParity[i],   config.Ports[i].Parity.ToString());
                SetComboText(cmbPortStopBits[i], StopBitsToString(config.Ports[i].StopBits));
            }

            nudReadInterval.Value    = config.ReadInterval;
            nudMaxPacketLen.Value    = config.MaxPacketLen;
            nudTimeout.Value         = config.Timeout;
            nudCleanupTimeout.Value  = config.CleanupTimeout;
            txtVersion.Text          = config.Version;
            txtModel.Text            = config.ModelName;
        }

        // ============================================================
        // 指令样例按钮
        // ============================================================

        private void btnSampleCmd_Click(object sender, EventArgs e)
        {
            // 刷新“设置指令”菜单项的 Tag，使其与当前界面上的参数一致
            var mnu = cmsCommandSamples.Items["mnuDefaultSet"] as ToolStripMenuItem;
            // If the named menu item is missing, the menu still opens with its existing entries.
            if (mnu != null)
            {
                DeviceConfig config = ReadConfigFromUI();
                // An empty version box, for example before any read, is replaced by "1.0.1" so the
                // sample frame still carries a version.
                config.Version = string.IsNullOrEmpty(txtVersion.Text) ? "1.0.1" : txtVersion.Text;
                byte[] frame = ProtocolHelper.BuildSetCommand(config);
                mnu.Tag = ProtocolHelper.BytesToHexString(frame);

                // 动态更新菜单文字，让用户知道现在的内容
                string hexPreview = (mnu.Tag as string) ?? "";
                // The preview shows at most 40 characters. A 120-character hex string shows its
                // first 40, and a shorter one is shown whole, both followed by "...".
                int showLen = Math.Min(40, hexPreview.Length);
                mnu.Text = $"设置指令（当前参数）：{hexPreview.Substring(0, showLen)}...";
            }

            // Opens the menu directly below the button.
            cmsCommandSamples.Show(btnSampleCmd, new Point(0, btnSampleCmd.Height));
        }

        private void SampleCommand_Click(object sender, EventArgs e)
        {
            var item = sender as ToolStripMenuItem;
            if (item == null) return;
            // Copies the chosen frame's hex text into the send box; sending it still requires the
            // Send button in HEX mode.
            rtbSend.Text = item.Tag as string ?? "";
        }

        // ============================================================
        // 发送区
        // ============================================================

        private void btnSend_Click(object sender, EventArgs e)
        {
            if (!_serialPort.IsOpen)
            {
                MessageBox.Show("请先打开串口！", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Input that is blank after trimming is silently ignored.
            string input = rtbSend.Text.Trim();
            if (string.IsNullOrEmpty(input)) return;

            byte[] data;
            if (chkSendHex.Checked)
            {
                // On a parse failure nothing is sent.
                if (!ProtocolHelper.TryParseHexString(input, out data))
                {
                    MessageBox.Show("HEX格式不正确，请检查输入！\n示例：AA 5B",
                        "格式错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                SendBytesAsync(data);
                AppendReceive($"[发送] {ProtocolHelper.BytesToHexString(data)}\r\n", Color.Cyan);
            }
            else
            {
                // Encoding.ASCII replaces characters outside 0-127 with '?', so such text is sent
                // as 0x3F bytes.
                data = System.Text.Encoding.ASCII.GetBytes(input);
                // A plain send neither waits nor takes _requestLock, but it still clears
                // _receiveBuffer before writing.
                SendBytesAsync(data);
                AppendReceive($"[发送] {input}\r\n", Color.Cyan);
            }
        }

        private void btnClearSend_Click(object sender, EventArgs e)
        {
            rtbSend.Clear();
        }

        private void btnClearReceive_Click(object sender, EventArgs e)
        {
            rtbReceive.Clear();
        }

        // ============================================================
        // 串口数据接收（核心，在后台线程执行）
        // ============================================================

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on SerialPort's event thread. It drains all bytes available now, appends them
            // to the shared buffer, then tries to extract one frame. Bytes of a frame split across
            // several events accumulate until TryExtractFrame reports a frame.
            try
            {
                int bytesToRead = _serialPort.BytesToRead;
                // The event can fire with nothing left to read, for example after an earlier call
                // drained the bytes.
                if (bytesToRead <= 0) return;

                byte[] buffer = new byte[bytesToRead];
                _serialPort.Read(buffer, 0, bytesToRead);

                lock (_bufferLock)
                {
                    _receiveBuffer.AddRange(buffer);
                }

                bool foundFrame = false;
                byte[] frame = null;

                lock (_bufferLock)
                {
                    foundFrame = ProtocolHelper.TryExtractFrame(_receiveBuffer, out frame);
                }

                if (foundFrame && frame != null)
                {
                    // Wakes a waiting SendBytesAsync, if any. TrySetResult makes a later timeout
                    // completion on the same source harmless.
                    _pendingResponse?.TrySetResult(frame);

                    // ASCII view drops NUL bytes so the text box is not cut short by them.
                    string display = chkReceiveHex.Checked
                        ? ProtocolHelper.BytesToHexString(frame)
                        : System.Text.Encoding.ASCII.GetString(frame).Replace("\0", "");

                    // BeginInvoke queues the log line without blocking the serial thread on the
                    // UI.
                    this.BeginInvoke(new Action(() =>
                    {
                        AppendReceive($"[接收] {display}\r\n", Color.LimeGreen);
                    }));
                }
                else
                {
                    // With no complete frame, the raw chunk just read is echoed in a darker green
                    // so partial data stays visible.
                    string display = chkReceiveHex.Checked
                        ? ProtocolHelper.BytesToHexString(buffer)
                        : System.Text.Encoding.ASCII.GetString(buffer).Replace("\0", "");

                    this.BeginInvoke(new Action(() =>
                    {
                        AppendReceive($"[接收] {display}\r\n", Color.FromArgb(0, 200, 0));
                    }));
                }
            }
            catch (Exception ex)
            {
                this.BeginInvoke(new Action(() =>
                {
                    AppendReceive($"[错误] 接收异常：{ex.Message}\r\n", Color.Red);
                }));
            }
        }

        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Shows the SerialError enum name, such as Frame or Overrun.
            this.BeginInvoke(new Action(() =>
            {
                AppendReceive($"[串口错误] {e.EventType}\r\n", Color.Red);
            }));
        }

        // ============================================================
        // 发送数据（异步非阻塞）
        // ============================================================

        /// <summary>
        /// 异步发送数据，可选等待设备响应
        /// </summary>
        private void SendBytesAsync(byte[] data, bool waitForResponse = false, int timeoutMs = 3000, Action<byte[]> onResponse = null)
        {
            // Runs the write and the wait on a pool thread so the UI never blocks. A waiting send
            // holds _requestLock from before the write until its callback returns. GetResult
            // blocks synchronously, so Enter and Exit happen on the same thread, which Monitor
            // requires.
            Task.Run(() =>
            {
                // Waiting needs both the flag and a callback; a flag without a callback is treated
                // as a plain send.
                bool waiting = waitForResponse && onResponse != null;
                if (waiting) Monitor.Enter(_requestLock);
                try
                {
                    // Returning here still runs the finally block, so the lock is released.
                    if (!_serialPort.IsOpen) return;

                    // 先清空接收缓冲区，防止旧数据干扰
                    if (waitForResponse && onResponse != null)
                    {
                        // Created before the write so a reply arriving immediately after it
                        // already has a source to complete.
                        _pendingResponse = new TaskCompletionSource<byte[]>();
                    }

                    lock (_bufferLock)
                    {
                        _receiveBuffer.Clear();
                    }

                    // Write blocks this task up to WriteTimeout; a throw skips the wait and is
                    // logged below.
                    _serialPort.Write(data, 0, data.Length);

                    if (waitForResponse && onResponse != null)
                    {
                        // With timeoutMs 3000, the token fires after 3 s and completes the source
                        // with null unless a frame completed it first.
                        using (var cts = new CancellationTokenSource(timeoutMs))
                        {
                            cts.Token.Register(() => _pendingResponse.TrySetResult(null));
                            // Blocks until a frame arrives or the timeout fires, whichever comes
                            // first.
                            byte[] response = _pendingResponse.Task.GetAwaiter().GetResult();
                            // The callback runs on this thread, still inside _requestLock, so the
                            // next waiting send starts only after it returns.
                            onResponse(response);
                        }
                        _pendingResponse = null;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the write or the callback are logged on the UI thread.
                    this.BeginInvoke(new Action(() =>
                        AppendReceive($"[发送错误] {ex.Message}\r\n", Color.Red)));
                }
                finally
                {
                    // Released only if it was taken, matching the Enter above.
                    if (waiting) Monitor.Exit(_requestLock);
                }
            });
        }

        // ============================================================
        // 接收区输出（最大行数保护）
        // ============================================================

        private void AppendReceive(string text, Color color)
        {
            // Callable from any thread; off the UI thread it re-queues itself and returns.
            if (rtbReceive.InvokeRequired)
            {
                rtbReceive.BeginInvoke(new Action(() => AppendReceive(text, color)));
                return;
            }

            // 超过最大行数时，删除头部一半内容
            if (rtbReceive.Lines.Length > MaxReceiveLines)
            {
                int removeUpTo = rtbReceive.GetFirstCharIndexFromLine(MaxReceiveLines / 2);
                rtbReceive.SelectionStart  = 0;
                rtbReceive.SelectionLength = removeUpTo;
                rtbReceive.SelectedText    = "";
            }

            // The caret moves to the end with an empty selection so the colour applies only to the
            // appended text.
            rtbReceive.SelectionStart  = rtbReceive.TextLength;
            rtbReceive.SelectionLength = 0;
            rtbReceive.SelectionColor  = color;
            rtbReceive.AppendText(text);
            // Keeps the newest output in view.
            rtbReceive.ScrollToCaret();
        }

        // ============================================================
        // 窗体关闭
        // ============================================================

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The port is closed before it is disposed.
            CloseSerialPort();

            if (_serialPort != null)
                _serialPort.Dispose();
        }

        // ============================================================
        // 辅助转换
        // ============================================================

        private static Parity ParseParity(string text)
        {
            // Case-insensitive; null or unknown text, including "None", maps to Parity.None.
            switch (text?.ToLower())
            {
                case "even": return Parity.Even;
                case "odd":  return Parity.Odd;
                case "mark": return Parity.Mark;
                case "space":return Parity.Space;
                default:     return Parity.None;
            }
        }

        private static StopBits ParseStopBits(string text)
        {
            // Exact match only; anything other than "1.5" or "2" gives one stop bit.
            switch (text)
            {
                case "1.5": return StopBits.OnePointFive;
                case "2":   return StopBits.Two;
                default:    return StopBits.One;
            }
        }

        private static string StopBitsToString(StopBits sb)
        {
            // Inverse of ParseStopBits for the three values it produces.
            switch (sb)
            {
                case StopBits.OnePointFive: return "1.5";
                case StopBits.Two:          return "2";
                default:                    return "1";
            }
        }

        private static void SetComboText(ComboBox cmb, string val)
        {
            // Selects a matching item when one exists; otherwise the value is assigned as text.
            if (cmb.Items.Contains(val))
                cmb.SelectedItem = val;
            else
                cmb.Text = val;
        }

        // ============================================================
        // 界面初始化
        // ============================================================

        protected override void Dispose(bool disposing)
        {
            // The serial port is not in components; it is disposed in MainForm_FormClosing.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the whole window with fixed pixel positions. It creates one row of four combo
        /// boxes per port index for the parameter grid, names the set-command menu item
        /// "mnuDefaultSet" for btnSampleCmd_Click to find, and wires every handler. The
        /// port-dependent buttons start disabled, matching the closed state. Row labels come from a
        /// five-entry array, so PortCount above five would index past it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.SuspendLayout();

            // —— 窗体基本属性 ——
            this.Text                 = "恒川通用配置工具 V1.0";
            this.Size                 = new Size(1050, 746);
            this.MinimumSize          = new Size(1050, 746);
            this.MaximizeBox          = false;
            this.StartPosition        = FormStartPosition.CenterScreen;
            this.Font                 = new Font("微软雅黑", 9F);
            this.BackColor            = Color.FromArgb(240, 240, 240);

            // ============================================================
            // Group 1：连接串口（左侧）
            // ============================================================
            this.grpConnect = new GroupBox();
            this.grpConnect.Text      = "连接串口";
            this.grpConnect.Location  = new Point(10, 8);
            this.grpConnect.Size      = new Size(380, 246);
            this.grpConnect.Font      = new Font("微软雅黑", 9F, FontStyle.Bold);

            // 行1：串口号
            var lbl1 = MakeLabel("串口号：", 12, 28);
            this.cmbPortName = MakeComboBox(70, 25, new string[0]);

            // 行2：波特率、数据位、停止位、校验位在同一行
            var lbl2 = MakeLabel("波特率：", 12, 60);
            this.cmbBaudRate = MakeComboBox(70, 57, new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            this.cmbBaudRate.Text = "9600";

            var lbl3 = MakeLabel("数据位：", 200, 28);
            this.cmbDataBits = MakeComboBox(260, 25, new[] { "5", "6", "7", "8" });
            this.cmbDataBits.Text = "8";

            var lbl4 = MakeLabel("停止位：", 200, 60);
            this.cmbStopBits = MakeComboBox(260, 57, new[] { "1", "1.5", "2" });
            this.cmbStopBits.Text = "1";

            var lbl5 = MakeLabel("校验位：", 12, 92);
            this.cmbParity   = MakeComboBox(70, 89, new[] { "None", "Even", "Odd" });
            this.cmbParity.Text = "Odd";

            // 行3：串口状态灯 + 按钮
            this.pnlStatusLight = new Panel();
            this.pnlStatusLight.Location = new Point(12, 130);
            this.pnlStatusLight.Size     = new Size(22, 22);
            this.pnlStatusLight.BackColor = Color.Red;
            this.pnlStatusLight.BorderStyle = BorderStyle.FixedSingle;

            this.btnOpenPort  = MakeButton("打开串口",  40,  128, 80, Color.FromArgb(220, 53, 69));
            this.btnOpenPort.ForeColor = Color.White;
            this.btnOpenPort.Click += new EventHandler(this.btnOpenPort_Click);

            this.btnClosePort = MakeButton("关闭串口", 130, 128, 80, Color.FromArgb(108, 117, 125));
            this.btnClosePort.ForeColor = Color.White;
            this.btnClosePort.Enabled = false;
            this.btnClosePort.Click += new EventHandler(this.btnClosePort_Click);

            this.btnRefreshPort = MakeButton("刷新串口", 220, 128, 80, Color.FromArgb(0, 123, 255));
            this.btnRefreshPort.ForeColor = Color.White;
            this.btnRefreshPort.Click += new EventHandler(this.btnRefreshPort_Click);

            this.btnSearch = MakeButton("搜  索",       310, 128, 60, Color.FromArgb(0, 123, 255));
            this.btnSearch.ForeColor = Color.White;
            this.btnSearch.Click += new EventHandler(this.btnSearch_Click);

            // 底部状态提示
            this.lblConnectTip = new Label();
            this.lblConnectTip.Text     = "串口已关闭";
            this.lblConnectTip.Location = new Point(12, 162);
            this.lblConnectTip.Size     = new Size(360, 20);
            this.lblConnectTip.ForeColor = Color.Gray;
            this.lblConnectTip.Font      = new Font("微软雅黑", 8F);

            this.grpConnect.Controls.AddRange(new Control[]
            {
                lbl1, this.cmbPortName,
                lbl2, this.cmbBaudRate, lbl3, this.cmbDataBits, lbl4, this.cmbStopBits, lbl5, this.cmbParity,
                this.pnlStatusLight, this.btnOpenPort, this.btnClosePort, this.btnRefreshPort, this.btnSearch,
                this.lblConnectTip
            });

            // ============================================================
            // Group 2：参数设置（右侧）
            // ============================================================
            this.grpParams = new GroupBox();
            this.grpParams.Text      = "参数设置";
            this.grpParams.Location  = new Point(400, 8);
            this.grpParams.Size      = new Size(620, 246);
            this.grpParams.Font      = new Font("微软雅黑", 9F, FontStyle.Bold);

            // 列头行（纯标签，用固定 X 坐标）
            int[] hdrX = { 5, 95, 170, 245, 330 };
            string[] hdrText = { "串口路", "波特率", "数据位", "校验位", "停止位" };
            for (int h = 0; h < hdrText.Length; h++)
            {
                var hdr = new Label();
                hdr.Text      = hdrText[h];
                hdr.Location  = new Point(hdrX[h], 22);
                hdr.Size      = new Size(80, 18);
                hdr.Font      = new Font("微软雅黑", 8.5F, FontStyle.Bold);
                hdr.ForeColor = Color.FromArgb(50, 50, 50);
                this.grpParams.Controls.Add(hdr);
            }

            string[] ports5 = { "从 站 口", "主站口1", "主站口2", "主站口3", "主站口4" };
            this.cmbPortBaudRate = new ComboBox[ProtocolHelper.PortCount];
            this.cmbPortDataBits = new ComboBox[ProtocolHelper.PortCount];
            this.cmbPortParity   = new ComboBox[ProtocolHelper.PortCount];
            this.cmbPortStopBits = new ComboBox[ProtocolHelper.PortCount];

            string[] baudItems2   = { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" };
            string[] dataItems2   = { "5", "6", "7", "8" };
            string[] parityItems2 = { "None", "Even", "Odd" };
            string[] stopItems2   = { "1", "1.5", "2" };

            for (int i = 0; i < ProtocolHelper.PortCount; i++)
            {
                int rowY = 44 + i * 30;

                var lblPortName = new Label();
                lblPortName.Text      = ports5[i];
                lblPortName.Location  = new Point(hdrX[0], rowY + 3);
                lblPortName.Size      = new Size(80, 18);
                lblPortName.Font      = new Font("微软雅黑", 8.5F);
                this.grpParams.Controls.Add(lblPortName);

                this.cmbPortBaudRate[i] = MakeComboBoxSmall(hdrX[1], rowY, baudItems2,   "9600");
                this.cmbPortDataBits[i] = MakeComboBoxSmall(hdrX[2], rowY, dataItems2,  "8");
                this.cmbPortParity[i]   = MakeComboBoxSmall(hdrX[3], rowY, parityItems2, "Odd");
                this.cmbPortStopBits[i] = MakeComboBoxSmall(hdrX[4], rowY, stopItems2,    "1");

                this.grpParams.Controls.AddRange(new Control[]
                {
                    cmbPortBaudRate[i], cmbPortDataBits[i], cmbPortParity[i], cmbPortStopBits[i]
                });
            }

            // === params in middle ===
            int mx = 415;

            // 版本号（只读）
            var lblVerName = new Label();
            lblVerName.Text = "版本号：";
            lblVerName.Location = new Point(mx, 24);
            lblVerName.Size = new Size(60, 20);
            lblVerName.Font = new Font("微软雅黑", 8.5F);
            txtVersion = new TextBox();
            txtVersion.Location = new Point(mx + 62, 22);
            txtVersion.Size = new Size(120, 22);
            txtVersion.ReadOnly = true;
            txtVersion.BackColor = Color.FromArgb(230, 230, 230);
            txtVersion.Font = new Font("微软雅黑", 8.5F);

            // 型号（只读）
            var lblModelName = new Label();
            lblModelName.Text = "型  号：";
            lblModelName.Location = new Point(mx, 50);
            lblModelName.Size = new Size(60, 20);
            lblModelName.Font = new Font("微软雅黑", 8.5F);
            txtModel = new TextBox();
            txtModel.Location = new Point(mx + 62, 48);
            txtModel.Size = new Size(120, 22);
            txtModel.ReadOnly = true;
            txtModel.BackColor = Color.FromArgb(230, 230, 230);
            txtModel.Font = new Font("微软雅黑", 8.5F);

            // 读取频率
            var lblReadInterval = new Label();
            lblReadInterval.Text = "读取频率：";
            lblReadInterval.Location = new Point(mx, 78);
            lblReadInterval.Size = new Size(68, 20);
            lblReadInterval.Font = new Font("微软雅黑", 8.5F);
            nudReadInterval = new NumericUpDown();
            nudReadInterval.Location = new Point(mx + 70, 76);
            nudReadInterval.Size = new Size(80, 22);
            nudReadInterval.Minimum = 0;
            nudReadInterval.Maximum = 65535;
            nudReadInterval.Value = 500;
            var lblReadIntervalUnit = new Label();
            lblReadIntervalUnit.Text = "ms";
            lblReadIntervalUnit.Location = new Point(mx + 154, 78);
            lblReadIntervalUnit.Size = new Size(28, 18);
            lblReadIntervalUnit.Font = new Font("微软雅黑", 8.5F);

            // 最大包长
            var lblMaxPkt = new Label();
            lblMaxPkt.Text = "最大包长：";
            lblMaxPkt.Location = new Point(mx, 108);
            lblMaxPkt.Size = new Size(68, 20);
            lblMaxPkt.Font = new Font("微软雅黑", 8.5F);
            nudMaxPacketLen = new NumericUpDown();
            nudMaxPacketLen.Location = new Point(mx + 70, 106);
            nudMaxPacketLen.Size = new Size(80, 22);
            nudMaxPacketLen.Minimum = 0;
            nudMaxPacketLen.Maximum = 255;
            nudMaxPacketLen.Value = 70;
            nudMaxPacketLen.Leave += new EventHandler(this.nudMaxPacketLen_Leave);
            var lblMaxPktUnit = new Label();
            lblMaxPktUnit.Text = "byte";
            lblMaxPktUnit.Location = new Point(mx + 154, 108);
            lblMaxPktUnit.Size = new Size(35, 18);
            lblMaxPktUnit.Font = new Font("微软雅黑", 8.5F);

            // 超时时间
            var lblTimeout = new Label();
            lblTimeout.Text = "超时时间：";
            lblTimeout.Location = new Point(mx, 138);
            lblTimeout.Size = new Size(68, 20);
            lblTimeout.Font = new Font("微软雅黑", 8.5F);
            nudTimeout = new NumericUpDown();
            nudTimeout.Location = new Point(mx + 70, 136);
            nudTimeout.Size = new Size(80, 22);
            nudTimeout.Minimum = 0;
            nudTimeout.Maximum = 65535;
            nudTimeout.Value = 1000;
            var lblTimeoutUnit = new Label();
            lblTimeoutUnit.Text = "ms";
            lblTimeoutUnit.Location = new Point(mx + 154, 138);
            lblTimeoutUnit.Size = new Size(28, 18);
            lblTimeoutUnit.Font = new Font("微软雅黑", 8.5F);

            // 清除冗余
            var lblCleanup = new Label();
            lblCleanup.Text = "清除冗余：";
            lblCleanup.Location = new Point(mx, 168);
            lblCleanup.Size = new Size(68, 20);
            lblCleanup.Font = new Font("微软雅黑", 8.5F);
            nudCleanupTimeout = new NumericUpDown();
            nudCleanupTimeout.Location = new Point(mx + 70, 166);
            nudCleanupTimeout.Size = new Size(80, 22);
            nudCleanupTimeout.Minimum = 0;
            nudCleanupTimeout.Maximum = 255;
            nudCleanupTimeout.Value = 60;
            nudCleanupTimeout.Leave += new EventHandler(this.nudCleanupTimeout_Leave);
            var lblCleanupUnit = new Label();
            lblCleanupUnit.Text = "s";
            lblCleanupUnit.Location = new Point(mx + 154, 168);
            lblCleanupUnit.Size = new Size(20, 18);
            lblCleanupUnit.Font = new Font("微软雅黑", 8.5F);

            btnSetConfig = MakeButton("设  置", mx, 200, 88, Color.FromArgb(0, 123, 255));
            btnSetConfig.ForeColor = Color.White;
            btnSetConfig.Enabled = false;
            btnSetConfig.Click += new EventHandler(this.btnSetConfig_Click);

            btnReadConfig = MakeButton("读  取", mx + 96, 200, 88, Color.FromArgb(40, 167, 69));
            btnReadConfig.ForeColor = Color.White;
            btnReadConfig.Enabled = false;
            btnReadConfig.Click += new EventHandler(this.btnReadConfig_Click);

            // Tooltip events
            var toolTip1 = new ToolTip();
            toolTip1.AutoPopDelay = 8000;
            toolTip1.InitialDelay = 400;
            toolTip1.ReshowDelay = 300;
            toolTip1.ShowAlways = true;
            
            toolTip1.SetToolTip(lblReadInterval, "模块读取设备的通信速度");
            toolTip1.SetToolTip(nudReadInterval, "模块读取设备的通信速度");
            toolTip1.SetToolTip(lblMaxPkt, "主站采集模块的最大包长字节数");
            toolTip1.SetToolTip(nudMaxPacketLen, "主站采集模块的最大包长字节数");
            toolTip1.SetToolTip(lblTimeout, "模块读取设备通信超时时间");
            toolTip1.SetToolTip(nudTimeout, "模块读取设备通信超时时间");
            toolTip1.SetToolTip(lblCleanup, "清除读取设备冗余指令时间");
            toolTip1.SetToolTip(nudCleanupTimeout, "清除读取设备冗余指令时间");

            this.grpParams.Controls.AddRange(new Control[]
            {
                lblVerName, txtVersion, lblModelName, txtModel,
                lblReadInterval, nudReadInterval, lblReadIntervalUnit,
                lblMaxPkt, nudMaxPacketLen, lblMaxPktUnit,
                lblTimeout, nudTimeout, lblTimeoutUnit,
                lblCleanup, nudCleanupTimeout, lblCleanupUnit,
                btnSetConfig, btnReadConfig
            });

            // ============================================================
            // 发送区
            // ============================================================
            var lblSend = new Label();
            lblSend.Text      = "发送区：";
            lblSend.Location  = new Point(10, 264);
            lblSend.Size      = new Size(60, 22);
            lblSend.Font      = new Font("微软雅黑", 9F, FontStyle.Bold);

            this.chkSendHex = new CheckBox();
            this.chkSendHex.Text     = "HEX模式";
            this.chkSendHex.Location = new Point(76, 264);
            this.chkSendHex.Size     = new Size(80, 22);
            this.chkSendHex.Checked  = true;
            this.chkSendHex.Font     = new Font("微软雅黑", 9F);

            this.rtbSend = new RichTextBox();
            this.rtbSend.Location = new Point(10, 288);
            this.rtbSend.Size     = new Size(1010, 100);
            this.rtbSend.Font     = new Font("Consolas", 10F);
            this.rtbSend.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.rtbSend.WordWrap   = false;

            // 命令样例右键菜单
            this.cmsCommandSamples = new ContextMenuStrip(components);
            var mnuRead = new ToolStripMenuItem("读取指令：AA 5B");
            mnuRead.Tag = "AA 5B";
            mnuRead.Click += new EventHandler(this.SampleCommand_Click);

            var mnuDefaultSet = new ToolStripMenuItem("设置指令（默认参数）");
            mnuDefaultSet.Tag = "";           // filled dynamically in btnSampleCmd_Click
            mnuDefaultSet.Name = "mnuDefaultSet";
            mnuDefaultSet.Click += new EventHandler(this.SampleCommand_Click);

            this.cmsCommandSamples.Items.AddRange(new ToolStripItem[] { mnuRead, mnuDefaultSet });

            this.btnSampleCmd = MakeButton("指令样例▼", 10,  394, 90, Color.FromArgb(0, 123, 255));
            this.btnSampleCmd.ForeColor = Color.White;
            this.btnSampleCmd.Click += new EventHandler(this.btnSampleCmd_Click);

            this.btnSend      = MakeButton("发  送",  110, 394, 80, Color.FromArgb(0, 123, 255));
            this.btnSend.ForeColor = Color.White;
            this.btnSend.Enabled   = false;
            this.btnSend.Click += new EventHandler(this.btnSend_Click);

            this.btnClearSend = MakeButton("清  空",  200, 394, 80, Color.FromArgb(108, 117, 125));
            this.btnClearSend.ForeColor = Color.White;
            this.btnClearSend.Click += new EventHandler(this.btnClearSend_Click);

            // ============================================================
            // 接收区
            // ============================================================
            var lblReceive = new Label();
            lblReceive.Text      = "接收区：";
            lblReceive.Location  = new Point(10, 426);
            lblReceive.Size      = new Size(60, 22);
            lblReceive.Font      = new Font("微软雅黑", 9F, FontStyle.Bold);

            this.chkReceiveHex = new CheckBox();
            this.chkReceiveHex.Text     = "HEX模式";
            this.chkReceiveHex.Location = new Point(76, 426);
            this.chkReceiveHex.Size     = new Size(80, 22);
            this.chkReceiveHex.Checked  = true;
            this.chkReceiveHex.Font     = new Font("微软雅黑", 9F);

            this.rtbReceive = new RichTextBox();
            this.rtbReceive.Location = new Point(10, 450);
            this.rtbReceive.Size     = new Size(1010, 220);
            this.rtbReceive.Font     = new Font("Consolas", 10F);
            this.rtbReceive.ReadOnly = true;
            this.rtbReceive.BackColor  = Color.FromArgb(15, 15, 15);
            this.rtbReceive.ForeColor  = Color.LimeGreen;
            this.rtbReceive.ScrollBars = RichTextBoxScrollBars.Vertical;

            this.btnClearReceive = MakeButton("清  空",  10, 676, 80, Color.FromArgb(108, 117, 125));
            this.btnClearReceive.ForeColor = Color.White;
            this.btnClearReceive.Click += new EventHandler(this.btnClearReceive_Click);

            // 版权说明
            this.lblCopyright = new Label();
            this.lblCopyright.Text      = "";
            this.lblCopyright.Location  = new Point(850, 681);
            this.lblCopyright.Size      = new Size(170, 18);
            this.lblCopyright.ForeColor = Color.Gray;
            this.lblCopyright.Font      = new Font("微软雅黑", 8F);
            this.lblCopyright.TextAlign = ContentAlignment.MiddleRight;

            // ============================================================
            // 添加到窗体
            // ============================================================
            this.Controls.AddRange(new Control[]
            {
                this.grpConnect,
                this.grpParams,
                lblSend, this.chkSendHex, this.rtbSend,
                this.btnSampleCmd, this.btnSend, this.btnClearSend,
                lblReceive, this.chkReceiveHex, this.rtbReceive, this.btnClearReceive,
                this.lblCopyright
            });

            // FormClosing
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);

            this.ResumeLayout(false);
        }

        // ============================================================
        // 控件工厂
        // ============================================================

        private Label MakeLabel(string text, int x, int y)
        {
            // Fixed 58×22 label used for the connection group's captions.
            return new Label()
            {
                Text      = text,
                Location  = new Point(x, y),
                Size      = new Size(58, 22),
                Font     = new Font("微软雅黑", 8.5F),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private ComboBox MakeComboBox(int x, int y, string[] items)
        {
            var cmb = new ComboBox();
            cmb.Location      = new Point(x, y);
            cmb.Size          = new Size(110, 25);
            // DropDownList means the user can only pick listed items, never type a value.
            cmb.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb.Font          = new Font("微软雅黑", 8.5F);
            cmb.Items.AddRange(items);
            return cmb;
        }

        private ComboBox MakeComboBoxSmall(int x, int y, string[] items, string defaultVal)
        {
            var cmb = MakeComboBox(x, y, items);
            cmb.Size = new Size(72, 24);
            // An empty default leaves nothing selected; otherwise the matching item becomes the
            // selection.
            if (string.IsNullOrEmpty(defaultVal))
                cmb.SelectedIndex = -1;
            else
                cmb.Text = defaultVal;
            return cmb;
        }

        private Button MakeButton(string text, int x, int y, int w, Color backColor)
        {
            // All buttons share a 28-pixel height and flat style; callers set the text colour and
            // click handler.
            return new Button()
            {
                Text      = text,
                Location  = new Point(x, y),
                Size      = new Size(w, 28),
                BackColor = backColor,
                FlatStyle = FlatStyle.Flat,
                Font      = new Font("微软雅黑", 9F),
                Cursor    = Cursors.Hand
            };
        }
    }
}
