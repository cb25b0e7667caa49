/*
 * Wraps a parameterless action and its guard as a WPF command that ignores the command parameter;
 * the window calls Refresh after its state changes so bound controls re-query CanExecute.
 */
using System;
using System.Windows.Input;

namespace SwDxfExport.UI
{
    internal sealed class WindowCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        internal WindowCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute();
        }

        public void Execute(object parameter)
        {
            // Rechecks the guard here so a call that arrives while a control still looks enabled
            // does nothing.
            if (CanExecute(parameter))
            {
                execute();
            }
        }

        internal void Refresh()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
