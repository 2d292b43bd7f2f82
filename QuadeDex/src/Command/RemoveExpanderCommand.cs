/*
 * Deactivates the card of the MobiCardExpanderView passed as the parameter, through the
 * ConfigDataManager singleton; the command is always enabled.
 */
using QuadeDex.Data;
using QuadeDex.View;
using QuadeDex.Utilities;

namespace QuadeDex.Command
{
    public class RemoveExpanderCommand : CommandBase<RemoveExpanderCommand>
    {
        public override void Execute(object parameter)
        {
            MobiCardExpanderView expander = (MobiCardExpanderView)parameter;
            
            ConfigDataManager.Instance.DeactivateMobiCard(expander.MobiCardData);
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
