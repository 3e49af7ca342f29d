/*
 * Provides the shared test plumbing. Bench is the "bench" collection fixture: it writes a bench
 * file and an EEPROM file in a fresh temporary folder, starts stubs/bridge.py on Bench.Port with
 * them, and waits for the port path. Set later rewrites the bench file to change the raw words the
 * MCU reports. Session shows a frmCal and uses a 20 ms timer to fill save dialogs and answer
 * message boxes. It reaches the form's private fields and protected methods by reflection. Tests
 * run one at a time because they share the port and files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SDN_CALIBRATION1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SDN_CALIBRATION1.Tests
{
    /// <summary>
    /// Starts the device stand-in (stubs/bridge.py) on its own port with the tests' own bench and
    /// EEPROM files.
    /// </summary>
    public class Bench : IDisposable
    {
        /// <summary>
        /// This is the path where the bridge links its port. Tests select it in cmbPort.
        /// </summary>
        public const string Port = "/dev/ttyUSB7";
        /// <summary>
        /// The repository root is found once, by walking up from the test binaries.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new GUID per fixture keeps each run's files apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "sdn-bench-" + Guid.NewGuid().ToString("N"));
        private readonly Process bridge;

        public Bench()
        {
            Directory.CreateDirectory(dir);
            // The default words 1200, 2100, 2400, 800 and 500 are the ones the reading and
            // accuracy tests compute from.
            Set(1200, 2100, 2400, 800, 500);
            // VinD, VinE, VoutD, IinB..IinE, IoutD, IoutE
            File.WriteAllText(Path.Combine(dir, "eeprom"),
                "108 0.01\n112 0.5\n140 0.005\n164 1e-9\n168 2e-6\n172 0.004\n176 -0.2\n204 0.0125\n208 0.1\n");
            bridge = StartPython(Path.Combine(Root, "stubs", "bridge.py"), "--port", Port,
                "--bench", Path.Combine(dir, "bench"), "--eeprom", Path.Combine(dir, "eeprom"));
            WaitFor(Port);
        }

        /// <summary>Turns the bench: the raw words Vin, Iin, Vout, Iout, Temp the MCU reports.</summary>
        public void Set(int vin, int iin, int vout, int iout, int temp = 500)
        {
            // The file is rewritten whole each time as one line of five space-separated integers.
            File.WriteAllText(Path.Combine(dir, "bench"), $"{vin} {iin} {vout} {iout} {temp}\n");
        }

        public static Process StartPython(params string[] args)
        {
            // The arguments are joined into one command line, each one wrapped in double quotes.
            var info = new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
            };
            // python3 starts without the test process's LD_PRELOAD.
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            return Process.Start(info);
        }

        public static void WaitFor(string path)
        {
            // The path is polled up to 100 times at 50 ms intervals, about 5 seconds, before the
            // assertion fails.
            for (int i = 0; i < 100 && !File.Exists(path); i++)
                Thread.Sleep(50);
            Assert.True(File.Exists(path), path + " did not appear");
        }

        public void Dispose()
        {
            // The bridge is stopped and waited for before its port link and the temporary folder
            // are deleted.
            bridge.Kill();
            bridge.WaitForExit();
            File.Delete(Port);
            Directory.Delete(dir, true);
        }

        private static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // The search climbs parent folders until one holds stubs/bridge.py.
            while (!File.Exists(Path.Combine(d.FullName, "stubs", "bridge.py")))
                d = d.Parent;
            return d.FullName;
        }
    }

    /// <summary>
    /// This binds the collection name "bench" to Bench, so every class marked with it shares one
    /// instance.
    /// </summary>
    [CollectionDefinition("bench")]
    public class BenchCollection : ICollectionFixture<Bench> { }

    /// <summary>
    /// The main window, shown, with its message boxes answered: "OK", or "Yes" unless an answer
    /// is queued. Every message box's text is kept in Messages.
    /// </summary>
    public class Session : IDisposable
    {
        /// <summary>
        /// The form is created before the constructor runs, and shown at its end.
        /// </summary>
        public readonly frmCal Form = new frmCal();
        public readonly List<string> Messages = new List<string>();
        public readonly Queue<string> Answers = new Queue<string>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so Answer also runs while a modal dialog
        /// or message box is pumping messages.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };

        public Session()
        {
            timer.Tick += (s, e) => Answer();
            timer.Start();
            Form.Show();
        }

        /// <summary>The file name the next save dialog is given.</summary>
        public string SaveAs;

        private void Answer()
        {
            // Save dialogs and message boxes are found among the open forms by their type name.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "DialogForm").ToArray())
            {
                var controls = dialog.Controls.Cast<Control>().ToList();
                // The file name goes into the combo box named fileNameComboBox or, failing that,
                // the first empty one. Then Save is pressed.
                controls.OfType<ComboBox>().First(c => c.Name == "fileNameComboBox" || c.Text == "").Text = SaveAs;
                controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            }
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
            {
                // The box's text is read from its private msgbox_text field.
                Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                var buttons = box.Controls.OfType<Button>().ToList();
                // A queued answer is used only when the box has more than one button, so an
                // OK-only box never takes one from the queue.
                var wanted = Answers.Count > 0 && buttons.Count > 1 ? Answers.Dequeue() : buttons[0].Text;
                buttons.First(b => b.Text == wanted).PerformClick();
            }
        }

        /// <summary>
        /// Reads a private instance field of frmCal by name and casts it to T.
        /// </summary>
        public T Get<T>(string name) =>
            (T)typeof(frmCal).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public string Text(string box) => Get<Control>(box).Text;

        public void Type(string box, string text) => Get<Control>(box).Text = text;

        public void Click(string control)
        {
            var c = Get<Control>(control);
            // A locked or hidden control fails the test here instead of being pressed without
            // effect.
            Assert.True(c.Enabled && c.Visible, control + " cannot be clicked");
            // Any control that is not a Button is treated as a RadioButton.
            if (c is Button b) b.PerformClick(); else ((RadioButton)c).PerformClick();
        }

        /// <summary>Raises a protected On* event method of a control, as a mouse or key would.</summary>
        public void Raise(string control, string method, EventArgs args) =>
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Get<Control>(control), new object[] { args });

        /// <summary>
        /// This is a copy of lstTrace's items at the moment of the call.
        /// </summary>
        public string[] Trace => Get<ListBox>("lstTrace").Items.Cast<string>().ToArray();

        /// <summary>Preset, the stand-in's port, OK.</summary>
        public void Connect(string preset = "radioButton1")
        {
            Click(preset);
            Get<ComboBox>("cmbPort").SelectedItem = Bench.Port;
            Click("btnOK");
        }

        public void Dispose()
        {
            // The timer is stopped first, and Close is skipped when a test has already closed the
            // form.
            timer.Dispose();
            if (!Form.IsDisposed)
                Form.Close();
        }
    }
}
