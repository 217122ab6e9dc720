/*
 * Checks three rules of the plug-in on their own: how RemoSharpWindow.GetTimeAgo words the time
 * since an ISO 8601 timestamp, how RemoCommand.Deserialize treats a disconnect marker and a
 * payload with no type, and how quick repeated RemoParameter sends for one parameter are spaced
 * out. The last test connects a window to a Peer and reads each received value back out of the
 * message's sync_xml.
 */
using System.Diagnostics;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using RemoSharpRhino.RemoCommand;
using RemoSharpRhino.UI;
using Xunit;
using static RemoSharpRhino.Tests.Host;

namespace RemoSharpRhino.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GetTimeAgoReadsEachSpan()
        {
            // Ago shifts the current UTC time by the given lambda and passes it as a round-trip
            // ("o") string, so each case is measured from the moment of the call.
            string Ago(Func<DateTime, DateTime> back) => RemoSharpWindow.GetTimeAgo(back(DateTime.UtcNow).ToString("o"));
            Assert.Equal("30 seconds ago", Ago(t => t.AddSeconds(-30)));
            Assert.Equal("5 minutes ago", Ago(t => t.AddMinutes(-5)));
            Assert.Equal("1 hour and 30 minutes ago", Ago(t => t.AddMinutes(-90)));
            Assert.Equal("3 days ago", Ago(t => t.AddDays(-3).AddHours(-1)));
            // Month lengths vary, so the day count left after two months is matched by pattern
            // rather than fixed.
            Assert.Matches(@"^2 months and \d+ days? ago$", Ago(t => t.AddMonths(-2).AddDays(-10)));
            Assert.Equal("1 year and 2 months ago", Ago(t => t.AddMonths(-14)));
            Assert.Equal("Invalid date", RemoSharpWindow.GetTimeAgo("yesterday-ish"));
            // The 30-second case is repeated with the process time zone set to Tokyo.
            // ClearCachedData makes TimeZoneInfo pick up the change, and the finally block undoes
            // both so later tests see the original zone.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try { Assert.Equal("30 seconds ago", Ago(t => t.AddSeconds(-30))); }
            finally { Environment.SetEnvironmentVariable("TZ", null); TimeZoneInfo.ClearCachedData(); }
        }

        [Fact]
        public void DeserializeAnswersNullToDisconnectAndRejectsAMissingType()
        {
            // The text DISCONNECT yields null rather than a command, while JSON with no type field
            // throws.
            Assert.Null(RemoCommand.RemoCommand.Deserialize("DISCONNECT"));
            Assert.Throws<InvalidOperationException>(() => RemoCommand.RemoCommand.Deserialize("{\"username\":\"bob\"}"));
        }

        [Fact]
        public void RemoParameterGoesOutAtOnceThenOnlyTheNewestAfterTheWindow()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var p = (Param_Point)Add(new Param_Point(), 100, 100);
            var clock = Stopwatch.StartNew();
            Ui(() =>
            {
                foreach (var x in new[] { 1f, 2f, 3f })
                {
                    p.PersistentData.Clear();
                    p.PersistentData.Add(new PointF(x, 0));
                    // The three sends happen in one burst: the first goes out at once, and 2 is
                    // expected to be replaced by 3 before the window ends.
                    w.canvasButtonsManager.SendRemoParameterCommand(p, new GH_SolutionExpiredEventArgs());
                }
            });
            float X(JObject m)
            {
                var copy = new Param_Point();
                RemoCommand.RemoCommand.DeserializeComponent(copy, (string)m["sync_xml"]);
                return copy.PersistentData[0].X;
            }
            Assert.Equal(1f, X(peer.Next(CommandType.RemoParameter)));
            Assert.Equal(3f, X(peer.Next(CommandType.RemoParameter)));
            // The second message cannot arrive before about 290 ms on the clock, and no third
            // follows within 600 ms, so the value 2 was dropped, not delayed.
            Assert.True(clock.ElapsedMilliseconds >= 290);
            Assert.True(peer.None(CommandType.RemoParameter, 600));
        }
    }
}
