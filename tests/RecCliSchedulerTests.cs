/*
 * Tests RecCliScheduler against the RecCli server from stubs/RecCli, which keeps its reservations
 * in memory for as long as it runs. Through IClassFixture, xUnit builds RecCliServerFixture once
 * for the class and shares its server with every test. Each test still gets a new RecCliScheduler.
 * Because the server's state outlives each test, the tests use different unique IDs. SchedulerAt
 * briefly rewrites the port file to aim a scheduler at another listener, or at a port where
 * nothing listens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RecCliPlugIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the RecCli stand-in (stubs/RecCli) on a free port and writes RecCliPortNo.txt in
    /// the working folder, where the scheduler reads it as the host creates it.
    /// </summary>
    public class RecCliServerFixture : IDisposable
    {
        public readonly Process Server;

        public RecCliServerFixture()
        {
            int port = FreePort();
            // A relative path, so the file lands in the current folder, which is also where
            // SchedulerAt reads and rewrites it.
            File.WriteAllText("RecCliPortNo.txt", port.ToString());
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RecCli.exe");
            // Arguments in the server's order: port, recording folder, extension without its dot,
            // then the stations; the Folder, ExtensionGetsItsDot and Stations tests expect exactly
            // these values.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " /srv/rec ts NHK総合 TBSテレビ");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Server = Process.Start(info);
            // The server prints its first line only after listener.Start, so reading it waits
            // until the port takes connections.
            Server.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            // Port 0 makes the system assign an unused port; reading it back and stopping frees it
            // for the server, or leaves it empty for a scheduler that must find nothing there.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Kill();
            Server.WaitForExit();
        }
    }

    public class RecCliSchedulerTests : IClassFixture<RecCliServerFixture>
    {
        private readonly RecCliScheduler scheduler = new RecCliScheduler();
        private readonly DateTime start = new DateTime(2026, 12, 20, 23, 30, 0);

        /// <summary>
        /// A scheduler created while RecCliPortNo.txt names another port; the file is restored.
        /// </summary>
        private static RecCliScheduler SchedulerAt(int port)
        {
            // The fixture's port is saved and written back right after construction, so schedulers
            // made later still reach the shared server.
            string portFile = File.ReadAllText("RecCliPortNo.txt");
            File.WriteAllText("RecCliPortNo.txt", port.ToString());
            RecCliScheduler other = new RecCliScheduler();
            File.WriteAllText("RecCliPortNo.txt", portFile);
            return other;
        }

        [Fact]
        public void MakeThenExists()
        {
            scheduler.MakeReservation("機動戦士ガンダム00 22話", "ID001", "TBSテレビ", start, 90, "", 0, new RecCliScheduler.RecCliProfile());
            Assert.True(scheduler.ExistReservation("機動戦士ガンダム00 22話", "ID001"));
        }

        [Fact]
        public void CancelThenNotExists()
        {
            scheduler.MakeReservation("title", "ID002", "NHK総合", start, 30, "", 0, new RecCliScheduler.RecCliProfile());
            scheduler.CancelReservation("title", "ID002");
            Assert.False(scheduler.ExistReservation("title", "ID002"));
        }

        [Fact]
        public void Stations()
        {
            // The server joins its stations in command-line order, so this order is fixed.
            Assert.Equal(new[] { "NHK総合", "TBSテレビ" }, scheduler.GetStations());
        }

        [Fact]
        public void ReplyInTwoPartsIsReadWhole()
        {
            // Started before SchedulerAt and kept open, so the port the scheduler is aimed at
            // stays held by this listener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            RecCliScheduler split = SchedulerAt(((IPEndPoint)listener.LocalEndpoint).Port);
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // b starts at 0, so the loop reads at least once; it drains the request up to
                    // its newline or the end of the stream.
                    for (int b = 0; b != '\n' && b != -1; b = stream.ReadByte())
                    {
                    }
                    // Sends "OK:NHK総合", then "\tTBSテレビ" 200 ms later, then closes; only when read
                    // as the single reply "OK:NHK総合\tTBSテレビ" do they give the two stations
                    // expected below.
                    foreach (string part in new[] { "OK:NHK総合", "\tTBSテレビ" })
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(part);
                        stream.Write(bytes, 0, bytes.Length);
                        Thread.Sleep(200);
                    }
                }
            });
            Assert.Equal(new[] { "NHK総合", "TBSテレビ" }, split.GetStations());
            listener.Stop();
        }

        [Fact]
        public void Folder()
        {
            Assert.Equal("/srv/rec", scheduler.Folder);
        }

        [Fact]
        public void ExtensionGetsItsDot()
        {
            // The server answers "ts"; the dot comes from the scheduler.
            Assert.Equal(".ts", scheduler.Extension);
        }

        [Fact]
        public void ZeroMinutesIsRefusedBeforeSending()
        {
            // The refusal must come before any request, which the follow-up check confirms: the
            // server holds no ID003.
            Exception e = Record.Exception(() => scheduler.MakeReservation("title", "ID003", "NHK総合", start, 0, "", 0, null));
            Assert.Equal("パラメータエラー", e.Message);
            Assert.False(scheduler.ExistReservation("title", "ID003"));
        }

        [Fact]
        public void ServerRefusalsThrowThePlugInsMessage()
        {
            // ID404 was never made, so the server answers NG and its text follows the plug-in's
            // message after a newline; テレ東 is not on the server's station list either.
            Exception cancel = Record.Exception(() => scheduler.CancelReservation("title", "ID404"));
            Assert.Equal("番組「title」の予約キャンセルに失敗しました\nNG:予約がありません", cancel.Message);
            Exception make = Record.Exception(() => scheduler.MakeReservation("title", "ID004", "テレ東", start, 30, "", 0, null));
            Assert.Equal("番組「title」の予約に失敗しました\nNG:テレビ局がありません : テレ東", make.Message);
        }

        [Fact]
        public void EveryJobThrowsItsMessageWithoutServer()
        {
            // Nothing listens on this port, so every job fails to connect; only the text up to
            // "Exception : " is compared.
            RecCliScheduler orphan = SchedulerAt(RecCliServerFixture.FreePort());
            Assert.StartsWith("RecCliへの登録されている全テレビ局名問い合わせに失敗しました\nException : ", Record.Exception(() => orphan.GetStations()).Message);
            Assert.StartsWith("番組「title」の予約確認に失敗しました。\nException : ", Record.Exception(() => orphan.ExistReservation("title", "ID001")).Message);
            Assert.StartsWith("番組「title」の予約に失敗しました\nException : ", Record.Exception(() => orphan.MakeReservation("title", "ID001", "NHK総合", start, 30, "", 0, null)).Message);
            Assert.StartsWith("RecCliからの録画ファイル保存フォルダの問い合わせに失敗しました\nException : ", Record.Exception(() => orphan.Folder).Message);
        }
    }
}
