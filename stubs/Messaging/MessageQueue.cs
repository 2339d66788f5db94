// Stand-in for MSMQ's System.Messaging, which is Windows-only: each message sent lands as
// one file, in send order, in a folder for its queue path under the temp folder.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Messaging
{
    public class MessageQueue
    {
        private static long _sequence;
        private readonly string _folder;

        public MessageQueue(string path)
        {
            var name = new string(path.Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_').ToArray());
            _folder = Path.Combine(Path.GetTempPath(), "msmq", name);
            Directory.CreateDirectory(_folder);
        }

        public XmlMessageFormatter Formatter { get; set; }

        public void Send(object obj)
        {
            var file = Path.Combine(_folder, $"{DateTime.UtcNow.Ticks:D19}-{Interlocked.Increment(ref _sequence):D9}.xml");
            using (var stream = File.Create(file + ".tmp"))
            {
                Formatter.Write(stream, obj);
            }
            File.Move(file + ".tmp", file);
        }
    }
}
