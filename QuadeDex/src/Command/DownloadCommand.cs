/*
 * Queues a cloud download through the transfer manager singleton; the command itself is always
 * enabled.
 */
using System.Windows;
using QuadeDex.Utilities;

namespace QuadeDex.Command
{
    public class DownloadCommand : CommandBase<DownloadCommand>
    {
        public override void Execute(object parameter)
        {
            // The download is queued only when the pre-cloud check returns true; otherwise nothing
            // happens.
            if (AlnoRexTransferManager.Instance.PreCloudCheck())
            {
                AlnoRexTransferManager.Instance.AddOperation(QuadeDex.CloudTransfer.CloudOperationType.Download);
            }
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
