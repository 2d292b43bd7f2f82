#region Using Directives

using System;
using System.Windows.Input;

#endregion

//***************************************************************
namespace QuadeDex.Command
{
    /// <summary>
    /// This class allows delegating the commanding logic to methods passed as parameters,
    /// and enables a View to bind commands to objects that are not part of the user interface.
    /// </summary>
    public class RelayCommand : ICommand
    {
        //***************************************************************
        #region Private Members

        /// <summary>
        /// Method to execute
        /// </summary>
        private readonly Action mExecute;

        /// <summary>
        /// Method checking whether a command can be executed or not
        /// </summary>
        private readonly Func<bool> mCanExecute;

        #endregion Private Members

        //***************************************************************
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The method to execute</param>
        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The method to execute</param>
        /// <param name="canExecute">The method checking whether to execute a command or not</param>
        public RelayCommand(Action execute, Func<Boolean> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            mExecute = execute;
            mCanExecute = canExecute;
        }

        #endregion Constructors

        //***************************************************************
        #region ICommand Members

        /// <summary>
        /// Defines the method that determines whether the command can
        /// execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command. If the command does not
        /// require data to be passed, this object can be set to null.</param>
        /// <returns>
        /// true if this command can be executed; otherwise, false.
        /// </returns>
        [System.Diagnostics.DebuggerStepThrough]
        public Boolean CanExecute(Object parameter)
        {
            return mCanExecute == null || mCanExecute();
        }

        /// <summary>
        /// Indicates that the can execute method changed event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                if (mCanExecute != null)
                {
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                if (mCanExecute != null)
                {
                    CommandManager.RequerySuggested -= value;
                }
            }
        }


        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="param">Data used by the command. If the command does not
        /// require data to be passed, this object can be set to null.</param>
        public void Execute(Object param)
        {
            mExecute();
        }

        #endregion ICommand Members
    }
}
