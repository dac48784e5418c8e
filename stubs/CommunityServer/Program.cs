// Stands in for the PhysLogger community server (community.example:8081) that
// JalnoNor.SharedResources.GetResponseFromCommunityServer talks to. Each request is
// [int32 length][command][int32 length][payload], each answer [int32 length][status][int32 length][data]
// (little-endian lengths, UTF-8 text). It serves the files of a folder and stores what is shared in it:
//   splash/*             "get splash names" (names, one a line, as status), "get splash data NAME"
//   templates/*.zip      "get template ids", "get template data NAME", "new template ID" (zip payload
//                        stored as templates/ID.zip, so the next start is offered it)
//   community ids.plf    "community ids" (its text as status)
// Anything it does not have is answered "no".
// Usage: CommunityServer [port (8081)] [folder (community)]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CommunityServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = Start(args.Length > 0 ? int.Parse(args[0]) : 8081, args.Length > 1 ? args[1] : "community");
            Console.WriteLine("Community server stand-in on " + listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0: any free port) and answers from folder on a background thread.
        /// </summary>
        public static TcpListener Start(int port, string folder)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client, folder)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(TcpClient client, string folder)
        {
            try
            {
                using (client)
                using (BinaryReader reader = new BinaryReader(client.GetStream()))
                using (BinaryWriter writer = new BinaryWriter(client.GetStream()))
                    Serve(reader, writer, folder);
            }
            catch (IOException e)
            {
                Console.WriteLine("connection dropped: " + e.Message);
            }
        }

        static void Serve(BinaryReader reader, BinaryWriter writer, string folder)
        {
            string command = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            byte[] payload = reader.ReadBytes(reader.ReadInt32());
            byte[] data = new byte[0];
            string status = Answer(command, payload, folder, ref data);
            Console.WriteLine(command + " (" + payload.Length + " bytes) -> " + (status.Contains('\n') ? "list" : status) + " (" + data.Length + " bytes)");
            byte[] statusBytes = Encoding.UTF8.GetBytes(status);
            writer.Write(statusBytes.Length);
            writer.Write(statusBytes);
            writer.Write(data.Length);
            writer.Write(data);
        }

        static string Answer(string command, byte[] payload, string folder, ref byte[] data)
        {
            string splash = Path.Combine(folder, "splash"), templates = Path.Combine(folder, "templates");
            if (command == "get splash names") return List(splash);
            if (command == "get template ids") return List(templates);
            if (command.StartsWith("get splash data ")) return Read(splash, command.Substring("get splash data ".Length), ref data);
            if (command.StartsWith("get template data ")) return Read(templates, command.Substring("get template data ".Length), ref data);
            if (command == "community ids")
                return File.Exists(Path.Combine(folder, "community ids.plf")) ? File.ReadAllText(Path.Combine(folder, "community ids.plf")) : "no";
            if (command.StartsWith("new template "))
            {
                string id = command.Substring("new template ".Length);
                if (id == "" || Path.GetFileName(id) != id) return "no";
                try
                {
                    using (ZipArchive zip = new ZipArchive(new MemoryStream(payload))) if (zip.Entries.Count == 0) return "no";
                }
                catch (InvalidDataException)
                {
                    return "no";
                }
                Directory.CreateDirectory(templates);
                File.WriteAllBytes(Path.Combine(templates, id + ".zip"), payload);
                return "yes";
            }
            return "no";
        }

        static string List(string dir)
        {
            string[] names = Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
            return names.Length == 0 ? "no" : string.Join("\n", names);
        }

        static string Read(string dir, string name, ref byte[] data)
        {
            if (name == "" || Path.GetFileName(name) != name || !File.Exists(Path.Combine(dir, name))) return "no";
            data = File.ReadAllBytes(Path.Combine(dir, name));
            return "yes";
        }
    }
}
