/*
 * Adapts delegates to WPF's ICommand. The three shorter constructors wrap their delegates into the
 * object-taking pair stored by the last one, so Execute and CanExecute just pass the command
 * parameter on.
 */
namespace LicenseManager.VM
{
    using System;
    using System.Windows.Input;

    internal class RelayCommand : ICommand
    {
        /// <summary>
        /// Parameterless delegates ignore the command parameter, and leaving out the predicate
        /// makes the command always executable.
        /// </summary>
        public RelayCommand(Action executeAction)
            : this(parameter => executeAction(), parameter => true)
        {
        }

        public RelayCommand(Action<object> executeAction)
            : this(executeAction, parameter => true)
        {
        }

        public RelayCommand(Action executeAction, Func<bool> canExecuteFunc)
            : this(parameter => executeAction(), parameter => canExecuteFunc())
        {
        }

        public RelayCommand(Action<object> executeAction, Func<object, bool> canExecuteFunc)
        {
            if (executeAction == null)
            {
                throw new ArgumentNullException("executeAction");
            }

            if (canExecuteFunc == null)
            {
                throw new ArgumentNullException("canExecuteFunc");
            }

            this.executeAction = executeAction;
            this.canExecuteFunc = canExecuteFunc;
        }

        public bool CanExecute(object parameter)
        {
            return canExecuteFunc(parameter);
        }

        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own input and focus events; this class has no method to raise the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            executeAction(parameter);
        }

        private readonly Action<object> executeAction;
        private readonly Func<object, bool> canExecuteFunc;
    }
}
