using System;
using System.Threading;
using ConfigData;
using QuadeDex.Data;
using QuadeDex.Utilities;
using Xunit;

namespace QuadeDex.Tests
{
    // The status a card carries through a transfer: the receive thread's StartSession (SetStartTransfer),
    // the receiver's last-photo timer (started when its last client leaves, stopped when one comes) and the card's own
    // 15 s timer. The Wi-Fi part of the helper (scan, connect, disconnect) needs Windows' wlanapi and is only read.
    public class CardConnectionTests
    {
        private const MobiCardStatus OnCard = MobiCardStatus.Available | MobiCardStatus.Connected;

        private static MobiCardData NewCard(string mac)
        {
            Card card = new Card { MacAddress = mac };
            card.ConfigInfo.SSIDName = "AlnoRex Card " + mac;
            card.MediaTypes.Add(new Media { Type = "2", Folder = "photos" });
            card.MediaTypes.Add(new Media { Type = "3", Folder = "videos" });
            return new MobiCardData(card);
        }

        private static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        // A session makes the card Transferring (clearing the last roll's LastPhotoInRoll); 10 s after the last
        // client left, it ends: Transferring off, LastPhotoInRoll on, and 15 s later the card's own timer clears
        // LastPhotoInRoll and raises LastPhotoInRollEvent. A timer stopped by a returning client leaves the transfer running.
        [Fact]
        public void TransferEndsTenSecondsAfterTheLastClientLeftUnlessOneCameBack()
        {
            AlnoRexCardConnectHelper helper = AlnoRexCardConnectHelper.Instance;
            MobiCardData ended = NewCard("00-11-22-33-55-01");
            ended.MobiCardStatus = OnCard | MobiCardStatus.LastPhotoInRoll;
            int rollEvents = 0;
            ended.LastPhotoInRollEvent += (s, e) => Interlocked.Increment(ref rollEvents);

            // a client comes (AddTcpClient), its session starts (StartSession)
            helper.StopLastPhotoInRollTimer();
            helper.SetStartTransfer(ended);
            Assert.Equal(OnCard | MobiCardStatus.Transferring, ended.MobiCardStatus);

            // the last client leaves (RemoveTcpClient)
            DateTime left = DateTime.UtcNow;
            helper.StartLastPhotoInRollTimer();
            Assert.True(WaitFor(() => (ended.MobiCardStatus & MobiCardStatus.LastPhotoInRoll) != 0, 13000));
            Assert.True(DateTime.UtcNow - left > TimeSpan.FromSeconds(9));
            Assert.Equal(OnCard | MobiCardStatus.LastPhotoInRoll, ended.MobiCardStatus);

            // another card's session: its last client leaves and one comes back before the timer runs out
            MobiCardData running = NewCard("00-11-22-33-55-02");
            running.MobiCardStatus = OnCard;
            helper.StopLastPhotoInRollTimer();
            helper.SetStartTransfer(running);
            helper.StartLastPhotoInRollTimer();
            helper.StopLastPhotoInRollTimer();
            DateTime stopped = DateTime.UtcNow;

            // the ended card's own timer clears LastPhotoInRoll once and tells it
            Assert.True(WaitFor(() => rollEvents > 0, 17000));
            Assert.Equal(OnCard, ended.MobiCardStatus);

            // by then the stopped timer would long have run out: the other transfer is still running
            Assert.True(WaitFor(() => DateTime.UtcNow - stopped > TimeSpan.FromSeconds(11), 2000));
            Assert.Equal(OnCard | MobiCardStatus.Transferring, running.MobiCardStatus);
            Assert.Equal(1, rollEvents);
        }
    }
}
