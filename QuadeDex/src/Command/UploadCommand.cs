/*
 * Queues a cloud upload through the transfer manager singleton; the command itself is always
 * enabled.
 */
using System.Windows;
using QuadeDex.Utilities;

namespace QuadeDex.Command
{
    public class UploadCommand : CommandBase<UploadCommand>
    {
        public override void Execute(object parameter)
        {
            // The upload is queued only when the pre-cloud check returns true; otherwise nothing
            // happens.
            if (AlnoRexTransferManager.Instance.PreCloudCheck())
            {
                AlnoRexTransferManager.Instance.AddOperation(QuadeDex.CloudTransfer.CloudOperationType.Upload);
            }
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
