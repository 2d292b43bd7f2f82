using QuadeDex.Data;
using QuadeDex.View;
using QuadeDex.Utilities;

namespace QuadeDex.Command
{
    public class RemoveExpanderCommand : CommandBase<RemoveExpanderCommand>
    {
        public override void Execute(object parameter)
        {
            MobiCardExpanderView expender = (MobiCardExpanderView)parameter;
            
            ConfigDataManager.Instance.DeactivateMobiCard(expender.MobiCardData);
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
