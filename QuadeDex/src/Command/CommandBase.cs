using System;
using System.Windows.Input;

namespace QuadeDex.Command
{
    public abstract class CommandBase<T> : ICommand where T : CommandBase<T>, new()
    {
        private static readonly T mInstance = new T();
        public static T Instance { get { return mInstance; } }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract void Execute(object parameter);

        public abstract bool CanExecute(object parameter);
    }
}
