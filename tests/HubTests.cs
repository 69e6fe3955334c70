/*
 * Tests the MainForm features that need the hub on the serial port named by HUB_PORT. Each test
 * opens a fresh form with Ui.Open, then opens the port with Ui.OpenHubPort. It drives buttons
 * through Ui.Click or Ui.ClickAndWait and checks the receive box, the controls, or the text of any
 * message box. The hub program keeps the parameters it was last sent for as long as its process
 * lives, and other tests expect its factory values. So the test that writes parameters restores
 * them before it ends. Tests must run one at a time, as Ui.cs sets.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// 需要设备的功能：虚拟串口另一端是集线器替身（stubs/hub），事件泵在运行
    /// </summary>
    public class HubTests
    {
        /// <summary>
        /// This is the same variable that Ui.OpenHubPort selects, so checks on the port list and on
        /// the tip text name the port that was actually opened.
        /// </summary>
        private static readonly string HubPort = Environment.GetEnvironmentVariable("HUB_PORT");

        /// <summary>
        /// 集线器替身出厂时持有的参数帧
        /// </summary>
        private static byte[] DefaultReply()
        {
            // Builds the same frame Hub.Main starts with: a default DeviceConfig with version
            // "1.0.1", which the hub sends back for AA 5B. The frame matches the real reply only
            // while the hub still holds its factory values.
            var cfg = new DeviceConfig();
            cfg.Version = "1.0.1";
            return ProtocolHelper.BuildSetCommand(cfg);
        }

        /// <summary>
        /// Assert.Null means clicking Refresh raised no message box. Items are cleared first, so
        /// finding HUB_PORT in the list proves that Refresh filled the list again rather than
        /// leaving the entries made when the form opened.
        /// </summary>
        [Fact]
        public void RefreshListsHubPortAndWarnsWhenOpen()
        {
            using (MainForm form = Ui.Open())
            {
                ComboBox cmbPortName = Ui.Get<ComboBox>(form, "cmbPortName");
                cmbPortName.Items.Clear();
                Assert.Null(Ui.Click(form, "btnRefreshPort"));
                Assert.Contains(HubPort, cmbPortName.Items.Cast<string>());

                // Refresh is refused while the port is open, and the refusal text comes back from
                // the dismissed message box.
                Ui.OpenHubPort(form);
                Assert.Equal("请先关闭串口再刷新！", Ui.Click(form, "btnRefreshPort"));
            }
        }

        [Fact]
        public void OpenAndClosePort()
        {
            using (MainForm form = Ui.Open())
            {
                Panel light = Ui.Get<Panel>(form, "pnlStatusLight");
                Label tip = Ui.Get<Label>(form, "lblConnectTip");
                // These three buttons are enabled only while a port is open.
                string[] buttons = { "btnSetConfig", "btnReadConfig", "btnSend" };

                Ui.OpenHubPort(form);
                Assert.Equal(Color.LimeGreen, light.BackColor);
                Assert.Equal("串口已连接：" + HubPort, tip.Text);
                Assert.All(buttons, b => Assert.True(Ui.Get<Button>(form, b).Enabled));

                Ui.Click(form, "btnClosePort");
                Assert.Equal(Color.Red, light.BackColor);
                Assert.Equal("串口已关闭", tip.Text);
                Assert.All(buttons, b => Assert.False(Ui.Get<Button>(form, b).Enabled));

                ComboBox cmbPortName = Ui.Get<ComboBox>(form, "cmbPortName");
                // Selecting the "no port available" placeholder and selecting nothing at all
                // (index -1) are both refused with the same message, and the light stays red.
                cmbPortName.SelectedIndex = cmbPortName.Items.Add("无可用串口");
                Assert.Equal("请先选择有效串口！", Ui.Click(form, "btnOpenPort"));
                cmbPortName.SelectedIndex = -1;
                Assert.Equal("请先选择有效串口！", Ui.Click(form, "btnOpenPort"));
                Assert.Equal(Color.Red, light.BackColor);
            }
        }

        [Fact]
        public void SearchNeedsOpenPortThenFillsForm()
        {
            using (MainForm form = Ui.Open())
            {
                // Search is refused before a port is open.
                Assert.Equal("请先打开串口！", Ui.Click(form, "btnSearch"));

                Ui.OpenHubPort(form);
                // Waits up to Until's default of 5000 ms for the read to finish, then checks that
                // the raw reply was logged in hex.
                string text = Ui.ClickAndWait(form, "btnSearch", "读取成功");
                Assert.Contains("[接收] " + ProtocolHelper.BytesToHexString(DefaultReply()), text);
                Assert.Equal("1.0.1", Ui.Get<TextBox>(form, "txtVersion").Text);
            }
        }

        [Fact]
        public void ReadFillsFormAndPrintsDetails()
        {
            using (MainForm form = Ui.Open())
            {
                ComboBox[] bauds = Ui.Get<ComboBox[]>(form, "cmbPortBaudRate");
                ComboBox[] dataBits = Ui.Get<ComboBox[]>(form, "cmbPortDataBits");
                ComboBox[] parities = Ui.Get<ComboBox[]>(form, "cmbPortParity");
                // Every field is set away from its default first. The checks below can then only
                // pass if the read reply overwrote them.
                for (int i = 0; i < 5; i++)
                {
                    bauds[i].Text = "1200";
                    dataBits[i].Text = "7";
                    parities[i].Text = "None";
                }
                Ui.Get<NumericUpDown>(form, "nudReadInterval").Value = 1;
                Ui.Get<NumericUpDown>(form, "nudTimeout").Value = 2;
                Ui.Get<NumericUpDown>(form, "nudMaxPacketLen").Value = 3;
                Ui.Get<NumericUpDown>(form, "nudCleanupTimeout").Value = 4;

                // Opening the port at 115200 7 Even still gets the hub's reply, so the read does
                // not depend on the line settings chosen on the PC side.
                Ui.OpenHubPort(form, "115200", "7", "Even");
                string text = Ui.ClickAndWait(form, "btnReadConfig", "读取成功，参数已回填");

                Assert.Equal("1.0.1", Ui.Get<TextBox>(form, "txtVersion").Text);
                Assert.Equal("DMS-RS485HUB", Ui.Get<TextBox>(form, "txtModel").Text);
                // 500, 1000, 70 and 60 are the DeviceConfig defaults. In the set frame they are 01
                // F4, 03 E8, 70 and 60 (see ProtocolTests.SetFrameLayout).
                Assert.Equal(500, Ui.Get<NumericUpDown>(form, "nudReadInterval").Value);
                Assert.Equal(1000, Ui.Get<NumericUpDown>(form, "nudTimeout").Value);
                Assert.Equal(70, Ui.Get<NumericUpDown>(form, "nudMaxPacketLen").Value);
                Assert.Equal(60, Ui.Get<NumericUpDown>(form, "nudCleanupTimeout").Value);
                for (int i = 0; i < 5; i++)
                {
                    Assert.Equal("9600", bauds[i].Text);
                    Assert.Equal("8", dataBits[i].Text);
                    Assert.Equal("Odd", parities[i].Text);
                }
                // "8O1" comes from 8 data bits, odd parity and one stop bit, which is config byte
                // 0x0B.
                Assert.Contains("从站口: 9600 8O1", text);
                Assert.Contains("主站口4: 9600 8O1", text);
                Assert.Contains("读取频率: 500 ms  超时: 1000 ms  最大包长: 70 byte  清除冗余: 60 s", text);
                Assert.Contains("型号: DMS-RS485HUB  版本: 1.0.1", text);
            }
        }

        [Fact]
        public void SetIsStoredByHubAndReadBack()
        {
            using (MainForm form = Ui.Open())
            {
                Ui.OpenHubPort(form);
                Ui.ClickAndWait(form, "btnReadConfig", "读取成功");
                // Changes ports 1 and 3 and two of the numbers. The hub answers AA 00 5B once it
                // accepts the 43-byte frame.
                Ui.Get<ComboBox[]>(form, "cmbPortBaudRate")[1].Text = "19200";
                Ui.Get<ComboBox[]>(form, "cmbPortBaudRate")[3].Text = "115200";
                Ui.Get<NumericUpDown>(form, "nudReadInterval").Value = 250;
                Ui.Get<NumericUpDown>(form, "nudMaxPacketLen").Value = 64;
                Ui.ClickAndWait(form, "btnSetConfig", "设置成功，设备回复：AA 00 5B");
            }

            // A new form starts from default controls, so the values checked here can only come
            // from what the hub stored.
            using (MainForm form = Ui.Open())
            {
                Ui.OpenHubPort(form);
                Ui.ClickAndWait(form, "btnReadConfig", "读取成功");
                ComboBox[] bauds = Ui.Get<ComboBox[]>(form, "cmbPortBaudRate");
                NumericUpDown readInterval = Ui.Get<NumericUpDown>(form, "nudReadInterval");
                NumericUpDown maxPacketLen = Ui.Get<NumericUpDown>(form, "nudMaxPacketLen");
                Assert.Equal("9600", bauds[0].Text);
                Assert.Equal("19200", bauds[1].Text);
                Assert.Equal("115200", bauds[3].Text);
                Assert.Equal(250, readInterval.Value);
                Assert.Equal(64, maxPacketLen.Value);
                Assert.Equal("1.0.1", Ui.Get<TextBox>(form, "txtVersion").Text);

                // 恢复替身的出厂参数，供其它测试使用
                bauds[1].Text = "9600";
                // The hub keeps what it was sent across forms, and DefaultReply in other tests
                // expects the factory values. So ports 1 and 3 go back to 9600, and the two
                // numbers go back to 500 and 70.
                bauds[3].Text = "9600";
                readInterval.Value = 500;
                maxPacketLen.Value = 70;
                // Clearing the box makes the following wait match only the reply to this set.
                Ui.Get<RichTextBox>(form, "rtbReceive").Clear();
                Ui.ClickAndWait(form, "btnSetConfig", "设置成功");

                // 读取后紧接着设置：各自等到自己的回复
                Ui.Get<RichTextBox>(form, "rtbReceive").Clear();
                // PerformClick does not wait, so the set goes out right behind the read. Both
                // messages must still appear, each matched to its own reply: the 43-byte frame for
                // the read and AA 00 5B for the set.
                Ui.Get<Button>(form, "btnReadConfig").PerformClick();
                string text = Ui.ClickAndWait(form, "btnSetConfig", "设置成功，设备回复：AA 00 5B");
                Assert.Contains("读取成功", text);
            }
        }

        [Fact]
        public void SendHexAndAscii()
        {
            using (MainForm form = Ui.Open())
            {
                RichTextBox rtbSend = Ui.Get<RichTextBox>(form, "rtbSend");
                RichTextBox rtbReceive = Ui.Get<RichTextBox>(form, "rtbReceive");
                Ui.OpenHubPort(form);

                // Lower-case hex without spaces is accepted and sent as AA 5B, which makes the hub
                // reply with its full frame.
                rtbSend.Text = "aa5b";
                string text = Ui.ClickAndWait(form, "btnSend", "[接收] " + ProtocolHelper.BytesToHexString(DefaultReply()));
                Assert.Contains("[发送] AA 5B", text);

                rtbSend.Text = "AA 5";
                rtbReceive.Clear();
                // "AA 5" has an odd number of hex digits, so it is refused.
                Assert.Equal("HEX格式不正确，请检查输入！\n示例：AA 5B", Ui.Click(form, "btnSend"));
                // After 300 ms the receive box is still empty, which shows that nothing was sent
                // or logged.
                Ui.Pump(300);
                Assert.Equal("", rtbReceive.Text);

                // In ASCII mode the text goes out as plain bytes. The hub drops bytes that do not
                // start with AA, so no reply comes, and the test only checks that no error was
                // shown.
                Ui.Get<CheckBox>(form, "chkSendHex").Checked = false;
                rtbSend.Text = "hello hub";
                Ui.ClickAndWait(form, "btnSend", "[发送] hello hub");
                Ui.Pump(300);
                Assert.DoesNotContain("错误", rtbReceive.Text);
            }
        }

        [Fact]
        public void ReceivedFrameShownAsText()
        {
            using (MainForm form = Ui.Open())
            {
                Ui.OpenHubPort(form);
                Ui.Get<CheckBox>(form, "chkReceiveHex").Checked = false;
                Ui.Get<RichTextBox>(form, "rtbSend").Text = "AA 5B";

                // The frame holds zero bytes (port index 0, baud high bytes, version padding), and
                // the text view is expected to drop them. Encoding.ASCII turns bytes above 0x7F,
                // such as AA, into '?'.
                string expected = Encoding.ASCII.GetString(DefaultReply()).Replace("\0", "");
                // "1.0.1" is the version text inside the frame, so it shows up once the reply has
                // been displayed.
                string text = Ui.ClickAndWait(form, "btnSend", "1.0.1");
                Assert.Contains("[接收] " + expected, text);
            }
        }

        [Fact]
        public void ClosingWindowClosesPort()
        {
            // There is no using block here; the test closes the form itself.
            MainForm form = Ui.Open();
            Ui.OpenHubPort(form);
            SerialPort port = Ui.Get<SerialPort>(form, "_serialPort");
            Assert.True(port.IsOpen);

            // Closing the window must close the port held in the private _serialPort field. A 100
            // ms pump lets the close handlers run.
            form.Close();
            Ui.Pump(100);
            Assert.False(port.IsOpen);
        }
    }
}
