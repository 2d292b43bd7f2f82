using System.IO;
using System.Linq;
using ConfigData;
using NordaTor.Utilities;
using QuadeDex.Utilities;
using Xunit;

namespace QuadeDex.Tests
{
    // At a start with no account logged in, the tray records the cards activated on this machine, each once.
    public class TrayTests
    {
        [Fact]
        public void ActivationRecordKeepsEachCardOnce()
        {
            string record = Path.Combine(DBFolderManager.GetCloudLocation(), "activation.record");
            File.Delete(record);
            Card card = new Card { MacAddress = "00-11-22-33-44-77" };
            ConfigDataHelper.Instance.ConfigData.Cards.Add(card);
            try
            {
                CardActivationRecordHelper.Instance.UpdateActivationRecord();
                CardActivationRecordHelper.Instance.Dispose();
                CardActivationRecordHelper.Instance.UpdateActivationRecord();
                CardActivationRecordHelper.Instance.Dispose();

                string[] lines = File.ReadAllLines(record);
                Assert.Single(lines, line => line.StartsWith(card.MacAddress + "\t"));
                Assert.Equal(ConfigDataHelper.Instance.ConfigData.Cards.Count, lines.Length);
            }
            finally
            {
                ConfigDataHelper.Instance.ConfigData.Cards.Remove(card);
            }
        }
    }
}
