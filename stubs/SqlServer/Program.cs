// Stand-in for a SQL Server named instance on this machine, for the SqlClient calls that the
// custom actions make. Usage: SqlServerStandIn.exe INSTANCE SA-PASSWORD DATA-FOLDER
// - answers the SQL Server Browser's request for INSTANCE on UDP 127.0.0.1:1434 with its TCP port;
// - speaks TDS on that port (loopback): pre-login without encryption, a login that accepts only sa
//   with SA-PASSWORD and refuses others with the server's login-failed error;
// - runs one statement, CREATE DATABASE [name], by creating a folder of that name in DATA-FOLDER,
//   or answers with the server's 'already exists' error; any other statement gets a syntax error.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class SqlServerStandIn
{
    const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Reply = 0x04;
    static string Instance, SaPassword, DataFolder;

    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: SqlServerStandIn.exe INSTANCE SA-PASSWORD DATA-FOLDER");
            return 2;
        }
        Instance = args[0];
        SaPassword = args[1];
        DataFolder = Directory.CreateDirectory(args[2]).FullName;

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        new Thread(() => AnswerBrowser(browser, port)) { IsBackground = true }.Start();
        Console.WriteLine("Instance {0} listening on TCP port {1}, databases in {2}", Instance, port, DataFolder);

        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    // SSRP: 0x04 + instance name + 0x00 asks for one instance; 0x05 + u16 length + text answers.
    static void AnswerBrowser(UdpClient browser, int port)
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] request = browser.Receive(ref from);
            if (request.Length < 2 || request[0] != 0x04)
                continue;
            string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
            if (!name.Equals(Instance, StringComparison.OrdinalIgnoreCase))
                continue;
            byte[] text = Encoding.ASCII.GetBytes(String.Format(
                "ServerName;{0};InstanceName;{1};IsClustered;No;Version;16.0.1000.6;tcp;{2};;", Dns.GetHostName(), Instance, port));
            var reply = new byte[3 + text.Length];
            reply[0] = 0x05;
            reply[1] = (byte)text.Length;
            reply[2] = (byte)(text.Length >> 8);
            text.CopyTo(reply, 3);
            browser.Send(reply, reply.Length, from);
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            bool loggedIn = false;
            byte type;
            byte[] message;
            while (ReadMessage(stream, out type, out message))
            {
                if (type == PreLogin)
                    // VERSION 16.0.1000.0 and ENCRYPTION 0x02 (not supported): plain TDS follows.
                    Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0x03, 0xE8, 0, 0, 0x02 });
                else if (type == Login7 && !loggedIn)
                {
                    string user = Encoding.Unicode.GetString(LoginField(message, 40));
                    string password = Unscramble(LoginField(message, 44));
                    loggedIn = user.Equals("sa", StringComparison.OrdinalIgnoreCase) && password == SaPassword;
                    if (!loggedIn)
                    {
                        Send(stream, Tokens(w => Error(w, 18456, 14, String.Format("Login failed for user '{0}'.", user))));
                        return;
                    }
                    Send(stream, Tokens(LoginAck));
                }
                else if (type == SqlBatch && loggedIn)
                    Send(stream, Tokens(w => RunBatch(w, message)));
                else
                    return;
            }
        }
    }

    // Reads one message, joining its packets (8-byte header: type, status, u16 big-endian length,
    // spid, packet id, window) until the end-of-message status bit.
    static bool ReadMessage(Stream stream, out byte type, out byte[] message)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        message = null;
        do
        {
            if (!ReadExactly(stream, header))
                return false;
            type = header[0];
            var payload = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(stream, payload))
                return false;
            body.Write(payload, 0, payload.Length);
        } while ((header[1] & 0x01) == 0);
        message = body.ToArray();
        return true;
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        for (int read = 0, count; read < buffer.Length; read += count)
            if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    static void Send(Stream stream, byte[] payload)
    {
        int length = payload.Length + 8;
        var packet = new byte[length];
        packet[0] = Reply;
        packet[1] = 0x01;
        packet[2] = (byte)(length >> 8);
        packet[3] = (byte)length;
        packet[6] = 1;
        payload.CopyTo(packet, 8);
        stream.Write(packet, 0, length);
    }

    // LOGIN7 names each variable field by a u16 offset and a u16 character count.
    static byte[] LoginField(byte[] login, int at)
    {
        int offset = BitConverter.ToUInt16(login, at), count = BitConverter.ToUInt16(login, at + 2);
        var field = new byte[count * 2];
        Array.Copy(login, offset, field, 0, field.Length);
        return field;
    }

    // The login's password bytes are each XORed with 0xA5 after their nibbles were swapped.
    static string Unscramble(byte[] scrambled)
    {
        for (int i = 0; i < scrambled.Length; i++)
        {
            int b = scrambled[i] ^ 0xA5;
            scrambled[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }
        return Encoding.Unicode.GetString(scrambled);
    }

    static void RunBatch(BinaryWriter w, byte[] batch)
    {
        int headers = BitConverter.ToInt32(batch, 0);
        string sql = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
        Match create = Regex.Match(sql, @"^\s*CREATE\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s*;?\s*$", RegexOptions.IgnoreCase);
        if (!create.Success)
        {
            Match first = Regex.Match(sql, @"\S+");
            Error(w, 102, 15, String.Format("Incorrect syntax near '{0}'.", first.Value));
            return;
        }
        string name = create.Groups[1].Value.Replace("]]", "]");
        string folder = Path.Combine(DataFolder, name);
        if (Directory.Exists(folder))
        {
            Error(w, 1801, 16, String.Format("Database '{0}' already exists. Choose a different database name.", name));
            return;
        }
        Directory.CreateDirectory(folder);
        Done(w, 0x00);
    }

    static byte[] Tokens(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream, Encoding.Unicode));
        return stream.ToArray();
    }

    // A token with a u16 length before its body.
    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        byte[] bytes = Tokens(body);
        w.Write(token);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    static void Text(BinaryWriter w, string text, bool wide)
    {
        if (wide)
            w.Write((ushort)text.Length);
        else
            w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void LoginAck(BinaryWriter w)
    {
        Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            Text(t, "SqlServerStandIn", false);
            t.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        });
        Done(w, 0x00);
    }

    static void Error(BinaryWriter w, int number, byte severity, string message)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write(severity);
            Text(t, message, true);
            Text(t, Dns.GetHostName() + "\\" + Instance, false);
            Text(t, "", false);
            t.Write(1);
        });
        Done(w, 0x02);
    }

    // DONE: status (0x02 marks an error), current command, row count.
    static void Done(BinaryWriter w, ushort status)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(0L);
    }
}
