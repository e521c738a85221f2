/*
 * Tests drive Forma through its window, and through its private fields and handlers by reflection.
 * Each test gets a fresh temporary working folder and a config.xml that points at a loopback
 * TcpListener on a free port. Next pumps Windows Forms messages while it reads what Forma sends,
 * so the lines ("Spd|", "Vol|", "SayIt|") can be checked in order. A Forms timer started in the
 * constructor closes each message box and records its text, which Box uses to tell which box an
 * action raised. Chat messages arrive either through Say, which calls Skype_GetMessage directly,
 * or through Typed set as Console.In, which the stub's reader thread turns into posted events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SKYPE4COMLib;
using Xunit;

namespace Skype2Expressivo.Tests
{
    /// <summary>
    /// Tests through Forma as Program creates it, in a working folder of its own whose
    /// config.xml points at a TcpListener on loopback standing in for the speech server.
    /// </summary>
    public class FormaTests : IDisposable
    {
        /// <summary>
        /// Reaches the non-public instance fields and methods of Forma and of the message box form.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Port 0 lets the system choose a free port. It is read back into port so that config.xml
        /// and the listener rebuilt in VolumeAndSpeed_ServerDownOrDroppedThenSendConnects use the
        /// same number, which is also why this field is not readonly.
        /// </summary>
        private TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        private readonly int port;
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string home = Directory.GetCurrentDirectory();
        private TcpClient connection;
        /// <summary>
        /// Decoded text that Next has not yet returned, so a partial line or extra lines survive
        /// between calls.
        /// </summary>
        private string received = "";
        /// <summary>
        /// Text of every closed message box, in the order the boxes were closed.
        /// </summary>
        private readonly List<string> boxes = new List<string>();
        private readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();

        public FormaTests()
        {
            server.Start();
            port = ((IPEndPoint)server.LocalEndpoint).Port;
            Directory.CreateDirectory(folder);
            // The tests write and read config.xml by a relative name, so each test works in its
            // own empty folder.
            Directory.SetCurrentDirectory(folder);
            // Closes every message box, from a Forms timer that ticks in the box's modal loop,
            // and keeps its text (Mono's MessageBoxForm holds it), so that no box hangs a test.
            closer.Interval = 50;
            closer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // GetField gives null on forms that are not message boxes, so only boxes are
                    // recorded and closed.
                    FieldInfo field = form.GetType().GetField("msgbox_text", Private);
                    if (field != null)
                    {
                        boxes.Add((string)field.GetValue(form));
                        form.Close();
                    }
                }
            };
            closer.Start();
        }

        public void Dispose()
        {
            closer.Dispose();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }
            server.Stop();
            // The previous directory is restored before the test folder is deleted with everything
            // in it.
            Directory.SetCurrentDirectory(home);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The port is a string so that a test can pass a value that is not a number. By default it
        /// is the listener's port. The booleans are written as "True"/"False".
        /// </summary>
        private Forma Start(string port = null, int volume = 50, int speed = 0, bool skype = true, bool read = true, bool minimised = false)
        {
            File.WriteAllText("config.xml", string.Format(
                "<config><expressivo><ip>127.0.0.1</ip><port>{0}</port><volume>{1}</volume><speed>{2}</speed></expressivo>" +
                "<form><checkbox1>False</checkbox1><checkbox2>{3}</checkbox2><checkbox3>{4}</checkbox3><checkbox4>{5}</checkbox4>" +
                "<richtextbox1>%user: %tresc</richtextbox1></form></config>",
                port ?? this.port.ToString(), volume, speed, skype, read, minimised));
            return Open();
        }

        /// <summary>
        /// Used on its own to start a form from a config.xml that an earlier Forma saved.
        /// </summary>
        private static Forma Open()
        {
            Forma forma = new Forma();
            forma.Show();
            return forma;
        }

        /// <summary>
        /// The next line that the speech server receives, decoded from CP1250, or null after five
        /// seconds. Window messages are pumped meanwhile, so posted Skype events arrive.
        /// </summary>
        private string Next()
        {
            // With no data, each pass sleeps 20 ms, so 250 passes give about five seconds. The
            // loop stops as soon as the buffer holds a newline. Passes that read data do not
            // sleep.
            for (int i = 0; i < 250 && !received.Contains("\n"); i++)
            {
                Application.DoEvents();
                // Only one connection is kept. When a test sets connection to null, the next
                // pending connection is accepted.
                if (connection == null && server.Pending())
                {
                    connection = server.AcceptTcpClient();
                }
                if (connection != null && connection.Available > 0)
                {
                    // Takes everything available, which may be several lines. Whatever follows the
                    // first newline stays in received.
                    byte[] bytes = new byte[connection.Available];
                    connection.GetStream().Read(bytes, 0, bytes.Length);
                    // Code page 1250 is single-byte, so a read never splits a character. "cześć"
                    // compares equal only if Forma sent it in that encoding.
                    received += Encoding.GetEncoding(1250).GetString(bytes);
                }
                else
                {
                    Thread.Sleep(20);
                }
            }
            int end = received.IndexOf('\n');
            if (end < 0)
            {
                return null;
            }
            // Accepts both \n and \r\n endings. For example, "Spd|0\r\nVol|50\r\n" returns "Spd|0"
            // and leaves "Vol|50\r\n" for the next call.
            string line = received.Substring(0, end).TrimEnd('\r');
            received = received.Substring(end + 1);
            return line;
        }

        /// <summary>
        /// Runs the action and returns the text of the message box that it shows, or null.
        /// </summary>
        private string Box(Action action)
        {
            // A box shown during the action runs its own modal loop, in which the closer timer
            // records it before the action returns. So the first entry after seen belongs to this
            // action.
            int seen = boxes.Count;
            action();
            return boxes.Skip(seen).FirstOrDefault();
        }

        private static T Get<T>(Forma forma, string field)
        {
            // An unknown field name makes GetField return null, and the call then throws
            // NullReferenceException.
            return (T)typeof(Forma).GetField(field, Private).GetValue(forma);
        }

        private static void Call(Forma forma, string handler)
        {
            // Handlers take (object, EventArgs) and are given a null sender.
            typeof(Forma).GetMethod(handler, Private).Invoke(forma, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// The stub's ChatMessage is not public, so this class lets Say build a message with any
        /// status.
        /// </summary>
        private class Message : IChatMessage
        {
            public TChatMessageStatus Status { get; set; }
            public string FromDisplayName { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// Standard input whose lines come when the test types them, as a user does.
        /// </summary>
        private class Typed : TextReader
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public override string ReadLine()
            {
                // Take blocks until the test adds a line. The stub's reader therefore waits rather
                // than seeing end of input as null and stopping.
                return Lines.Take();
            }
        }

        private static void Say(Forma forma, string user, string body, TChatMessageStatus status = TChatMessageStatus.cmsReceived)
        {
            // Runs the handler on the test thread, so the message needs no pumping to arrive.
            forma.Skype_GetMessage(new Message { Status = status, FromDisplayName = user, Body = body }, status);
        }

        [Fact]
        public void Start_AppliesConfigAndSendsSpeedThenVolume()
        {
            Forma forma = Start(volume: 30, speed: -4);
            // On start, speed is sent before volume.
            Assert.Equal("Spd|-4", Next());
            Assert.Equal("Vol|30", Next());
            Assert.Equal("%user: %tresc", Get<RichTextBox>(forma, "richTextBox1").Text);
            Assert.True(Get<CheckBox>(forma, "checkBox1").Checked);
            Assert.Equal("Głośność (30)", Get<TextBox>(forma, "text_volume").Text);
            Assert.Equal("Prędkość (-4)", Get<TextBox>(forma, "text_speed").Text);
        }

        [Fact]
        public void Start_PortNotANumberStopsBeforeConnect()
        {
            Assert.NotNull(Box(() => Start(port: "x")));
            // No pending connection shows that Forma never tried to connect after the bad port.
            Assert.False(server.Pending());
        }

        [Fact]
        public void Skype_StartedWithProgramElseWindowClosesWithError()
        {
            Client client = new Skype().Client;
            // The client is static and shared by every Skype object, and IsRunning has a private
            // setter. Reflection resets it so that a start with checkbox2 False finds Skype not
            // running.
            typeof(Client).GetProperty("IsRunning").SetValue(client, false);
            Forma closed = null;
            Assert.StartsWith("Błąd połączenia programu", Box(() => closed = Start(skype: false)));
            Assert.True(closed.IsDisposed);
            Forma forma = Start(skype: true);
            Assert.True(client.IsRunning);
            Assert.True(forma.Visible);
        }

        [Fact]
        public void ReadAloud_ReceivedLineGoesOutThroughTemplateInCp1250()
        {
            Typed typed = new Typed();
            // Set before Start so that the stub's Attach sees a different Console.In and starts a
            // reader on it.
            Console.SetIn(typed);
            Start();
            Assert.Equal("Spd|0", Next());
            Assert.Equal("Vol|50", Next());
            typed.Lines.Add("Ann|cześć");
            // The template "%user: %tresc" turns sender Ann and body cześć into "Ann: cześć".
            Assert.Equal("SayIt|Ann: cześć", Next());
        }

        [Fact]
        public void ReadAloud_SkipsWhenUntickedAndMessagesNotReceived()
        {
            Forma forma = Start(read: false);
            // Discards the Spd and Vol lines sent on start.
            Next();
            Next();
            Say(forma, "Ann", "raz");
            Get<CheckBox>(forma, "checkBox1").Checked = true;
            Say(forma, "Ann", "dwa", TChatMessageStatus.cmsSent);
            Say(forma, "Bob", "trzy");
            // "raz" is skipped while the box is unticked and "dwa" because it is cmsSent, so Bob's
            // message is the first line read.
            Assert.Equal("SayIt|Bob: trzy", Next());
        }

        [Fact]
        public void Template_TakesEffectOnlyOnConfirm()
        {
            Forma forma = Start();
            Next();
            Next();
            Get<RichTextBox>(forma, "richTextBox1").Text = "%tresc od %user";
            Say(forma, "Ann", "raz");
            Get<Button>(forma, "confirm").PerformClick();
            Say(forma, "Ann", "dwa");
            // The edited template is ignored until confirm, so "raz" still uses the configured
            // template.
            Assert.Equal("SayIt|Ann: raz", Next());
            Assert.Equal("SayIt|dwa od Ann", Next());
        }

        [Fact]
        public void VolumeAndSpeed_SendAndSetLabels()
        {
            Forma forma = Start();
            Next();
            Next();
            // Setting Value does not raise Scroll, so the handler is called by hand.
            Get<TrackBar>(forma, "volume").Value = 70;
            Call(forma, "volume_Scroll");
            Get<TrackBar>(forma, "speed").Value = -3;
            Call(forma, "speed_Scroll");
            Assert.Equal("Vol|70", Next());
            Assert.Equal("Spd|-3", Next());
            Assert.Equal("Głośność (70)", Get<TextBox>(forma, "text_volume").Text);
            Assert.Equal("Prędkość (-3)", Get<TextBox>(forma, "text_speed").Text);
        }

        [Fact]
        public void VolumeAndSpeed_ServerDownOrDroppedThenSendConnects()
        {
            server.Stop();
            Forma forma = null;
            // With the listener stopped, the connect on start fails and shows an error box.
            Assert.StartsWith("Wystąpił błąd: ", Box(() => forma = Start()));
            // Reopens on the same port as the one in config.xml.
            server = new TcpListener(IPAddress.Loopback, port);
            server.Start();
            Get<TrackBar>(forma, "volume").Value = 70;
            Call(forma, "volume_Scroll");
            // The test expects the send on a new connection to be preceded by the current speed
            // and volume.
            Assert.Equal("Spd|0", Next());
            Assert.Equal("Vol|70", Next());
            Assert.Equal("Vol|70", Next());
            // The server drops the link while Connected still reads true: a write fails, and a
            // later send connects again.
            connection.Close();
            connection = null;
            // Sends are spaced 50 ms apart so that a failing write and a later reconnecting send
            // both happen. Next then reads only from the new connection, which gets the same three
            // lines.
            for (int i = 0; i < 3; i++)
            {
                Call(forma, "volume_Scroll");
                Thread.Sleep(50);
            }
            Assert.Equal("Spd|0", Next());
            Assert.Equal("Vol|70", Next());
            Assert.Equal("Vol|70", Next());
        }

        [Fact]
        public void StartWithWindows_WritesAndDeletesRunValue()
        {
            // Windows has the Run key. The handler closes its key after each change, so the test
            // opens the key afresh for each look.
            const string path = @"Software\Microsoft\Windows\CurrentVersion\Run\";
            // Creates the key if it is absent, so OpenSubKey finds it.
            Registry.CurrentUser.CreateSubKey(path).Close();
            Func<RegistryKey> run = () => Registry.CurrentUser.OpenSubKey(path, true);
            CheckBox option = Get<CheckBox>(Start(), "checkBox4");
            option.Checked = true;
            Assert.EndsWith("Skype2Expressivo.exe", (string)run().GetValue("Skype2Expressivo"));
            option.Checked = false;
            Assert.Null(run().GetValue("Skype2Expressivo"));
            option.Checked = true;
            // Removing the value behind the handler's back makes the next untick fail, which the
            // handler reports in a message box.
            RegistryKey key = run();
            key.DeleteValue("Skype2Expressivo");
            key.Close();
            Assert.NotNull(Box(() => option.Checked = false));
        }

        [Fact]
        public void Tray_StartsMinimisedAndRestoresAndCloses()
        {
            // The minimised option in config.xml starts the window minimised.
            Forma forma = Start(minimised: true);
            // Only minimising hides the window from the taskbar. Under Mono the state reads
            // Normal again once the window has left the taskbar, so the taskbar tells.
            Assert.False(forma.ShowInTaskbar);
            Get<ToolStripMenuItem>(forma, "pokazToolStripMenuItem").PerformClick();
            Assert.Equal(FormWindowState.Normal, forma.WindowState);
            Assert.True(forma.ShowInTaskbar);
            Get<ToolStripMenuItem>(forma, "wylaczToolStripMenuItem").PerformClick();
            Assert.True(forma.IsDisposed);
        }

        [Fact]
        public void Close_SavesConfirmedValuesAndNextStartReadsThem()
        {
            Forma forma = Start();
            Get<TrackBar>(forma, "volume").Value = 80;
            Call(forma, "volume_Scroll");
            Get<TrackBar>(forma, "speed").Value = 5;
            Call(forma, "speed_Scroll");
            Get<CheckBox>(forma, "checkBox1").Checked = false;
            Get<CheckBox>(forma, "checkBox3").Checked = true;
            Get<RichTextBox>(forma, "richTextBox1").Text = "%tresc";
            Get<Button>(forma, "confirm").PerformClick();
            // Typed after confirm, so the close must not save it.
            Get<RichTextBox>(forma, "richTextBox1").Text = "niezatwierdzony";
            forma.Close();
            DataSet saved = new DataSet();
            saved.ReadXml("config.xml");
            // DataSet.ReadXml reads element values as strings, hence the string arrays. The port
            // is unchanged, while volume 80 and speed 5 are saved.
            Assert.Equal(new object[] { "127.0.0.1", port.ToString(), "80", "5" }, saved.Tables["expressivo"].Rows[0].ItemArray);
            Assert.Equal(new object[] { "False", "True", "False", "True", "%tresc" }, saved.Tables["form"].Rows[0].ItemArray);
            // Writes no config first, so the form reads the file that Close saved.
            Forma next = Open();
            Assert.Equal("%tresc", next.tresc_czytana);
            Assert.False(Get<CheckBox>(next, "checkBox1").Checked);
            Assert.True(Get<CheckBox>(next, "checkBox3").Checked);
            Assert.Equal("Głośność (80)", Get<TextBox>(next, "text_volume").Text);
        }

        [Fact]
        public void Help_WithoutFileShowsProblem()
        {
            Forma forma = Start();
            // The fresh test folder holds no help file.
            Assert.StartsWith("Wystąpił problem z plikiem pomocy: ", Box(() => Get<Button>(forma, "help").PerformClick()));
        }
    }
}
