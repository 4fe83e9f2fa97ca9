using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RMBrowseTool.Tests
{
    /// <summary>
    /// The test network of stubs/testnet.sh (rmpc0, 10.77.0.1/24) with the device stand-in: up for
    /// the tests of the "Test network" collection, down after them. Needs root.
    /// </summary>
    public class TestNetwork : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string Log = Path.Combine(Path.GetTempPath(), "rmdev-tests.log");

        public TestNetwork()
        {
            Up(null);
        }

        public void Dispose()
        {
            Script("down");
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "RMBrowseTool.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        /// <summary>
        /// Restarts the stand-in with the given device list lines (null: stubs/Devices/devices.csv).
        /// </summary>
        public static void Up(params string[] devices)
        {
            string list = "";
            if (devices != null)
            {
                list = Path.GetTempFileName();
                File.WriteAllLines(list, devices);
            }
            Script("up " + list);
        }

        public static void Script(string arguments)
        {
            var info = new ProcessStartInfo("bash", "stubs/testnet.sh " + arguments) { WorkingDirectory = Root, UseShellExecute = false };
            info.EnvironmentVariables["RMDEV_LOG"] = Log;
            using (var p = Process.Start(info))
            {
                Assert.True(p.WaitForExit(30000), "testnet.sh " + arguments);
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// How many lines the stand-in has logged that contain the text.
        /// </summary>
        public static int Logged(string text)
        {
            return File.ReadAllLines(Log).Count(line => line.Contains(text));
        }
    }

    [CollectionDefinition("Test network")]
    public class TestNetworkCollection : ICollectionFixture<TestNetwork>
    {
    }

    /// <summary>
    /// Drives the program's forms as a user does: a test body runs on a thread of its own as the
    /// program's UI thread, and modal dialogs are answered from timers of its message loop.
    /// </summary>
    internal static class Ui
    {
        private static readonly List<Exception> s_errors = new List<Exception>();

        public static void Run(Action body, int seconds = 120)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    error = e;
                }
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            s_errors.Clear();
            thread.Start();
            Assert.True(thread.Join(seconds * 1000), "the test did not end in time");
            error = s_errors.FirstOrDefault() ?? error;
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Runs the message loop until the condition holds, at most the given seconds.
        /// </summary>
        public static bool Pump(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Runs the action from the message loop, also inside a modal dialog, once the condition
        /// holds. After the given seconds it records a failure and closes the open forms.
        /// </summary>
        public static void When(Func<bool> condition, Action action, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                try
                {
                    if (condition())
                    {
                        timer.Dispose();
                        action();
                    }
                    else if (DateTime.Now > end)
                    {
                        timer.Dispose();
                        throw new TimeoutException("waited in vain at " + new StackTrace(true));
                    }
                }
                catch (Exception error)
                {
                    s_errors.Add(error);
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form.Modal)
                        {
                            form.DialogResult = DialogResult.Cancel;
                        }
                        else
                        {
                            form.Close();
                        }
                    }
                }
            };
            timer.Start();
        }

        public static T Open<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// The open message box with the title; its text is among its string fields.
        /// </summary>
        public static Form MessageBox(string title)
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.GetType().Name.Contains("MessageBox"));
        }

        public static string MessageText(Form box)
        {
            return string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
        }

        public static T Field<T>(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return (T)field.GetValue(target);
                }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public static object Call(object target, string name, params object[] arguments)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, arguments);
        }

        public static void Click(object form, string button)
        {
            Field<Button>(form, button).PerformClick();
        }
    }
}
