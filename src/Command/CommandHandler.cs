using System;
using System.Windows.Input;

namespace Gasman_MPS_5_Year_Tool.WPF.Command
{
    /// <summary>
    /// Instance variables describing Action and boolean values
    /// </summary>
    public class CommandHandler : ICommand
    {
        private readonly Action _action;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// Constructor
        /// </summary>
        public CommandHandler(Action action, Func<bool> canExecute)
        {
            _action = action;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Hooks into CommandManager.RequerySuggested, so WPF re-queries CanExecute when its input
        /// state changes rather than on an explicit raise.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// Part of the ICommand interface that executes a boolean expression
        /// </summary>
        /// <param name="parameter">Represents element to perform the command on</param>
        public Boolean CanExecute(Object parameter)
        {
            // Invokes the supplied delegate each time it is queried; a null delegate throws here.
            return _canExecute.Invoke();
        }

        /// <summary>
        /// Execute a set task
        /// </summary>
        /// <param name="parameter">Represents element to perform the command on</param>
        public void Execute(Object parameter)
        {
            // Runs the action synchronously on the calling thread; an async action returns at its
            // first await.
            _action();
        }
    }
}
