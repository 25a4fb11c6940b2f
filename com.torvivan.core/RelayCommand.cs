/*
 * Adapts delegates to the WPF ICommand interface: Execute runs the action and routes any exception
 * to a failure callback or, lacking one, to an error message box titled after the main window;
 * CanExecute defers to an optional predicate.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace com.torvivan.core
{
	public class RelayCommand : ICommand
	{
		#region Fields

		private readonly Action<object> _execute;
		private readonly Action<Exception> _commandFailed;
		private readonly Predicate<object> _canExecute;

		#endregion // Fields

		#region Constructors

		public RelayCommand(Action<object> execute)
			: this(execute, null, null)
		{
		}

		public RelayCommand(Action<object> execute, Predicate<object> canExecute)
			: this(execute, canExecute, null)
		{
		}

		public RelayCommand(Action<object> execute, Predicate<object> canExecute, Action<Exception> commandFailed)
		{
			_execute = execute;
			_canExecute = canExecute;
			_commandFailed = commandFailed;
		}

		#endregion // Constructors

		#region ICommand Members

		public event EventHandler CanExecuteChanged
		{
			// Requery notifications come from CommandManager, so CanExecute is asked again on its
			// global requery signal, which RaiseCanExecuteChanged triggers for all commands.
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public void RaiseCanExecuteChanged()
		{
			CommandManager.InvalidateRequerySuggested();
		}

		public bool CanExecute(object parameter)
		{
			// No predicate means always executable.
			return _canExecute == null ? true : _canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			try
			{
				_execute(parameter);
			}
			catch (Exception executeEx)
			{
				if (_commandFailed != null)
					_commandFailed(executeEx);
				else
					MessageBox.Show(executeEx.Message, Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Error);

			}
		}

		#endregion // ICommand Members
	}
}
