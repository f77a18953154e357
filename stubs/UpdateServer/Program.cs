// Stand-in for the update server, which can't be had. It listens on 127.0.0.1 (port 8088, or the
// first argument), answers ScreenCopy's signed version query from update.json beside it and
// serves the zip that update.json names. A client reaches it as its HTTP proxy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UpdateServer
{
    class Program
    {
        static string s_folder = AppDomain.CurrentDomain.BaseDirectory;
        static JObject s_settings;
        static int s_port;

        static void Main(string[] args)
        {
            s_port = args.Length > 0 ? int.Parse(args[0]) : 8088;
            s_settings = JObject.Parse(File.ReadAllText(Path.Combine(s_folder, "update.json")));
            TcpListener listener = new TcpListener(IPAddress.Loopback, s_port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + s_port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        client.ReceiveTimeout = 5000;
                        Serve(client.GetStream());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one request and writes its answer; the connection is then closed.
        /// </summary>
        static void Serve(NetworkStream _stream)
        {
            string head = "";
            while (!head.EndsWith("\r\n\r\n"))
            {
                int b = _stream.ReadByte();
                if (b < 0)
                {
                    return;
                }
                head += (char)b;
            }

            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            // A proxy request names the whole URL, a direct one only its path.
            string path = Uri.UnescapeDataString(new Uri(new Uri("http://127.0.0.1/"), requestLine[1]).AbsolutePath);
            Console.WriteLine(requestLine[0] + " " + path);

            if (requestLine[0] == "POST" && path.StartsWith("/api/checkcfg/"))
            {
                string value;
                if (headers.TryGetValue("Expect", out value) && value.ToLower() == "100-continue")
                {
                    Write(_stream, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                byte[] body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                for (int read = 0; read < body.Length;)
                {
                    int n = _stream.Read(body, read, body.Length - read);
                    if (n <= 0)
                    {
                        return;
                    }
                    read += n;
                }
                string answer = JsonConvert.SerializeObject(CheckCfg(headers, Encoding.UTF8.GetString(body)));
                Respond(_stream, "200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer));
                return;
            }

            string zip = (string)s_settings["File"];
            string zipPath = Path.Combine(s_folder, zip);
            if (requestLine[0] == "GET" && path == "/files/" + zip && File.Exists(zipPath))
            {
                Respond(_stream, "200 OK", "application/zip", File.ReadAllBytes(zipPath));
                return;
            }

            Respond(_stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }

        /// <summary>
        /// The sign is built as the client builds it: SHA1 of the AppID, the app key, the body
        /// without its outer braces and the timestamp, in lower-case hex.
        /// </summary>
        static object CheckCfg(Dictionary<string, string> _headers, string _body)
        {
            string appId, timestamp, sign;
            _headers.TryGetValue("AppID", out appId);
            _headers.TryGetValue("timestamp", out timestamp);
            _headers.TryGetValue("sign", out sign);
            string inner = _body.Trim();
            inner = inner.Length >= 2 ? inner.Substring(1, inner.Length - 2) : inner;
            string content = "AppID" + appId + "AppKey" + (string)s_settings["AppKey"] + "Body{" + inner + "}TimeStamp" + timestamp;
            string expected;
            using (SHA1 sha1 = SHA1.Create())
            {
                expected = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLower();
            }
            if (sign != expected)
            {
                return new { Code = 1001, Message = "Sign error.", Data = (object)null };
            }

            string latest = (string)s_settings["Version"];
            Version current;
            if (!Version.TryParse((string)JObject.Parse(_body)["keywords"], out current))
            {
                return new { Code = 1003, Message = "Bad keywords.", Data = (object)null };
            }
            if (current >= new Version(latest))
            {
                return new { Code = 1002, Message = "No newer version.", Data = (object)null };
            }

            return new
            {
                Code = 0,
                Message = "OK",
                Data = new
                {
                    Description = (string)s_settings["Description"],
                    FileUrl = "http://127.0.0.1:" + s_port + "/files/" + (string)s_settings["File"],
                    KeyWords = latest
                }
            };
        }

        static void Respond(NetworkStream _stream, string _status, string _type, byte[] _content)
        {
            Write(_stream, "HTTP/1.1 " + _status + "\r\nContent-Type: " + _type + "\r\nContent-Length: " + _content.Length + "\r\nConnection: close\r\n\r\n");
            _stream.Write(_content, 0, _content.Length);
        }

        static void Write(NetworkStream _stream, string _text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(_text);
            _stream.Write(bytes, 0, bytes.Length);
        }
    }
}
