/*
 * Shared helpers for the form tests, all run on the test thread, which serves as the UI thread.
 * The static constructor sets up WinForms and starts the serial event pump before any form exists.
 * Open, Get, Pump and Until create forms, read private fields by reflection and run the message
 * loop. Dismiss closes Mono's message box window from a timer that ticks inside the box's own
 * modal loop, and Click and ClickAndWait are built on it.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// 窗体测试共用一个 UI 线程上的消息队列，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraveLix.Tests
{
    /// <summary>
    /// 测试辅助：像 Program.Main 一样创建 MainForm，反射取私有控件，泵消息，关闭弹出的 MessageBox
    /// </summary>
    static class Ui
    {
        static Ui()
        {
            // These must run before any window is created. The static constructor runs before the
            // first use of Ui, which is before Open creates a form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Without the pump, Mono never raises DataReceived, so replies would never reach the
            // form.
            Stubs.EventPump.Start();
        }

        public static MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            // The 100 ms pump lets the form's load and show handlers run before the test touches
            // the controls.
            Pump(100);
            return form;
        }

        public static T Get<T>(MainForm form, string field)
        {
            // The field must be declared on MainForm itself, and T must match its type exactly, or
            // the cast fails.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static void Pump(int ms)
        {
            // The condition never holds, so this always pumps for the full time given.
            Until(() => false, ms);
        }

        /// <summary>
        /// 泵消息直到条件成立或超时
        /// </summary>
        public static void Until(Func<bool> done, int ms = 5000)
        {
            // A timeout does not fail the test. Callers check the outcome afterwards, as
            // ClickAndWait does.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end)
            {
                // DoEvents runs queued handlers, including those marshalled from DataReceived onto
                // the form.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// 执行动作；其间弹出的 MessageBox 被关闭，返回其正文（没有弹出则为 null）
        /// </summary>
        public static string Dismiss(Action action)
        {
            string text = null;
            // A WinForms timer ticks on this thread. Because MessageBox.Show runs its own message
            // loop, the ticks still fire while the action is blocked inside the box.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in new ArrayList(Application.OpenForms))
                {
                    // MessageBoxForm and msgbox_text are Mono's internal names. If several boxes
                    // appear, the text of the last one closed is returned.
                    if (f.GetType().Name != "MessageBoxForm") continue;
                    text = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    f.Close();
                }
            };
            timer.Start();
            try
            {
                action();
                // The extra 100 ms catches a box that only appears after the action returns.
                Pump(100);
            }
            finally
            {
                // Disposing the timer stops it even when the action throws.
                timer.Dispose();
            }
            return text;
        }

        public static string Click(MainForm form, string button)
        {
            return Dismiss(() => Get<Button>(form, button).PerformClick());
        }

        /// <summary>
        /// 选中集线器替身的串口（stubs/hub-line.sh 设 HUB_PORT），按给定参数打开
        /// </summary>
        public static void OpenHubPort(MainForm form, string baud = "9600", string dataBits = "8", string parity = "Odd")
        {
            Get<ComboBox>(form, "cmbPortName").Text = Environment.GetEnvironmentVariable("HUB_PORT");
            Get<ComboBox>(form, "cmbBaudRate").Text = baud;
            Get<ComboBox>(form, "cmbDataBits").Text = dataBits;
            Get<ComboBox>(form, "cmbParity").Text = parity;
            // No message box means the port opened without complaint.
            Assert.Null(Click(form, "btnOpenPort"));
        }

        /// <summary>
        /// 点击按钮并等待接收区出现给定文字
        /// </summary>
        public static string ClickAndWait(MainForm form, string button, string expected)
        {
            RichTextBox rtbReceive = Get<RichTextBox>(form, "rtbReceive");
            // Until does not fail on timeout. The Assert.Contains that follows reports the failure
            // together with the full text of the receive box.
            Assert.Null(Click(form, button));
            Until(() => rtbReceive.Text.Contains(expected));
            Assert.Contains(expected, rtbReceive.Text);
            return rtbReceive.Text;
        }
    }
}
