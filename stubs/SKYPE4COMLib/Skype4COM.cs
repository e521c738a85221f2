// Stand-in for the Skype chat client and its Skype4COM library (SKYPE4COMLib), which can't be had
// here. It holds only the members that Skype2Expressivo calls. The client is not running until
// Client.Start is called; once an object has attached, each line "sender|body" on standard input
// becomes a received chat message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SKYPE4COMLib
{
    /// <summary>
    /// Imitates Skype4COM in-process. Client.Start only sets IsRunning and prints a line; the real
    /// call launches the Skype client. Until then Attach reports apiAttachNotAvailable, and
    /// afterwards apiAttachSuccess. A successful Attach registers the object once and starts a
    /// background reader for each new Console.In. That reader turns every input line with a '|'
    /// into a received message (the sender is the text before the first bar) and posts it to each
    /// attached object's MessageStatus handlers.
    /// </summary>
    public enum TAttachmentStatus
    {
        apiAttachUnknown = -1,
        apiAttachSuccess = 0,
        apiAttachPendingAuthorization = 1,
        apiAttachRefused = 2,
        apiAttachNotAvailable = 3,
        apiAttachAvailable = 4
    }

    public enum TChatMessageStatus
    {
        cmsUnknown = -1,
        cmsSending = 0,
        cmsSent = 1,
        cmsReceived = 2,
        cmsRead = 3
    }

    public interface IChatMessage
    {
        TChatMessageStatus Status { get; }
        string FromDisplayName { get; }
        string Body { get; }
    }

    public delegate void _ISkypeEvents_MessageStatusEventHandler(IChatMessage pMessage, TChatMessageStatus Status);
    public delegate void _ISkypeEvents_AttachmentStatusEventHandler(TAttachmentStatus Status);

    class ChatMessage : IChatMessage
    {
        public TChatMessageStatus Status { get; set; }
        public string FromDisplayName { get; set; }
        public string Body { get; set; }
    }

    public class Client
    {
        public bool IsRunning { get; private set; }

        public void Start(bool Minimized, bool Nosplash)
        {
            IsRunning = true;
            Console.WriteLine("Skype: klient Skype uruchomiony");
        }
    }

    public class Skype
    {
        // One client for the whole process, as there is one Skype on a machine.
        private static readonly Client client = new Client();
        private static readonly List<Skype> attached = new List<Skype>();
        private static TextReader input;
        private SynchronizationContext context;

        public event _ISkypeEvents_MessageStatusEventHandler MessageStatus;
        public event _ISkypeEvents_AttachmentStatusEventHandler _ISkypeEvents_Event_AttachmentStatus;

        public Client Client
        {
            get { return client; }
        }

        public void Attach(int Protocol, bool Wait)
        {
            TAttachmentStatus status = TAttachmentStatus.apiAttachNotAvailable;
            if (client.IsRunning)
            {
                status = TAttachmentStatus.apiAttachSuccess;
                // Events reach the thread that attached, as with the real library.
                context = SynchronizationContext.Current ?? new SynchronizationContext();
                lock (attached)
                {
                    if (!attached.Contains(this))
                    {
                        attached.Add(this);
                    }
                    if (input != Console.In)
                    {
                        input = Console.In;
                        Thread reader = new Thread(read_messages);
                        reader.IsBackground = true;
                        reader.Start(input);
                    }
                }
            }
            if (_ISkypeEvents_Event_AttachmentStatus != null)
            {
                _ISkypeEvents_Event_AttachmentStatus(status);
            }
        }

        private static void read_messages(object reader)
        {
            string line;
            while ((line = ((TextReader)reader).ReadLine()) != null)
            {
                int bar = line.IndexOf('|');
                if (bar < 0)
                {
                    continue;
                }
                ChatMessage message = new ChatMessage();
                message.Status = TChatMessageStatus.cmsReceived;
                message.FromDisplayName = line.Substring(0, bar);
                message.Body = line.Substring(bar + 1);
                lock (attached)
                {
                    foreach (Skype skype in attached)
                    {
                        skype.context.Post(skype.raise_message, message);
                    }
                }
            }
        }

        private void raise_message(object message)
        {
            if (MessageStatus != null)
            {
                MessageStatus((IChatMessage)message, ((IChatMessage)message).Status);
            }
        }
    }

    public class SkypeClass : Skype
    {
    }
}
