/*
 * Drives MagicTvReserver.MakeReservation against the mAgicTV programs in stubs/mAgicTV and checks
 * both the exception it throws and the lines left in reservations.txt. xUnit builds a new instance
 * for each test, so the constructor and Dispose run around every single test. Book returns null on
 * success or the exception thrown. Booked reads whatever reached the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using ConsoleMagicTvReserver;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Books through the mAgicTV stand-ins (stubs/mAgicTV): each test starts its own manager
    /// with the presets in a fresh MAGICTV_DIR.
    /// </summary>
    public class MagicTvReserverTests : IDisposable
    {
        private static readonly string StubFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/mAgicTV/bin");
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Process manager;

        public MagicTvReserverTests()
        {
            // Set before Process.Start so the manager inherits it; the variable is process-wide,
            // so MagicTvReserver, running inside this test process, sees the same folder.
            Environment.SetEnvironmentVariable("MAGICTV_DIR", dir);
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(StubFolder, "mAgicManager"), "NHK総合 TBSテレビ");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            manager = Process.Start(info);
            // Blocks until the manager writes its first line, so no booking starts before the
            // manager is up.
            manager.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Cleared first, so the delay set by DialogsThatShowLateAreStillAnswered does not
            // reach later tests in this process.
            Environment.SetEnvironmentVariable("IRESERVE_DELAY_MS", null);
            // RefusesZeroMinutesAndMissingManager has already killed the manager, so Kill is
            // called only while it still runs.
            if (!manager.HasExited)
            {
                manager.Kill();
            }
            manager.WaitForExit();
            Directory.Delete(dir, true);
        }

        private string[] Booked()
        {
            string path = Path.Combine(dir, "reservations.txt");
            // A missing file counts as no bookings, which is what Assert.Empty expects when
            // nothing was booked.
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        private static Exception Book(string station, string start, int minute)
        {
            // Record.Exception gives null when the call returns, so Assert.Null(Book(...)) means
            // the booking went through.
            return Record.Exception(() => new MagicTvReserver().MakeReservation("機動戦士ガンダム00 22話", "ID001", station, DateTime.Parse(start), minute, "", 0));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(MagicTvReserver).Assembly.Location + "\" only-a-title");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process reserver = Process.Start(info);
            string output = reserver.StandardOutput.ReadToEnd();
            reserver.WaitForExit();
            Assert.Contains("引数が間違ってます。\n<番組名> <TV局名> <録画開始日時> <録画時間(分)> <識別ID>", output);
        }

        [Fact]
        public void BooksWithExactTitleAndEndPastMidnight()
        {
            Assert.Null(Book("TBSテレビ", "2026/12/20 23:30:00", 90));
            // Starting at 23:30, 90 minutes ends at 01:00 on the next day, yet the line keeps the
            // start date 2026/12/20 and holds only the start and end times.
            Assert.Equal(new[] { "TBSテレビ\t2026/12/20\t23:30\t01:00\t機動戦士ガンダム00 22話\tID001" }, Booked());
        }

        [Fact]
        public void OverlappingBookingIsRefused()
        {
            Assert.Null(Book("TBSテレビ", "2026/12/20 23:30:00", 90));
            // NHK総合 at 23:59 for 30 minutes falls inside the first booking's 23:30 to 01:00, even
            // though the station differs, so it is refused and the file keeps one line.
            Assert.Equal("重複予約例外", Book("NHK総合", "2026/12/20 23:59:00", 30).Message);
            Assert.Single(Booked());
        }

        [Fact]
        public void DialogsThatShowLateAreStillAnswered()
        {
            Environment.SetEnvironmentVariable("IRESERVE_DELAY_MS", "500");
            Assert.Null(Book("TBSテレビ", "2026/12/20 23:30:00", 90));
            Assert.Single(Booked());
            // Only the second booking is timed; taking 20 seconds or more fails with the elapsed
            // time in the message.
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal("重複予約例外", Book("NHK総合", "2026/12/20 23:59:00", 30).Message);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "説明メッセージが閉じられていない : " + watch.Elapsed);
        }

        [Fact]
        public void StationThatIsNoPresetIsRefused()
        {
            Assert.Equal("テレビ局名とmAgicTVにプリセットされたテレビ局名が一致しません　- テレ東", Book("テレ東", "2026/12/20 23:30:00", 30).Message);
            Assert.Empty(Booked());
        }

        [Fact]
        public void RefusesZeroMinutesAndMissingManager()
        {
            // Zero minutes is refused while the manager still runs; the manager is then killed so
            // the next booking finds none, and neither call leaves a line on file.
            Assert.Equal("パラメータエラー", Book("TBSテレビ", "2026/12/20 23:30:00", 0).Message);
            manager.Kill();
            manager.WaitForExit();
            Assert.Equal("mAgicマネージャが起動していません", Book("TBSテレビ", "2026/12/20 23:30:00", 30).Message);
            Assert.Empty(Booked());
        }
    }
}
