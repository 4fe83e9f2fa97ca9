// Stand-in for the networked devices that RMBrowseTool finds and manages; the devices cannot be
// had here. It reads a device list (devices.csv beside this file, or the file given as the first
// argument) and answers, on each device's own address, the protocols the program speaks:
// YSDP discovery (UDP 54330), SCP text (TCP 49280) with the TFTP client side of an RM firmware
// update, the HTTP API (TCP 80) and FTP (TCP 21). Firmware is really received and checked: TFTP
// against the announced tsize, HTTP against Content-Length, FTP up to a clean end of the data
// connection (and a VXL1 program image by its type tag). Every exchange is logged to stdout.
// stubs/testnet.sh runs it inside the test network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RMDevices
{
    /// <summary>
    /// One row of the device list and the state its exchanges change.
    /// </summary>
    class Device
    {
        public IPAddress IP;
        public string[] Services;
        public string Maker, Model, Label, Version, Serial, Mac;
        public string PasswordHash = "";
        public bool Initialized;
        /// <summary>
        /// What the device reports once a firmware that arrived whole is applied:
        /// succeeded, failed or skipped. A firmware that did not arrive whole always fails.
        /// </summary>
        public string UpdateResult;
        public string RunMode = "normal";
        public List<NetworkStream> ScpSessions = new List<NetworkStream>();
        /// <summary>
        /// HTTP tokens: true once the token has been authenticated.
        /// </summary>
        public Dictionary<string, bool> Tokens = new Dictionary<string, bool>();
        public DateTime HttpUpdateStart = DateTime.MinValue;
        public string HttpUpdateResult = "";

        public bool Has(string service)
        {
            return Services.Contains(service);
        }
    }

    class Program
    {
        private const int YsdpPort = 54330;
        private const int ScpPort = 49280;
        private const int TftpPort = 69;
        private const int TftpBlockSize = 1024;
        private const int ReadTimeout = 30000;
        private const int ApplyTime = 2000;
        private const int HttpProcessingTime = 4000;
        private const string FtpUser = "ralleria";
        private const int VXL1TypePos = 1900511;
        private const string VXL1Type = "VXL1_PROG";

        private static List<Device> m_devices = new List<Device>();

        static void Main(string[] args)
        {
            string list = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../devices.csv");
            foreach (string line in File.ReadAllLines(list))
            {
                if (line.Trim() == "" || line.StartsWith("#"))
                {
                    continue;
                }
                // IP,Services,Maker,Model,Label,Version,Serial,MAC,Password,Initialized,UpdateResult
                string[] f = line.Split(',');
                Device dev = new Device();
                dev.IP = IPAddress.Parse(f[0]);
                dev.Services = f[1].Split(' ');
                dev.Maker = f[2];
                dev.Model = f[3];
                dev.Label = f[4];
                dev.Version = f[5];
                dev.Serial = f[6];
                dev.Mac = f[7];
                dev.PasswordHash = f[8] == "" ? "" : Md5(f[8]);
                dev.Initialized = f[9] == "1";
                dev.UpdateResult = f[10];
                m_devices.Add(dev);

                if (dev.Has("scp"))
                {
                    Listen(dev, ScpPort, Scp);
                }
                if (dev.Has("http"))
                {
                    Listen(dev, 80, Http);
                }
                if (dev.Has("ftp"))
                {
                    Listen(dev, 21, Ftp);
                }
                Log(dev, "up: " + dev.Model + " " + string.Join(" ", dev.Services));
            }

            UdpClient ysdp = new UdpClient(new IPEndPoint(IPAddress.Any, YsdpPort));
            while (true)
            {
                IPEndPoint from = null;
                byte[] data = ysdp.Receive(ref from);
                // A request: the YSDP header without the response bit.
                if (data.Length < 31 || Encoding.ASCII.GetString(data, 0, 4) != "YSDP" || (data[6] & 0x80) != 0)
                {
                    continue;
                }
                foreach (Device dev in m_devices.Where(d => d.Has("ysdp")))
                {
                    using (UdpClient udp = new UdpClient(new IPEndPoint(dev.IP, 0)))
                    {
                        byte[] response = YsdpResponse(dev);
                        udp.Send(response, response.Length, from);
                    }
                    Log(dev, "YSDP response to " + from);
                }
            }
        }

        private static void Log(Device dev, string text)
        {
            Console.WriteLine(string.Format("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, dev.IP, text));
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Accepts connections on the device's address, one thread per connection.
        /// </summary>
        private static void Listen(Device dev, int port, Action<Device, TcpClient> session)
        {
            TcpListener listener = new TcpListener(dev.IP, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread worker = new Thread(() =>
                    {
                        try
                        {
                            client.GetStream().ReadTimeout = ReadTimeout;
                            session(dev, client);
                        }
                        catch (Exception e)
                        {
                            Log(dev, port + ": " + e.Message);
                        }
                        finally
                        {
                            client.Close();
                        }
                    });
                    worker.IsBackground = true;
                    worker.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Write(NetworkStream ns, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            lock (ns)
            {
                ns.Write(data, 0, data.Length);
            }
        }

        #region YSDP

        private static byte[] YsdpResponse(Device dev)
        {
            List<byte> data = new List<byte>(Encoding.ASCII.GetBytes("YSDP"));
            data.Add(0);
            data.Add(0);
            data.Add(0x80);     // response, normal status
            data.Add(0x04);     // IPv4
            data.AddRange(dev.IP.GetAddressBytes());
            data.AddRange(new byte[12]);
            data.AddRange(dev.Mac.Split(':').Select(h => Convert.ToByte(h, 16)));
            AddName(data, "_ypa-scp");
            List<byte> names = new List<byte>();
            AddName(names, dev.Maker);
            AddName(names, dev.Model);
            AddName(names, dev.Label);
            data.Add((byte)(names.Count / 256));
            data.Add((byte)(names.Count % 256));
            data.AddRange(names);
            int length = data.Count - 6;
            data[4] = (byte)(length / 256);
            data[5] = (byte)(length % 256);
            return data.ToArray();
        }

        private static void AddName(List<byte> data, string name)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            data.Add((byte)bytes.Length);
            data.AddRange(bytes);
        }

        #endregion

        #region SCP and TFTP

        private static void Scp(Device dev, TcpClient client)
        {
            NetworkStream ns = client.GetStream();
            // A firmware update polls with a quiet connection, so this one waits longer.
            ns.ReadTimeout = 5 * ReadTimeout;
            lock (dev)
            {
                dev.ScpSessions.Add(ns);
            }
            try
            {
                StreamReader reader = new StreamReader(ns, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(' ');
                    string info = words[0] == "devinfo" && words.Length == 2 ? DevInfo(dev, words[1]) : null;
                    string reply = "ERROR unknown command";
                    if (line == "scpmode encoding utf8")
                    {
                        reply = "OK " + line;
                    }
                    else if (info != null)
                    {
                        reply = string.Format("OK {0} \"{1}\"", line, info);
                    }
                    else if (words[0] == "identify" && words.Length == 2)
                    {
                        Log(dev, "IDENTIFY (SCP) " + words[1] + " s");
                        reply = "OK " + line;
                    }
                    else if (line == "devstatus runmode")
                    {
                        reply = string.Format("OK devstatus runmode \"{0}\"", dev.RunMode);
                    }
                    else if (line.StartsWith("event RM:FirmwareUpdate ") && dev.Model.StartsWith("RM"))
                    {
                        Match m = Regex.Match(line, "\"tftp://([^/]+)/(.+)\"");
                        if (m.Success && dev.RunMode == "normal")
                        {
                            dev.RunMode = "update";
                            Write(ns, "OK " + line + "\n");
                            // The start notice follows the reply as a line of its own.
                            Thread.Sleep(300);
                            Write(ns, "NOTIFY event RM:FirmwareUpdateStarted\n");
                            string host = m.Groups[1].Value;
                            string path = m.Groups[2].Value;
                            Thread tftp = new Thread(() => TftpUpdate(dev, host, path));
                            tftp.IsBackground = true;
                            tftp.Start();
                            continue;
                        }
                        reply = "ERROR " + line;
                    }
                    Log(dev, "SCP < " + line + " > " + reply);
                    Write(ns, reply + "\n");
                }
            }
            finally
            {
                lock (dev)
                {
                    dev.ScpSessions.Remove(ns);
                }
            }
        }

        private static string DevInfo(Device dev, string name)
        {
            switch (name)
            {
                case "deviceid": return "ID-" + dev.Serial;
                case "devicename": return dev.Label;
                case "version": return dev.Version;
                case "serialno": return dev.Serial;
                case "productname": return dev.Model;
                case "manufacturer": return dev.Maker;
            }
            return null;
        }

        /// <summary>
        /// The device side of an RM update: a read request to the PC's port 69, then the blocks of
        /// the file, each acknowledged, until a short block. The size must equal the announced tsize.
        /// RM-WAP ends there; other RM models apply it and send the finished notice to each SCP session.
        /// </summary>
        private static void TftpUpdate(Device dev, string host, string path)
        {
            long received = -1;
            long tsize = -2;
            try
            {
                using (UdpClient udp = new UdpClient(new IPEndPoint(dev.IP, 0)))
                {
                    udp.Client.ReceiveTimeout = ReadTimeout;
                    List<byte> rrq = new List<byte> { 0, 1 };
                    foreach (string field in new[] { path, "octet", "blksize", TftpBlockSize.ToString(), "tsize", "0", "timeout", "6" })
                    {
                        rrq.AddRange(Encoding.ASCII.GetBytes(field));
                        rrq.Add(0);
                    }
                    udp.Send(rrq.ToArray(), rrq.Count, new IPEndPoint(IPAddress.Parse(host), TftpPort));
                    Log(dev, "TFTP RRQ " + path + " to " + host);

                    IPEndPoint server = null;
                    byte[] packet = udp.Receive(ref server);
                    // A TFTP server that ignores the requested options may answer the read request
                    // with the first DATA block straight away, which TFTP option negotiation
                    // allows and a full client accepts as the start of the file; here anything
                    // other than an option acknowledgement, an ERROR packet included, throws, so
                    // received stays -1 and the update counts as incomplete.
                    if (packet[1] != 6)
                    {
                        throw new IOException("no option acknowledgement");
                    }
                    string[] options = Encoding.ASCII.GetString(packet, 2, packet.Length - 2).TrimEnd('\0').Split('\0');
                    int blockSize = 512;
                    for (int i = 0; i + 1 < options.Length; i += 2)
                    {
                        if (options[i] == "tsize") tsize = long.Parse(options[i + 1]);
                        if (options[i] == "blksize") blockSize = int.Parse(options[i + 1]);
                    }
                    udp.Send(new byte[] { 0, 4, 0, 0 }, 4, server);

                    MemoryStream file = new MemoryStream();
                    int expected = 1;
                    while (true)
                    {
                        IPEndPoint from = null;
                        packet = udp.Receive(ref from);
                        if (!from.Equals(server) || packet.Length < 4 || packet[1] != 3)
                        {
                            continue;
                        }
                        int block = packet[2] * 256 + packet[3];
                        if (block == expected % 65536)
                        {
                            file.Write(packet, 4, packet.Length - 4);
                            expected++;
                        }
                        udp.Send(new byte[] { 0, 4, packet[2], packet[3] }, 4, server);
                        if (block == (expected - 1) % 65536 && packet.Length - 4 < blockSize)
                        {
                            break;
                        }
                    }
                    received = file.Length;
                }
            }
            catch (Exception e)
            {
                Log(dev, "TFTP " + e.Message);
            }
            bool whole = received == tsize;
            Log(dev, string.Format("TFTP received {0} of {1} bytes: {2}", received, tsize, whole ? "whole" : "incomplete"));
            if (dev.Model.StartsWith("RM-WAP"))
            {
                dev.RunMode = "normal";
                return;
            }
            Thread.Sleep(ApplyTime);
            string result = whole ? dev.UpdateResult : "failed";
            dev.RunMode = "normal";
            lock (dev)
            {
                foreach (NetworkStream ns in dev.ScpSessions)
                {
                    try
                    {
                        Write(ns, "NOTIFY event RM:FirmwareUpdateFinished \"" + result + "\"\n");
                    }
                    catch
                    {
                    }
                }
            }
            Log(dev, "NOTIFY event RM:FirmwareUpdateFinished \"" + result + "\"");
        }

        #endregion

        #region HTTP

        private static void Http(Device dev, TcpClient client)
        {
            NetworkStream ns = client.GetStream();
            while (true)
            {
                // Header up to the blank line.
                List<byte> head = new List<byte>();
                while (head.Count < 4 || Encoding.ASCII.GetString(head.Skip(head.Count - 4).ToArray()) != "\r\n\r\n")
                {
                    int b = ns.ReadByte();
                    if (b < 0)
                    {
                        return;
                    }
                    head.Add((byte)b);
                }
                string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string[] request = lines[0].Split(' ');
                Dictionary<string, string> headers = new Dictionary<string, string>();
                foreach (string line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    headers[line.Substring(0, colon).Trim().ToLower()] = line.Substring(colon + 1).Trim();
                }
                // Only a body announced by Content-Length is read. HTTP/1.1 also lets a client
                // send a chunked body with Transfer-Encoding, which a real server would read; here
                // such a body counts as empty, and its bytes are then read as the header of the
                // next request.
                long length = headers.ContainsKey("content-length") ? long.Parse(headers["content-length"]) : 0;
                MemoryStream body = new MemoryStream();
                byte[] buffer = new byte[65536];
                while (body.Length < length)
                {
                    int n = ns.Read(buffer, 0, (int)Math.Min(buffer.Length, length - body.Length));
                    if (n <= 0)
                    {
                        break;
                    }
                    body.Write(buffer, 0, n);
                }
                string token = headers.ContainsKey("authorization") ? Regex.Replace(headers["authorization"], "^bearer ", "", RegexOptions.IgnoreCase) : "";
                string path = Regex.Replace(request[1], "^http://[^/]+", "").Split('?')[0];

                string status = "200 OK";
                string json = Api(dev, request[0], path, token, body, length, ref status);
                Log(dev, string.Format("HTTP {0} {1} ({2} bytes) > {3} {4}", request[0], path, body.Length, status, json));
                byte[] data = Encoding.UTF8.GetBytes(json);
                Write(ns, string.Format("HTTP/1.1 {0}\r\nContent-Type: application/json\r\nContent-Length: {1}\r\n\r\n{2}", status, data.Length, json));
            }
        }

        private static string Api(Device dev, string method, string path, string token, MemoryStream body, long length, ref string status)
        {
            string text = Encoding.UTF8.GetString(body.ToArray());
            bool known, authenticated;
            lock (dev)
            {
                known = dev.Tokens.ContainsKey(token);
                authenticated = known && dev.Tokens[token];
            }

            if (method == "GET" && path == "/api/v0/auth/status")
            {
                return "{\"is-initialized\": " + (dev.Initialized ? 1 : 0) + "}";
            }
            if (method == "GET" && path == "/api/v0/auth/token")
            {
                return "{\"access-token\": \"" + NewToken(dev, false) + "\"}";
            }
            if (method == "POST" && path == "/api/v0/auth/validate" && known)
            {
                // The first password of an uninitialized device.
                Match m = Regex.Match(text, "\"admin\"\\s*:\\s*\"([0-9a-f]{32})\"");
                if (dev.Initialized || !m.Success)
                {
                    status = "409 Conflict";
                    return "{\"request\": \"rejected\"}";
                }
                dev.PasswordHash = m.Groups[1].Value;
                dev.Initialized = true;
                return "{\"request\": \"accepted\"}";
            }
            if (method == "POST" && path == "/api/v0/auth/authenticate" && known)
            {
                Match m = Regex.Match(text, "\"password\"\\s*:\\s*\"([0-9a-f]{32})\"");
                if (!dev.Initialized || !m.Success || m.Groups[1].Value != dev.PasswordHash)
                {
                    status = "401 Unauthorized";
                    return "{\"error\": \"access denied\"}";
                }
                return "{\"access-token\": \"" + NewToken(dev, true) + "\"}";
            }
            if (method == "POST" && path == "/api/v0/auth/token/invalidate")
            {
                lock (dev)
                {
                    dev.Tokens.Remove(token);
                }
                status = "204 No Content";
                return "";
            }
            if (!authenticated)
            {
                status = "401 Unauthorized";
                return "{\"error\": \"not authenticated\"}";
            }
            if (method == "GET" && path == "/api/v0/settings/self")
            {
                string mac = string.Join(", ", dev.Mac.ToLower().Split(':').Select(h => "\"" + h + "\""));
                return "{\"system\": {\"model-name\": \"" + dev.Model + "\", \"host-name\": \"" + dev.Label +
                    "\", \"serial-number\": \"" + dev.Serial + "\", \"firmware-version\": \"" + dev.Version +
                    "\", \"ip\": [{\"mac-address\": [" + mac + "], \"subnet-mask\": \"255.255.255.0\"}]}, " +
                    "\"net\": {\"unit-id\": \"ID-" + dev.Serial + "\"}}";
            }
            if (method == "GET" && path == "/api/v0/identification/self")
            {
                Log(dev, "IDENTIFY (HTTP)");
                return "{}";
            }
            if (method == "POST" && Regex.IsMatch(path, "^/api/v0/system/update/[^/]+/bundle$"))
            {
                bool whole = length > 0 && body.Length == length;
                Log(dev, string.Format("HTTP update received {0} of {1} bytes: {2}", body.Length, length, whole ? "whole" : "incomplete"));
                dev.HttpUpdateResult = whole ? dev.UpdateResult : "failed";
                dev.HttpUpdateStart = DateTime.Now;
                return "{\"request\": \"accepted\"}";
            }
            if (method == "GET" && path == "/api/v0/system/update")
            {
                double elapsed = (DateTime.Now - dev.HttpUpdateStart).TotalMilliseconds;
                if (elapsed < HttpProcessingTime)
                {
                    return "{\"update-status\": \"processing\", \"update-progress\": " + (int)(elapsed * 100 / HttpProcessingTime) + "}";
                }
                int completed = dev.HttpUpdateResult == "succeeded" || dev.HttpUpdateResult == "skipped" ? 1 : 0;
                int reboot = dev.HttpUpdateResult == "succeeded" ? 1 : 0;
                return "{\"update-status\": \"no action\", \"last-results\": {\"is-completed\": " + completed + ", \"is-reboot\": " + reboot + "}}";
            }
            status = "404 Not Found";
            return "{}";
        }

        private static string NewToken(Device dev, bool authenticated)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (dev)
            {
                dev.Tokens[token] = authenticated;
            }
            return token;
        }

        #endregion

        #region FTP

        /// <summary>
        /// The files each model takes, and the SITE command that applies them.
        /// </summary>
        private static string[] FtpFiles(Device dev)
        {
            if (dev.Model.StartsWith("VXL1")) return new[] { "VXL1_PROG.BIN", "VXL1_DANTE.dnt", "apply prog" };
            if (dev.Model == "VXC2P") return new[] { "vxc2p.bundle", "apply bundle" };
            if (dev.Model == "CTL-BN1") return new[] { "ctl-bn1.bundle", "apply bundle" };
            return new string[0];
        }

        private static void Ftp(Device dev, TcpClient client)
        {
            NetworkStream ns = client.GetStream();
            StreamReader reader = new StreamReader(ns, Encoding.ASCII);
            string user = null;
            bool loggedIn = false;
            TcpListener passive = null;
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            string[] allowed = FtpFiles(dev);
            Write(ns, "220 " + dev.Model + " FTP ready\r\n");
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int space = line.IndexOf(' ');
                    string command = (space < 0 ? line : line.Substring(0, space)).ToUpper();
                    string arg = space < 0 ? "" : line.Substring(space + 1);
                    string reply;
                    if (command == "USER")
                    {
                        user = arg;
                        reply = "331 Password required";
                    }
                    else if (command == "PASS")
                    {
                        loggedIn = user == FtpUser;
                        reply = loggedIn ? "230 Logged in" : "530 Login incorrect";
                    }
                    else if (!loggedIn)
                    {
                        reply = "530 Not logged in";
                    }
                    else if (command == "TYPE")
                    {
                        reply = "200 Type set to " + arg;
                    }
                    else if (command == "PASV")
                    {
                        passive?.Stop();
                        passive = new TcpListener(dev.IP, 0);
                        passive.Start();
                        int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                        reply = string.Format("227 Entering Passive Mode ({0},{1},{2})", string.Join(",", dev.IP.GetAddressBytes()), port / 256, port % 256);
                    }
                    else if (command == "STOR" && passive == null)
                    {
                        reply = "425 Use PASV first";
                    }
                    else if (command == "STOR" && !allowed.Take(allowed.Length - 1).Contains(arg))
                    {
                        reply = "553 File name not allowed";
                    }
                    else if (command == "STOR")
                    {
                        Write(ns, "150 Opening data connection for " + arg + "\r\n");
                        reply = Receive(dev, passive, arg, files);
                        passive.Stop();
                        passive = null;
                    }
                    else if (command == "SITE" && arg == allowed.LastOrDefault())
                    {
                        reply = Apply(dev, allowed, files);
                    }
                    else if (command == "QUIT")
                    {
                        Write(ns, "221 Bye\r\n");
                        return;
                    }
                    else
                    {
                        reply = "502 Command not implemented";
                    }
                    Log(dev, "FTP < " + (command == "PASS" ? "PASS ****" : line) + " > " + reply);
                    Write(ns, reply + "\r\n");
                }
            }
            finally
            {
                passive?.Stop();
            }
        }

        /// <summary>
        /// Reads the data connection to its end. Only a clean end counts as a whole file.
        /// </summary>
        private static string Receive(Device dev, TcpListener passive, string name, Dictionary<string, byte[]> files)
        {
            var accept = passive.AcceptTcpClientAsync();
            if (!accept.Wait(ReadTimeout))
            {
                return "425 No data connection";
            }
            using (TcpClient data = accept.Result)
            {
                MemoryStream file = new MemoryStream();
                try
                {
                    NetworkStream ds = data.GetStream();
                    ds.ReadTimeout = ReadTimeout;
                    ds.CopyTo(file);
                }
                catch (Exception e)
                {
                    Log(dev, "FTP data " + e.Message);
                    return "426 Transfer aborted";
                }
                files[name] = file.ToArray();
                Log(dev, string.Format("FTP received {0}: {1} bytes", name, file.Length));
                return file.Length > 0 ? "226 Transfer complete" : "451 Empty file";
            }
        }

        private static string Apply(Device dev, string[] allowed, Dictionary<string, byte[]> files)
        {
            byte[] main;
            if (!files.TryGetValue(allowed[0], out main))
            {
                return "550 No firmware received";
            }
            if (dev.Model.StartsWith("VXL1") &&
                (main.Length < VXL1TypePos + VXL1Type.Length || Encoding.ASCII.GetString(main, VXL1TypePos, VXL1Type.Length) != VXL1Type))
            {
                return "550 Not a VXL1 program image";
            }
            Log(dev, "apply " + string.Join(", ", files.Select(f => f.Key + " (" + f.Value.Length + " bytes)")) + ": " + dev.UpdateResult);
            return dev.UpdateResult == "failed" ? "550 Update failed" : "200 Applying firmware";
        }

        #endregion
    }
}
