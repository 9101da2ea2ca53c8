// Stand-in for the fiscal electronic signature device (ΕΑΦΔΣΣ, "ESD") on TCP <address>:80,
// and a small working replacement of the tax authority's (ΑΑΔΕ) upload server on
// http://127.0.0.1:<port>/. The device is no device: it keeps its counters, closures (Z)
// and clock while it runs and signs each block with HMAC-SHA1 under a key of its own.
// The upload server decrypts each s file it is sent (AES-256-CBC, zero padding, the IV sent)
// with the key it was started with, stores it in its folder and answers by the Z rule.
//   EsdAadeStub esd [address]                  (127.0.0.1 by default)
//   EsdAadeStub aade <port> <AES key, 64 hex digits> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EsdAadeStub
{
    public class EsdStub
    {
        class Closure { public long Total, Daily, Number; public DateTime Time; public string CSig, DSig; }

        readonly object gate = new object();
        readonly HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes("esd-stand-in-key"));
        readonly List<Closure> closures = new List<Closure>();
        readonly List<string> daySigs = new List<string>(), dayESigs = new List<string>();
        TimeSpan clockOffset = TimeSpan.Zero;
        long total, daily;
        readonly TcpListener listener;
        public readonly string Serial;
        public string Header = "";

        public EsdStub(string address)
        {
            Serial = "ESD" + IPAddress.Parse(address).GetAddressBytes()[3].ToString("00000000");
            listener = new TcpListener(IPAddress.Parse(address), 80);
            closures.Add(new Closure { Time = DateTime.Now, CSig = Sign(new byte[0]), DSig = Sign(new byte[0]) });
        }

        public DateTime Clock { get { return DateTime.Now + clockOffset; } }

        public EsdStub Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            return this;
        }

        public void Stop() { listener.Stop(); }

        string Sign(byte[] data)
        {
            lock (hmac) return string.Concat(hmac.ComputeHash(data).Select(b => b.ToString("X2")));
        }

        // One connection: a command ends at ETX, or where the data pauses; one reply each.
        void Serve(TcpClient client)
        {
            using (client)
            {
                Socket s = client.Client;
                var pending = new List<byte>();
                var block = new List<byte>();
                int blockKind = -1;
                byte[] buf = new byte[4096];
                try
                {
                    while (true)
                    {
                        if (pending.Count > 0 && !s.Poll(150000, SelectMode.SelectRead))
                        {
                            Reply(s, Execute(pending.ToArray(), block, ref blockKind));
                            pending.Clear();
                            continue;
                        }
                        int n = s.Receive(buf);
                        if (n == 0) return;
                        for (int i = 0; i < n; i++)
                        {
                            if (buf[i] != 3) { pending.Add(buf[i]); continue; }
                            Reply(s, Execute(pending.ToArray(), block, ref blockKind));
                            pending.Clear();
                        }
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        void Reply(Socket s, string text) { s.Send(Encoding.ASCII.GetBytes(text)); }

        string Status(int error, bool blockOpen)
        {
            return string.Format("{0:X2}/{1:X2}/{2:X2}", error, 0x50, blockOpen ? 0x04 : 0x00);
        }

        string Execute(byte[] message, List<byte> block, ref int blockKind)
        {
            string cmd = Encoding.ASCII.GetString(message);
            lock (gate)
            {
                string ok = Status(0, blockKind >= 0);
                if (cmd.StartsWith("@/"))
                {
                    if (blockKind < 0) return Status(0x11, false);
                    block.AddRange(message.Skip(2));
                    return ok;
                }
                if (cmd == "?") return ok;
                if (cmd == "a") return ok + "/" + Serial;
                if (cmd == "t") return ok + "/" + Clock.ToString("ddMMyy/HHmmss");
                if (cmd.StartsWith("T/"))
                {
                    string[] p = cmd.Split('/');
                    DateTime to;
                    if (p.Length < 3 || !DateTime.TryParseExact(p[1] + p[2], "ddMMyyHHmmss", null, System.Globalization.DateTimeStyles.None, out to))
                        return Status(0x0C, blockKind >= 0);
                    clockOffset = to - DateTime.Now;
                    return ok;
                }
                if (cmd == "Z" || cmd == "Z/") return ok + "/" + LastZ + "/" + total + "/" + daily;
                if (cmd.StartsWith("R/"))
                {
                    long n;
                    if (!long.TryParse(cmd.Split('/')[1], out n) || n > LastZ) return Status(0x15, blockKind >= 0);
                    Closure c = closures[(int)(n == 0 ? LastZ : n)];
                    return string.Join("/", ok, c.Total, c.Daily, c.Time.ToString("ddMMyy/HHmmss"), c.CSig, c.DSig, Serial, c.Number);
                }
                if (cmd == "{/0" || cmd == "{/1" || cmd == "{/2")
                {
                    if (blockKind >= 0) return Status(0x10, true);
                    blockKind = cmd[2] - '0';
                    block.Clear();
                    return Status(0, true);
                }
                if (cmd == "}")
                {
                    if (blockKind < 0) return Status(0x11, false);
                    string sig = Sign(block.ToArray());
                    if (blockKind == 0) { total++; daily++; }
                    (blockKind == 2 ? dayESigs : daySigs).Add(sig);
                    blockKind = -1;
                    return string.Join("/", Status(0, false), total, daily, Clock.ToString("ddMMyy/HHmmss"), sig, Serial, LastZ + 1);
                }
                if (cmd == "x/2///" || cmd == "x/2////")
                {
                    if (blockKind >= 0) return Status(0x10, true);
                    closures.Add(new Closure
                    {
                        Total = total, Daily = daily, Number = LastZ + 1, Time = Clock,
                        CSig = Sign(Encoding.ASCII.GetBytes(string.Concat(daySigs))),
                        DSig = Sign(Encoding.ASCII.GetBytes(string.Concat(dayESigs)))
                    });
                    daily = 0;
                    daySigs.Clear();
                    dayESigs.Clear();
                    return ok;
                }
                if (cmd == "^") { blockKind = -1; block.Clear(); return Status(0, false); }
                if (cmd.StartsWith("H/")) { Header = Encoding.GetEncoding("ISO-8859-7").GetString(message, 2, message.Length - 2); return ok; }
                return Status(0x06, blockKind >= 0);
            }
        }

        long LastZ { get { return closures.Count - 1; } }
    }

    public class AadeStub
    {
        readonly HttpListener listener = new HttpListener();
        readonly byte[] key;
        readonly Dictionary<string, int> lastZ = new Dictionary<string, int>();
        public readonly string Folder;

        public AadeStub(int port, string aesKeyHex, string folder)
        {
            key = Hex(aesKeyHex);
            Folder = folder;
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public AadeStub Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try { while (true) Answer(listener.GetContext()); }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return this;
        }

        public void Stop() { listener.Close(); }

        static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        void Answer(HttpListenerContext ctx)
        {
            string answer;
            try { answer = Take(ctx.Request); }
            catch (Exception) { answer = "ERR;5"; }
            byte[] body = Encoding.ASCII.GetBytes(answer);
            ctx.Response.Headers["Date"] = DateTime.UtcNow.ToString("r");
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        // The multipart body: a field IV, then a file S_TXT_FILE, each after "\r\n--" + boundary.
        string Take(HttpListenerRequest request)
        {
            Encoding latin = Encoding.GetEncoding(28591);
            string boundary = "\r\n--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim();
            string body;
            using (var ms = new MemoryStream()) { request.InputStream.CopyTo(ms); body = latin.GetString(ms.ToArray()); }
            string iv = null, fileName = null;
            byte[] encrypted = null;
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.RemoveEmptyEntries))
            {
                int headEnd = part.IndexOf("\r\n\r\n");
                if (headEnd < 0) continue;
                string head = part.Substring(0, headEnd), content = part.Substring(headEnd + 4);
                if (head.Contains("name=\"IV\"")) iv = content.Trim();
                if (head.Contains("name=\"S_TXT_FILE\""))
                {
                    fileName = head.Split(new[] { "filename=\"" }, StringSplitOptions.None)[1].Split('"')[0];
                    fileName = fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                    encrypted = latin.GetBytes(content);
                }
            }
            if (iv == null || fileName == null || fileName.Length < 31) return "ERR;1";

            var aes = new AesManaged { KeySize = 256, Key = key, IV = Hex(iv), Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            byte[] plain = aes.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
            int length = plain.Length;
            while (length > 0 && plain[length - 1] == 0) length--;

            string serial = fileName.Substring(0, 11);
            int z = int.Parse(fileName.Substring(21, 4));
            lock (lastZ)
            {
                int last;
                lastZ.TryGetValue(serial, out last);
                if (z <= last) return "ERR;3;" + z;
                if (z > last + 1) return "ERR;4;" + last;
                File.WriteAllBytes(Path.Combine(Folder, fileName), plain.Take(length).ToArray());
                if (fileName.EndsWith("_s.txt")) lastZ[serial] = z;
                return "OK";
            }
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "esd")
            {
                var esd = new EsdStub(args.Length > 1 ? args[1] : "127.0.0.1").Start();
                Console.WriteLine("ESD stand-in " + esd.Serial + " on " + (args.Length > 1 ? args[1] : "127.0.0.1") + ":80");
            }
            else if (args.Length == 4 && args[0] == "aade")
            {
                new AadeStub(int.Parse(args[1]), args[2], args[3]).Start();
                Console.WriteLine("AADE stand-in on http://127.0.0.1:" + args[1] + "/");
            }
            else
            {
                Console.WriteLine("usage: EsdAadeStub esd [address] | EsdAadeStub aade <port> <AES key> <folder>");
                return;
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
