// Stand-in for OpenPop (not served): the POP3 mailbox is the folder "mail/<host>/<user>" in the
// current directory; its .eml files, in name order, are the messages, parsed with MimeKit.
using System;
using System.IO;
using System.Linq;
using MimeKit;

namespace OpenPop.Pop3
{
    public class Pop3Client
    {
        private string hostDir;
        private string[] files;

        /// <summary>
        /// The port and useSsl are ignored; connecting only checks that the host folder exists,
        /// with no network use.
        /// </summary>
        public void Connect(string hostname, int port, bool useSsl)
        {
            this.hostDir = Path.Combine("mail", hostname);
            if (!Directory.Exists(this.hostDir))
                throw new Exception($"Cannot connect to {hostname}:{port}.");
        }

        public void Authenticate(string username, string password)
        {
            var userDir = Path.Combine(this.hostDir, username);
            if (!Directory.Exists(userDir))
                throw new Exception($"Authentication of {username} failed.");
            this.files = Directory.GetFiles(userDir, "*.eml").OrderBy(it => it, StringComparer.Ordinal).ToArray();
        }

        public int GetMessageCount()
        {
            return this.files.Length;
        }

        public string GetMessageUid(int messageNumber)
        {
            // The UID is the .eml file name, not one assigned by a POP3 server.
            return Path.GetFileName(this.files[messageNumber - 1]);
        }

        public OpenPop.Mime.Message GetMessage(int messageNumber)
        {
            return new OpenPop.Mime.Message(MimeMessage.Load(this.files[messageNumber - 1]));
        }

        public void Disconnect()
        {
            this.files = null;
        }
    }
}

namespace OpenPop.Mime
{
    public class Message
    {
        private readonly MimeMessage message;

        public Message(MimeMessage message)
        {
            this.message = message;
            this.Headers = new MessageHeader() { From = new RfcMailAddress() { Address = message.From.Mailboxes.FirstOrDefault()?.Address } };
        }

        public MessageHeader Headers { get; }

        public MessagePart FindFirstPlainTextVersion()
        {
            return this.find(it => it.IsPlain);
        }

        public MessagePart FindFirstHtmlVersion()
        {
            return this.find(it => it.IsHtml);
        }

        private MessagePart find(Func<TextPart, bool> kind)
        {
            var part = this.message.BodyParts.OfType<TextPart>().FirstOrDefault(kind);
            return part == null ? null : new MessagePart(part);
        }
    }

    public class MessageHeader
    {
        public RfcMailAddress From { get; set; }
    }

    public class RfcMailAddress
    {
        public string Address { get; set; }
    }

    public class MessagePart
    {
        private readonly TextPart part;

        public MessagePart(TextPart part)
        {
            this.part = part;
        }

        public string GetBodyAsText()
        {
            return this.part.Text;
        }
    }
}
