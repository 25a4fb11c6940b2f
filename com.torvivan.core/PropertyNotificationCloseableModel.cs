/*
 * Gives a view model a lazily created close command that raises RequestClose when executed, gated
 * by the overridable CanClose, which by default always allows it.
 */
using System;
using System.Windows.Input;

namespace com.torvivan.core
{
	public class PropertyNotificationCloseableModel : PropertyNotificationObject
	{
		private RelayCommand _closeCommand;

		public ICommand CloseCommand
		{
			get
			{
				return _closeCommand ?? (_closeCommand = new RelayCommand(param => Close(), param => CanClose()));
			}
		}

		public event Action RequestClose;
		public virtual void Close()
		{
			if (RequestClose != null) RequestClose();
		}

		public virtual bool CanClose()
		{
			return true;
		}
		
	}
}
