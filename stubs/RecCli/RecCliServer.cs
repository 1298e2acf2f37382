/*
 *  RecCliサーバの代役(stand-in)：RecCliPlugInが送るコマンドだけに答える小さな置き換え
 *  mono RecCli.exe <ポート番号> <録画フォルダ> <拡張子> <テレビ局名>...
 *  ループバックで待ち受け、接続ごとに1行「コマンド\t引数...\n」(UTF-8)を読み、1回で答えて閉じる
 *  予約はメモリ上にだけ持つ
 */
namespace RecCli
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    class RecCliServer
    {
        private string folder;
        private string extension;
        private string[] stations;
        private HashSet<string> reservations = new HashSet<string>();

        static void Main(string[] args)
        {
            RecCliServer server = new RecCliServer();
            server.folder = args[1];
            server.extension = args[2];
            server.stations = args.Skip(3).ToArray();
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("RecCli待ち受け開始 : " + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    List<byte> line = new List<byte>();
                    for (int b = stream.ReadByte(); b != -1 && b != '\n'; b = stream.ReadByte())
                    {
                        line.Add((byte)b);
                    }
                    string request = Encoding.UTF8.GetString(line.ToArray());
                    string answer = server.Answer(request.Split('\t'));
                    Console.WriteLine(request + " -> " + answer);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private string Answer(string[] command)
        {
            DateTime start;
            int minute;
            switch (command[0])
            {
                case "MakeReservation":
                    if (!this.stations.Contains(command[2]))
                    {
                        return "NG:テレビ局がありません : " + command[2];
                    }
                    if (!DateTime.TryParse(command[3], out start) || !int.TryParse(command[4], out minute))
                    {
                        return "NG:開始日時または録画時間が読めません";
                    }
                    return this.reservations.Add(command[1] + "\t" + command[5]) ? "OK" : "NG:既に予約されています";
                case "CancelReservation":
                    return this.reservations.Remove(command[1] + "\t" + command[2]) ? "OK" : "NG:予約がありません";
                case "ExistReservation":
                    return this.reservations.Contains(command[1] + "\t" + command[2]) ? "OK:true" : "OK:false";
                case "GetStations":
                    return "OK:" + string.Join("\t", this.stations);
                case "GetRecFolder":
                    return "OK:" + this.folder;
                case "GetRecExtension":
                    return "OK:" + this.extension;
                default:
                    return "NG:未対応のコマンド : " + command[0];
            }
        }
    }
}
