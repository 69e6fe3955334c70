/*
 * Tests the MainForm features that work without the hub: the window's starting state, the command
 * sample menu, the limit on packet length, and the two clear buttons. Each test opens its own form
 * with Ui.Open, reads private controls through Ui.Get, and reads any message box text through
 * Ui.Click or Ui.Dismiss.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BraveLix.Tests
{
    /// <summary>
    /// 不需要设备的功能：主窗口、指令样例、最大包长限制、清空
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void MainWindowListsSortedPortsClosed()
        {
            using (MainForm form = Ui.Open())
            {
                Assert.Equal("恒川通用配置工具 V1.0", form.Text);

                // The expected list is built the same way the form is expected to build it: names
                // sorted case-insensitively, or the single placeholder when there are no ports.
                // The first entry must be selected.
                string[] ports = SerialPort.GetPortNames();
                Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
                if (ports.Length == 0) ports = new[] { "无可用串口" };
                ComboBox cmbPortName = Ui.Get<ComboBox>(form, "cmbPortName");
                Assert.Equal(ports, cmbPortName.Items.Cast<string>().ToArray());
                Assert.Equal(ports[0], cmbPortName.Text);

                Assert.Equal("串口已关闭", Ui.Get<Label>(form, "lblConnectTip").Text);
                Assert.Equal(Color.Red, Ui.Get<Panel>(form, "pnlStatusLight").BackColor);
                Assert.False(Ui.Get<Button>(form, "btnSetConfig").Enabled);
                Assert.False(Ui.Get<Button>(form, "btnReadConfig").Enabled);
                Assert.False(Ui.Get<Button>(form, "btnSend").Enabled);
            }
        }

        [Fact]
        public void CommandSamplesFollowTheForm()
        {
            using (MainForm form = Ui.Open())
            {
                // Three values are changed on the form. The Tag of the "default set" item must
                // then equal the hex of a frame built from a DeviceConfig with only those three
                // changes and version 1.0.1. Every other field must therefore match the
                // DeviceConfig defaults.
                Ui.Get<ComboBox[]>(form, "cmbPortBaudRate")[2].Text = "115200";
                Ui.Get<ComboBox[]>(form, "cmbPortParity")[4].Text = "Even";
                Ui.Get<NumericUpDown>(form, "nudReadInterval").Value = 1234;
                Ui.Click(form, "btnSampleCmd");

                var expected = new DeviceConfig();
                expected.Ports[2].BaudRate = 115200;
                expected.Ports[4].Parity = Parity.Even;
                expected.ReadInterval = 1234;
                expected.Version = "1.0.1";
                string hex = ProtocolHelper.BytesToHexString(ProtocolHelper.BuildSetCommand(expected));

                ContextMenuStrip menu = Ui.Get<ContextMenuStrip>(form, "cmsCommandSamples");
                var setItem = (ToolStripMenuItem)menu.Items["mnuDefaultSet"];
                Assert.Equal(hex, setItem.Tag);

                RichTextBox rtbSend = Ui.Get<RichTextBox>(form, "rtbSend");
                // Clicking a menu item copies its command into the send box.
                setItem.PerformClick();
                Assert.Equal(hex, rtbSend.Text);
                ((ToolStripMenuItem)menu.Items[0]).PerformClick();
                Assert.Equal("AA 5B", rtbSend.Text);
                menu.Close();
            }
        }

        [Fact]
        public void MaxPacketLengthIsLimitedTo70OnLeave()
        {
            using (MainForm form = Ui.Open())
            {
                NumericUpDown nud = Ui.Get<NumericUpDown>(form, "nudMaxPacketLen");
                RichTextBox rtbSend = Ui.Get<RichTextBox>(form, "rtbSend");

                // Focus goes to the box first, so moving focus to rtbSend fires the leave check. A
                // value of 70 passes with no message box.
                nud.Focus();
                nud.Value = 70;
                Assert.Null(Ui.Dismiss(() => rtbSend.Focus()));
                Assert.Equal(70, nud.Value);

                nud.Focus();
                nud.Value = 71;
                // A value of 71 is refused with a message and pulled back to 70.
                Assert.Equal("最大限制70字节！", Ui.Dismiss(() => rtbSend.Focus()));
                Assert.Equal(70, nud.Value);
            }
        }

        [Fact]
        public void ClearButtonsEmptyBothAreas()
        {
            using (MainForm form = Ui.Open())
            {
                RichTextBox rtbSend = Ui.Get<RichTextBox>(form, "rtbSend");
                RichTextBox rtbReceive = Ui.Get<RichTextBox>(form, "rtbReceive");
                rtbSend.Text = "AA 5B";
                rtbReceive.Text = "[接收] AA 00 5B";

                // Each clear button empties only its own box.
                Ui.Click(form, "btnClearSend");
                Assert.Equal("", rtbSend.Text);
                Assert.NotEqual("", rtbReceive.Text);
                Ui.Click(form, "btnClearReceive");
                Assert.Equal("", rtbReceive.Text);
            }
        }
    }
}
