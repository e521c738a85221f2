/*
 * Main window that links Skype chat to the Expressivo client. At construction it loads config.xml
 * and attaches to Skype through COM. For each received chat message, while checkBox1 is ticked, it
 * fills the confirmed template and sends it as a SayIt line. The volume and speed bars push Vol
 * and Spd commands as they move. On closing, the form writes the levels, checkbox states and
 * template back into config.xml, keeping ip and port from the file. Minimizing hides the taskbar
 * button, and the tray icon restores the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Skype2Expressivo.Properties;
using SKYPE4COMLib;
using Microsoft.Win32;

namespace Skype2Expressivo
{
    public class Forma : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TrackBar volume;
        private System.Windows.Forms.TextBox text_volume;
        private System.Windows.Forms.TextBox text_speed;
        private System.Windows.Forms.TrackBar speed;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem pokazToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem wylaczToolStripMenuItem;
        private System.Windows.Forms.CheckBox checkBox4;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.CheckBox checkBox3;
        private System.Windows.Forms.Button confirm;
        private System.Windows.Forms.TextBox text_info;
        private System.Windows.Forms.Button help;
        private System.Windows.Forms.RichTextBox richTextBox1;
        /// <summary>
        /// One client shared by every handler; read_config sets its address and levels and then
        /// calls connect.
        /// </summary>
        Expressivo expressivo = new Expressivo();
        public SKYPE4COMLib.Skype skype;
        public SKYPE4COMLib.SkypeClass cSkype;
        /// <summary>
        /// Template holding %user and %tresc placeholders. It changes only when confirm is clicked
        /// or config is read, and this value, not the text box, is what gets saved on close.
        /// </summary>
        public string tresc_czytana;
        /// <summary>
        /// Handlers are wired before read_config, and read_config runs here, so the connection
        /// attempt and any config error box come before the window is shown.
        /// </summary>
        public Forma()
        {
            InitializeComponent();
            skype = new Skype();
            skype.MessageStatus += new _ISkypeEvents_MessageStatusEventHandler(Skype_GetMessage);
            cSkype = new SkypeClass();
            cSkype._ISkypeEvents_Event_AttachmentStatus += new _ISkypeEvents_AttachmentStatusEventHandler(OurAttachmentStatus);
            read_config();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Forma));
            this.volume = new System.Windows.Forms.TrackBar();
            this.text_volume = new System.Windows.Forms.TextBox();
            this.text_speed = new System.Windows.Forms.TextBox();
            this.speed = new System.Windows.Forms.TrackBar();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.pokazToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wylaczToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkBox4 = new System.Windows.Forms.CheckBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.checkBox3 = new System.Windows.Forms.CheckBox();
            this.confirm = new System.Windows.Forms.Button();
            this.text_info = new System.Windows.Forms.TextBox();
            this.help = new System.Windows.Forms.Button();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.volume)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.speed)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // volume
            // 
            resources.ApplyResources(this.volume, "volume");
            this.volume.Maximum = 100;
            this.volume.Name = "volume";
            this.volume.Scroll += new System.EventHandler(this.volume_Scroll);
            // 
            // text_volume
            // 
            resources.ApplyResources(this.text_volume, "text_volume");
            this.text_volume.Name = "text_volume";
            // 
            // text_speed
            // 
            resources.ApplyResources(this.text_speed, "text_speed");
            this.text_speed.Name = "text_speed";
            // 
            // speed
            // 
            resources.ApplyResources(this.speed, "speed");
            this.speed.Minimum = -10;
            this.speed.Name = "speed";
            this.speed.Scroll += new System.EventHandler(this.speed_Scroll);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.pokazToolStripMenuItem,
            this.wylaczToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            // 
            // pokazToolStripMenuItem
            // 
            this.pokazToolStripMenuItem.Name = "pokazToolStripMenuItem";
            resources.ApplyResources(this.pokazToolStripMenuItem, "pokazToolStripMenuItem");
            this.pokazToolStripMenuItem.Click += new System.EventHandler(this.pokazToolStripMenuItem_Click);
            // 
            // wylaczToolStripMenuItem
            // 
            this.wylaczToolStripMenuItem.Name = "wylaczToolStripMenuItem";
            resources.ApplyResources(this.wylaczToolStripMenuItem, "wylaczToolStripMenuItem");
            this.wylaczToolStripMenuItem.Click += new System.EventHandler(this.wylaczToolStripMenuItem_Click);
            // 
            // checkBox4
            // 
            resources.ApplyResources(this.checkBox4, "checkBox4");
            this.checkBox4.Name = "checkBox4";
            this.checkBox4.UseVisualStyleBackColor = true;
            this.checkBox4.CheckedChanged += new System.EventHandler(this.checkBox4_CheckedChanged);
            // 
            // checkBox2
            // 
            resources.ApplyResources(this.checkBox2, "checkBox2");
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.UseVisualStyleBackColor = true;
            this.checkBox2.CheckedChanged += new System.EventHandler(this.checkBox2_CheckedChanged);
            // 
            // checkBox1
            // 
            resources.ApplyResources(this.checkBox1, "checkBox1");
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // checkBox3
            // 
            resources.ApplyResources(this.checkBox3, "checkBox3");
            this.checkBox3.Name = "checkBox3";
            this.checkBox3.UseVisualStyleBackColor = true;
            // 
            // confirm
            // 
            resources.ApplyResources(this.confirm, "confirm");
            this.confirm.Name = "confirm";
            this.confirm.UseVisualStyleBackColor = true;
            this.confirm.Click += new System.EventHandler(this.confirm_Click);
            // 
            // text_info
            // 
            resources.ApplyResources(this.text_info, "text_info");
            this.text_info.Name = "text_info";
            // 
            // help
            // 
            resources.ApplyResources(this.help, "help");
            this.help.Name = "help";
            this.help.UseVisualStyleBackColor = true;
            this.help.Click += new System.EventHandler(this.help_Click);
            // 
            // richTextBox1
            // 
            resources.ApplyResources(this.richTextBox1, "richTextBox1");
            this.richTextBox1.Name = "richTextBox1";
            // 
            // Forma
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.checkBox2);
            this.Controls.Add(this.checkBox3);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.text_info);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.help);
            this.Controls.Add(this.text_speed);
            this.Controls.Add(this.checkBox4);
            this.Controls.Add(this.confirm);
            this.Controls.Add(this.speed);
            this.Controls.Add(this.text_volume);
            this.Controls.Add(this.volume);
            this.MaximizeBox = false;
            this.Name = "Forma";
            this.ShowIcon = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Forma_FormClosing);
            this.Load += new System.EventHandler(this.Forma_Load);
            ((System.ComponentModel.ISupportInitialize)(this.volume)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.speed)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Minimizing leaves only the tray icon; pokazToolStripMenuItem_Click turns the taskbar
        /// button back on. Other states fall through unchanged.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            switch (WindowState)
            {
                case FormWindowState.Minimized:
                    ShowInTaskbar = false;
                    break;
                case FormWindowState.Normal:
                    break;
                case FormWindowState.Maximized:
                    break;
                default:
                    break;
            }
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Acts only while checkBox1 is ticked, and only for messages whose status name is
        /// cmsReceived, so sent messages are skipped.
        /// </summary>
        public void Skype_GetMessage(SKYPE4COMLib.IChatMessage ichatmessage, SKYPE4COMLib.TChatMessageStatus tchatmessagestatus)
        {
            if (checkBox1.Checked == true)
            {
                if (ichatmessage.Status.ToString() == "cmsReceived")
                {
                    // %user is replaced first, then %tresc. For example, template "%user: %tresc"
                    // from sender A with body hi yields SayIt|A: hi. With no template set, only
                    // SayIt| is sent.
                    string message = "SayIt|";
                    message += tresc_czytana;
                    message = message.Replace("%user", ichatmessage.FromDisplayName);
                    message = message.Replace("%tresc", ichatmessage.Body);
                    expressivo.send_message(message);
                }
            }
        }

        /// <summary>
        /// When the API becomes available, it attaches cSkype and waits. On success, it pumps
        /// pending window messages and attaches skype without waiting. Attach errors in these two
        /// cases are swallowed. Any other status shows an error and closes the main form, which
        /// ends the program and runs Forma_FormClosing first.
        /// </summary>
        public void OurAttachmentStatus(SKYPE4COMLib.TAttachmentStatus status)
        {
            if (status == TAttachmentStatus.apiAttachAvailable)
            {
                try
                {
                    cSkype.Attach(7, true);
                }
                catch (Exception)
                {
                    return;
                }
                return;
            }
            else if(status == TAttachmentStatus.apiAttachSuccess)
            {
                try
                {
                    Application.DoEvents();
                    skype.Attach(7, false);
                }
                catch (Exception)
                {
                    return;
                }
                return;
            }
            else
            {
                MessageBox.Show("Błąd połączenia programu Skype2Expressvio z Skype'em! Przeczytaj pomoc, aby dowiedzieć się więcej!");
                Close();
                return;
            }
        }

        /// <summary>
        /// Sends Vol| at once through set_volume, then reads the stored value back for the label.
        /// The bar runs from 0 to 100.
        /// </summary>
        private void volume_Scroll(object sender, EventArgs e)
        {
            expressivo.set_volume(volume.Value);
            text_volume.Text = "Głośność (" + expressivo.get_volume().ToString() + ")";
        }

        /// <summary>
        /// Same as volume_Scroll, but for Spd|. The bar's minimum is -10.
        /// </summary>
        private void speed_Scroll(object sender, EventArgs e)
        {
            expressivo.set_speed(speed.Value);
            text_speed.Text = "Prędkość (" + expressivo.get_speed().ToString() + ")";
        }

        /// <summary>
        /// Attach errors here are ignored. checkBox3, loaded from config key checkbox4, starts the
        /// window minimized, and OnSizeChanged then hides it from the taskbar.
        /// </summary>
        private void Forma_Load(object sender, EventArgs e)
        {
            try
            {
                cSkype.Attach(7, false);
            }
            catch (Exception)
            {
            }
            text_speed.Text = "Prędkość (" + expressivo.get_speed().ToString() + ")";
            text_volume.Text = "Głośność (" + expressivo.get_volume().ToString() + ")";
            if (checkBox3.Checked == true)
            {
                WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Restores only from the minimized state; a double-click while the window is visible does
        /// nothing.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (FormWindowState.Minimized == WindowState)
            {
                pokazToolStripMenuItem_Click(sender, e);
            }
            return;
        }

        private void pokazToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Reloads config.xml into a DataSet and overwrites row 0 of the expressivo and form tables
        /// before writing the whole file back, so ip and port keep their file values. Both tables
        /// must exist with a row, or indexing them throws. Checkbox keys are crossed the same way
        /// read_config reads them: checkBox4 is checkbox1, checkBox1 is checkbox3 and checkBox3 is
        /// checkbox4.
        /// </summary>
        private void Forma_FormClosing(object sender, FormClosingEventArgs e)
        {
            XmlTextReader xmlTextReader = new XmlTextReader("config.xml");
            xmlTextReader.XmlResolver = null;
            DataSet oDataSet = new DataSet();
            oDataSet.ReadXml(xmlTextReader);
            xmlTextReader.Close();
            oDataSet.Tables["expressivo"].Rows[0]["volume"] = expressivo.get_volume();
            oDataSet.Tables["expressivo"].Rows[0]["speed"] = expressivo.get_speed();
            oDataSet.Tables["form"].Rows[0]["checkbox1"] = checkBox4.Checked;
            oDataSet.Tables["form"].Rows[0]["checkbox2"] = checkBox2.Checked;
            oDataSet.Tables["form"].Rows[0]["checkbox3"] = checkBox1.Checked;
            oDataSet.Tables["form"].Rows[0]["checkbox4"] = checkBox3.Checked;
            oDataSet.Tables["form"].Rows[0]["richtextbox1"] = tresc_czytana;
            oDataSet.WriteXml("config.xml");
        }

        /// <summary>
        /// For each start element with a known name, it steps once onto the text node, takes its
        /// Value, and steps again onto the end element. Volume and speed use the store-only
        /// setters, since no socket exists on this first call, and connect at the end sends them. A
        /// parse error skips connect and shows the message, while values read before the error stay
        /// set.
        /// </summary>
        private void read_config()
        {
            XmlTextReader xmlTextReader = null;
            try
            {
                xmlTextReader = new XmlTextReader("config.xml");
                xmlTextReader.XmlResolver = null;
                while (xmlTextReader.Read())
                {
                    if (xmlTextReader.LocalName.Equals("ip"))
                    {
                        xmlTextReader.Read();
                        expressivo.set_ip(xmlTextReader.Value);
                        xmlTextReader.Read();
                    }
                    if (xmlTextReader.LocalName.Equals("port"))
                    {
                        xmlTextReader.Read();
                        expressivo.set_port(int.Parse(xmlTextReader.Value));
                        xmlTextReader.Read();
                    }
                    if (xmlTextReader.LocalName.Equals("volume"))
                    {
                        xmlTextReader.Read();
                        if (expressivo.socket_exist() == true)
                        {
                            expressivo.set_volume(int.Parse(xmlTextReader.Value));
                        }
                        else
                        {
                            expressivo.set_Expressivo_Volume(int.Parse(xmlTextReader.Value));
                        }
                        xmlTextReader.Read();
                    }
                    if (xmlTextReader.LocalName.Equals("speed"))
                    {
                        xmlTextReader.Read();
                        if (expressivo.socket_exist() == true)
                        {
                            expressivo.set_speed(int.Parse(xmlTextReader.Value));
                        }
                        else
                        {
                            expressivo.set_Expressivo_Speed(int.Parse(xmlTextReader.Value));
                        }
                        xmlTextReader.Read();
                    }
                    // Assigning Checked fires CheckedChanged when the value changes, so loading
                    // true here writes the Run registry value through checkBox4_CheckedChanged.
                    if (xmlTextReader.LocalName.Equals("checkbox1"))
                    {
                        xmlTextReader.Read();
                        checkBox4.Checked = bool.Parse(xmlTextReader.Value);
                        xmlTextReader.Read();
                    }
                    // Loading true here also starts the Skype client through
                    // checkBox2_CheckedChanged if it is not running.
                    if (xmlTextReader.LocalName.Equals("checkbox2"))
                    {
                        xmlTextReader.Read();
                        checkBox2.Checked = bool.Parse(xmlTextReader.Value);
                        xmlTextReader.Read();
                    }
                    if (xmlTextReader.LocalName.Equals("checkbox3"))
                    {
                        xmlTextReader.Read();
                        checkBox1.Checked = bool.Parse(xmlTextReader.Value);
                        xmlTextReader.Read();
                    }
                    if (xmlTextReader.LocalName.Equals("checkbox4"))
                    {
                        xmlTextReader.Read();
                        checkBox3.Checked = bool.Parse(xmlTextReader.Value);
                        xmlTextReader.Read();
                    }
                    // Fills both the box and the active template, so the loaded text is used
                    // without pressing confirm.
                    if (xmlTextReader.LocalName.Equals("richtextbox1"))
                    {
                        xmlTextReader.Read();
                        richTextBox1.Text = xmlTextReader.Value;
                        tresc_czytana = xmlTextReader.Value;
                        xmlTextReader.Read();
                    }
                }
                xmlTextReader.Close();
                expressivo.connect();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            finally
            {
                // A failed parse skips the Close above; the file must not stay open for the
                // rewrite on close.
                if (xmlTextReader != null)
                {
                    xmlTextReader.Close();
                }
            }
        }

        /// <summary>
        /// Only ticking acts, starting the Skype client when it is not running; unticking leaves
        /// Skype as it is.
        /// </summary>
        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox2.Checked == true)
            {
                if (skype.Client.IsRunning == false)
                {
                    skype.Client.Start(false, true);
                }
            }
        }

        private void wylaczToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Bound to checkBox4, the start-with-Windows option. The stored path is built from the
        /// executable's folder. Unticking when no value exists makes DeleteValue throw, and the
        /// error is shown.
        /// </summary>
        private void checkBox4_CheckedChanged(object sender, EventArgs e)
        {
            RegistryKey rk = Registry.CurrentUser;
            // Windows launches the programs listed under this per-user key at logon.
            const string StartUpKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run\\";
            try
            {
                rk = rk.OpenSubKey(StartUpKeyPath, true);
                if (checkBox4.Checked == true)
                {
                    rk.SetValue("Skype2Expressivo", Application.StartupPath + @"\Skype2Expressivo.exe");
                }
                else
                {
                    rk.DeleteValue("Skype2Expressivo");
                }
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                }
            }

        }

        /// <summary>
        /// Makes the box text the active template for Skype_GetMessage and for saving on close.
        /// </summary>
        private void confirm_Click(object sender, EventArgs e)
        {
            tresc_czytana = richTextBox1.Text;
        }

        /// <summary>
        /// Opens pomoc.chm through the shell, relative to the working directory; any failure is
        /// shown in a message box instead of being thrown.
        /// </summary>
        private void help_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("pomoc.chm");
            }
            catch (Exception pomoc)
            {
                MessageBox.Show("Wystąpił problem z plikiem pomocy: " + pomoc.Message);
            }
        }
    }
}
