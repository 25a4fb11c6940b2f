/*
 * Provides change notification for bindable objects: a PropertyChanging event whose handlers can
 * veto a change, and a PropertyChanged event carrying old and new values. Subclasses call
 * SetNotifyValue from a setter; it compares the values, raises PropertyChanging, and writes the
 * field and raises PropertyChanged only if no handler set Cancel. Subscribing to either event
 * takes no lock, and raising copies the delegate first so a concurrent unsubscribe cannot null it
 * mid-call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace com.torvivan.core
{
	public interface IPropertyNotification : INotifyPropertyChanged
	{
		event PropertyChangingEventHandler PropertyChanging;
	}

	public class PropertyNotificationEventArgs : PropertyChangedEventArgs
	{
		private readonly object _oldValue;
		private readonly object _newValue;
		/// <summary>
		/// Wraps a plain PropertyChangedEventArgs, keeping only its property name; old and new
		/// values stay null.
		/// </summary>
		public PropertyNotificationEventArgs(PropertyChangedEventArgs args)
			: this(args.PropertyName)
		{ }

		public object OldValue
		{
			get { return _oldValue; }
		}

		public object NewValue
		{
			get { return _newValue; }
		}

		public PropertyNotificationEventArgs(string propertyName)
			: this(propertyName, null, null)
		{ }

		public PropertyNotificationEventArgs(string propertyName, object oldValue, object newValue)
			: base(propertyName)
		{
			_oldValue = oldValue;
			_newValue = newValue;
		}

	}

	public delegate void PropertyChangingEventHandler(object sender, CancelPropertyNotificationEventArgs e);

	public class CancelPropertyNotificationEventArgs : PropertyNotificationEventArgs
	{
		private bool _cancel;

		public CancelPropertyNotificationEventArgs(string propertyName, object oldValue, object newValue)
			: base(propertyName, oldValue, newValue)
		{}

		public CancelPropertyNotificationEventArgs(string propertyName)
			: base(propertyName)
		{}

		public bool Cancel
		{
			get { return _cancel; }
			set { _cancel = value; }
		}

	}

	public class PropertyNotificationObject : IPropertyNotification
	{
		#region Implementation of IPropertyNotificationc

		/// <summary>
		/// Marked so that serializing the object leaves out its subscribers.
		/// </summary>
		[NonSerialized]
		private PropertyChangedEventHandler _propertyChanged;

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				PropertyChangedEventHandler current = _propertyChanged;
				PropertyChangedEventHandler expected;
				// Compare-and-swap loop: builds the combined delegate from a snapshot and
				// publishes it only if no other thread changed the field meanwhile, otherwise
				// retries with the newer value; delegates are immutable, so no subscription is
				// lost.
				do
				{
					expected = current;
					PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _propertyChanged, updated, expected);
				}
				while (current != expected);
			}
			remove
			{
				PropertyChangedEventHandler current = _propertyChanged;
				PropertyChangedEventHandler expected;
				// Mirrors the add loop, using Delegate.Remove instead.
				do
				{
					expected = current;
					PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _propertyChanged, updated, expected);
				}
				while (current != expected);
			}
		}

		[NonSerialized]
		private PropertyChangingEventHandler _propertyChanging;

		public event PropertyChangingEventHandler PropertyChanging
		{
			add
			{
				PropertyChangingEventHandler current = _propertyChanging;
				PropertyChangingEventHandler expected;
				do
				{
					expected = current;
					PropertyChangingEventHandler updated = (PropertyChangingEventHandler)Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange<PropertyChangingEventHandler>(ref _propertyChanging, updated, expected);
				}
				while (current != expected);
			}
			remove
			{
				PropertyChangingEventHandler current = _propertyChanging;
				PropertyChangingEventHandler expected;
				do
				{
					expected = current;
					PropertyChangingEventHandler updated = (PropertyChangingEventHandler)Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange<PropertyChangingEventHandler>(ref _propertyChanging, updated, expected);
				}
				while (current != expected);
			}
		}

		protected void OnPropertyChanged(string propertyName)
		{
			var eventArgs = new PropertyNotificationEventArgs(propertyName);
			OnPropertyChanged(eventArgs);
		}

		protected void OnPropertyChanged(string propertyName, object oldValue, object newValue)
		{
			var eventArgs = new PropertyNotificationEventArgs(propertyName, oldValue, newValue);
			OnPropertyChanged(eventArgs);
		}

		protected void OnPropertyChanged(PropertyNotificationEventArgs e)
		{
			// Copied to a local so an unsubscribe between the null check and the call cannot leave
			// a null delegate.
			PropertyChangedEventHandler temp = _propertyChanged;
			if (temp != null)
				temp(this, e);
		}

		protected bool OnPropertyChanging(string propertyName, object oldValue, object newValue)
		{
			CancelPropertyNotificationEventArgs eventArgs = new CancelPropertyNotificationEventArgs(propertyName, oldValue, newValue);
			OnPropertyChanging(eventArgs);
			// True means proceed; a handler setting Cancel on the shared args vetoes, and since
			// every handler sees the same args, a later one can clear an earlier veto.
			return !eventArgs.Cancel;
		}

		protected void OnPropertyChanging(CancelPropertyNotificationEventArgs e)
		{
			PropertyChangingEventHandler temp = _propertyChanging;
			if (temp != null)
				temp(this, e);
		}

		#endregion

		/// <summary>
		/// sets a value on the property field passed in, calls OnPropertyChanged if the value is different
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="propertyName"></param>
		/// <param name="propertyField"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		protected bool SetNotifyValue<T>(string propertyName, ref T propertyField, T value)
		{
			// This is the static object.Equals, so two nulls count as equal and no events fire;
			// value types are boxed for the comparison.
			if (!Equals(value, propertyField))
			{
				if (OnPropertyChanging(propertyName, propertyField, value))
				{
					var oldValue = propertyField;
					propertyField = value;
					OnPropertyChanged(propertyName, oldValue, propertyField);
				}

				// Returns true whenever the values differed, even if a handler cancelled and the
				// field kept its old value.
				return true;
			}

			return false;

		}

		/// <summary>
		/// Takes the property name from the current stack trace's calling method name. So if called in a subclass, it will use the subclass's
		/// inherited method name.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="propertyField"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		protected bool SetNotifyValue<T>(ref T propertyField, T value)
		{
			var stackTrace = new StackTrace();
            // Frame 1 is the caller; from a property setter its name has the form set_Index, so
            // dropping four characters gives Index.
            string propertyName = stackTrace.GetFrame(1).GetMethod().Name.Substring(4);
			
			return SetNotifyValue(propertyName, ref propertyField, value);
		}
	}
}
