/*
 * Keeps one TCP link to a text server and sends it one-line commands of the form name|argument,
 * such as Vol|50 or Spd|0. send_message opens the link lazily through connect. connect replays the
 * stored speed and volume on each new link. The set_Expressivo_ setters only store a value, for
 * use before any link exists.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;

namespace Skype2Expressivo
{
    class Expressivo
    {
        /// <summary>
        /// Defaults used until read_config supplies ip, port, volume and speed from config.xml.
        /// </summary>
        private string Expressivo_ip = "127.0.0.1";
        private int Expressivo_port = 17024;
        private int Expressivo_Volume = 50;
        private int Expressivo_Speed = 0;
        
        private TcpClient socket;

        /// <summary>
        /// Returns false when no link could be opened or the write fails. A failed connect has
        /// already shown an error box, so each send while the server is unreachable pops one.
        /// </summary>
        public bool send_message(string message)
        {
            if (socket == null || socket.Connected == false)
            {
                if (connect() == false)
                {
                    return false;
                }
            }
            // Text is written in code page 1250, one message per line, with WriteLine adding the
            // line ending.
            Encoding coding = Encoding.GetEncoding(1250);
            NetworkStream stream = socket.GetStream();
            StreamWriter writer = new StreamWriter(stream, coding);
            try
            {
                writer.WriteLine(message);
                writer.Flush();
            }
            catch (IOException)
            {
                // The server dropped the link while Connected still read true. The failed write
                // clears Connected, so the next message reconnects.
                return false;
            }

            return true;
        }
        /// <summary>
        /// Stores the value and sends it at once, unlike set_Expressivo_Volume, which only stores
        /// it.
        /// </summary>
        public void set_volume(int Volume)
        {
            Expressivo_Volume = Volume;
            send_message("Vol|" + Expressivo_Volume);
        }
        public void set_speed(int Speed)
        {
            Expressivo_Speed = Speed;
            send_message("Spd|" + Expressivo_Speed);
        }
        public void set_Expressivo_Volume(int Volume)
        {
            Expressivo_Volume = Volume;
        }
        public void set_Expressivo_Speed(int Speed)
        {
            Expressivo_Speed = Speed;
        }
        public void set_port(int port)
        {
            Expressivo_port = port;
        }
        public void set_ip(string ip)
        {
            Expressivo_ip = ip;
        }
        public int get_volume()
        {
            return Expressivo_Volume;
        }
        public int get_speed()
        {
            return Expressivo_Speed;
        }
        public bool socket_exist()
        {
            if (socket == null)
            {
                return false;
            }
            return true;
        }
        public bool connect()
        {
            try
            {
                if (socket != null)
                {
                    socket.Close();
                }
                // The new client must be stored before the two setters below run, because they
                // call send_message, which would otherwise see no socket and call connect again.
                socket = new TcpClient(Expressivo_ip, Expressivo_port);
                set_speed(Expressivo_Speed);
                set_volume(Expressivo_Volume);
            }
            catch (Exception socket_except)
            {
                MessageBox.Show("Wystąpił błąd: " + socket_except.Message + "! Przeczytaj pomoc, aby dowiedzieć się więcej!");
                return false;
            }
            return true;
        }
        ~Expressivo()
        {
            if(socket != null)
            {
                socket.Close();
            }
        }
    }
}
