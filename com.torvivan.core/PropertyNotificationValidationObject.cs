/*
 * Adds IDataErrorInfo validation: each indexer read asks the overridable getError about one
 * property, records or clears its entry in Errors, and updates HasErrors, so the error set
 * reflects only properties that have been queried.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace com.torvivan.core
{
	public class PropertyNotificationValidationObject : PropertyNotificationObject, IDataErrorInfo
	{
		private readonly Dictionary<string, object> _errors = new Dictionary<string, object>();

		public Dictionary<string, object> Errors
		{
			get { return _errors; }
		}

		#region IDataErrorInfo Members

		public string this[string columnname]
		{
			get
			{
				var error = getError(columnname);
				if (error != null)
					Errors[columnname] = error;
				else if (Errors.ContainsKey(columnname))
					Errors.Remove(columnname);

				HasErrors = Errors.Count > 0;
				return error == null ? null : error.ToString();
			}
		}

		protected virtual object getError(string columnName)
		{
			return null;
		}

		public string Error
		{
			// Null with no errors, otherwise a count such as "2 errors."
			get { return Errors.Count == 0 ? null : Errors.Count + " errors."; }
		}

		#endregion

		private bool _hasErrors;

		public bool HasErrors
		{
			get { return _hasErrors; }
			set { SetNotifyValue(ref _hasErrors, value); }
		}
	}
}
