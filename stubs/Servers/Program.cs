// Stand-in for the servers that this code talks to and that are not part of it, on one loopback
// port: the update server (the launcher's manifest and files), the cloud services (booking info,
// burst upload, manifest, belt data, licence check, save biometrics) and the local
// class-notification server.
// Usage: Servers.exe <port> <software folder> <data folder> <notification user> <notification password>
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Servers
{
    class Program
    {
        private static string _softwareFolder;
        private static string _dataFolder;
        private static string _credentials;

        static void Main(string[] args)
        {
            _softwareFolder = Path.GetFullPath(args[1]);
            _dataFolder = Path.GetFullPath(args[2]);
            _credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(args[3] + ":" + args[4]));
            TcpListener listener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[0]));
            listener.Start();
            Console.WriteLine("Listening: " + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one request (a proxy's absolute URL or a plain path) and writes its answer.
        /// </summary>
        private static void Answer(NetworkStream stream)
        {
            string[] requestLine = ReadLine(stream).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            }
            byte[] body = new byte[headers.ContainsKey("Content-Length") ? Convert.ToInt32(headers["Content-Length"]) : 0];
            for (int read = 0; read < body.Length;)
            {
                read += stream.Read(body, read, body.Length - read);
            }
            string method = requestLine[0];
            Uri uri = new Uri(new Uri("http://" + (headers.ContainsKey("Host") ? headers["Host"] : "localhost") + "/"), requestLine[1]);
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            string authorization = headers.ContainsKey("Authorization") ? headers["Authorization"] : "";
            bool authorized = authorization == "Basic " + _credentials;
            string stored = _dataFolder + "/" + path.Trim('/') + (uri.Query.Length > 1 ? "/" + Uri.UnescapeDataString(uri.Query.Substring(1)) : "") + ".json";
            Console.WriteLine(method + " " + uri);

            if (path == "/download/manifest_alpha.php" && method == "GET")
            {
                Send(stream, "200 OK", Encoding.UTF8.GetBytes(Manifest("http://" + uri.Authority + "/files")));
            }
            else if (path.StartsWith("/files/") && File.Exists(_softwareFolder + path.Substring(6)))
            {
                byte[] file = File.ReadAllBytes(_softwareFolder + path.Substring(6));
                int start = headers.ContainsKey("Range") ? Convert.ToInt32(headers["Range"].Replace("bytes=", "").Split('-')[0]) : 0;
                Send(stream, start > 0 ? "206 Partial Content" : "200 OK", file.Skip(start).ToArray());
            }
            else if (path.StartsWith("/software/"))
            {
                if (!authorized)
                {
                    Send(stream, "401 Unauthorized", new byte[0]);
                    return;
                }
                if (method == "POST")
                {
                    string classEvent = Encoding.UTF8.GetString(body);
                    Console.WriteLine("Class event: " + classEvent);
                    File.AppendAllText(_dataFolder + "/events.log", classEvent + Environment.NewLine);
                }
                Send(stream, "200 OK", new byte[0]);
            }
            else if (path == "/console/validate/check/v1")
            {
                Send(stream, "200 OK", Encoding.UTF8.GetBytes("{\"deleted\":true,\"facility\":\"\",\"unique\":\"\",\"message\":{\"level\":1,\"message\":\"This licence is not valid.\"}}"));
            }
            else if (method == "POST")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stored));
                File.WriteAllBytes(stored, body);
                Console.WriteLine("Stored " + stored);
                Send(stream, "200 OK", Encoding.UTF8.GetBytes("{}"));
            }
            else if (File.Exists(stored))
            {
                Send(stream, "200 OK", File.ReadAllBytes(stored));
            }
            else
            {
                Console.WriteLine("Not found: " + stored);
                Send(stream, "404 Not Found", new byte[0]);
            }
        }

        /// <summary>
        /// One directory entry for the software folder and one per folder below it, each file with
        /// its size, the MD5 of its bytes as its version, and its URL on this server.
        /// </summary>
        private static string Manifest(string filesURL)
        {
            List<string> folders = new List<string> { _softwareFolder };
            folders.AddRange(Directory.GetDirectories(_softwareFolder, "*", SearchOption.AllDirectories));
            return JsonConvert.SerializeObject(new
            {
                directories = folders.Select(folder => new
                {
                    path = folder.Substring(_softwareFolder.Length).Replace('/', '\\'),
                    fileDetails = Directory.GetFiles(folder).Select(file => new
                    {
                        name = Path.GetFileName(file),
                        bytes = new FileInfo(file).Length,
                        version = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", ""),
                        altURL = filesURL + file.Substring(_softwareFolder.Length),
                        external = false,
                        encrypt = false
                    })
                })
            });
        }

        private static string ReadLine(Stream stream)
        {
            List<byte> line = new List<byte>();
            for (int b = stream.ReadByte(); b != -1 && b != '\n'; b = stream.ReadByte())
            {
                line.Add((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        private static void Send(Stream stream, string status, byte[] body)
        {
            Console.WriteLine("  " + status);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
