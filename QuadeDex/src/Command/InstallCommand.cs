/*
 * Starts a build update through the shared update helper, and the command is always enabled.
 */
using QuadeDex.Utilities;
using QuadeDex.Data;
using QuadeDex.View;
using QuadeDex.CloudTransfer;

namespace QuadeDex.Command
{
    public class InstallCommand : CommandBase<InstallCommand>
    {
        public override void Execute(object parameter)
        {
            // The status is set first, so it is already downloading when Update runs.
            CheckUpdateHelper.Instance.CheckUpdateStatus = CheckUpdateStatus.DownloadingBuild;
            CheckUpdateHelper.Instance.Update();
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
