using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace com.torvivan.core
{
	/// <summary>
	/// This class makes a normal BindingList safe for use outside of the UI thread
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class TorvivanBindingList<T> : BindingList<T>, IDisposable
	{
		/// <summary>
		/// Captured once at construction, so an Application must already exist; every change is
		/// marshalled to this dispatcher's thread.
		/// </summary>
		private readonly Dispatcher _dispatcher;
		private bool _isDisposed;
		/// <summary>
		/// Set only by the finalizer so RemoveItem skips cross-thread invokes while finalizing.
		/// </summary>
		private bool _isFinalizing;
		public event ItemRemovingEventHandler ItemRemoving;

		public TorvivanBindingList()
		{
			_dispatcher = Application.Current.Dispatcher;
		}

		public TorvivanBindingList(IList<T> list)
			: base(list)
		{
			_dispatcher = Application.Current.Dispatcher;
		}

		~TorvivanBindingList()
		{
			_isFinalizing = true;
			Dispose();
		}

		#region IDisposable Members

		private readonly object _disposingLockObject = new object();

		public void Dispose()
		{
			lock (_disposingLockObject)
			{
				// Cleared before the removals below, so listeners are not told about items removed
				// by disposal.
				ItemRemoving = null;
				if (!_isDisposed)
				{
					// Snapshot first, because Remove changes the list being enumerated.
					var items = this.ToList();
					foreach (var item in items)
						Remove(item);
					// Set only after the removals, since RemoveItem throws once the list is
					// disposed.
					_isDisposed = true;
				}
			}
		}

		public bool IsDisposed
		{
			get { return _isDisposed; }
		}
		#endregion

		protected override void RemoveItem(int index)
		{
			if (_isDisposed) throw new ObjectDisposedException("TorvivanBindingList");
			// our AssignmentKeeper breaks this otherwise
			if (index >= Count) return;
			// Copied to a local so a concurrent unsubscribe cannot null it between the check and
			// the call. Raised on the dispatcher's thread only (a worker's call comes back there),
			// before removal, while the item is still at index.
			var temp = ItemRemoving;
			if (temp != null && _dispatcher.CheckAccess())
				temp(this, new ItemRemovingEventArgs(index, Items[index]));
			if (_dispatcher.CheckAccess())
				base.RemoveItem(index);
			else
			{
				// Dispatcher shuts down BEFORE finalization occurs
				// if we try to invoke to the dispatcher, it will
				// throw an exception.
				// Therefore, we won't allow invoking while in the
				// finalizer.
				if (_isFinalizing)
					return;
				// Invoke is synchronous: the worker thread waits until the UI thread has removed
				// the item.
				_dispatcher.Invoke(DispatcherPriority.DataBind, new SendOrPostCallback(p => RemoveItem(index)), index);
			}
		}

		protected override void InsertItem(int index, T item)
		{
			if (_isDisposed) throw new ObjectDisposedException("TorvivanBindingList");
            if (_dispatcher.CheckAccess())
            {
                // our AssingmentKeeper also breaks this otherwise
                if (index > Count) return;
                base.InsertItem(index, item);
            }
			else
				_dispatcher.Invoke(DispatcherPriority.DataBind, new Action(() => InsertItem(index, item)));
		}

		protected override void ClearItems()
		{
			if (_isDisposed) throw new ObjectDisposedException("TorvivanBindingList");
			if (_dispatcher.CheckAccess())
				base.ClearItems();
			else
                _dispatcher.Invoke(DispatcherPriority.DataBind, new Action(ClearItems));
		}

		protected override object AddNewCore()
		{
			if (_isDisposed) throw new ObjectDisposedException("TorvivanBindingList");
			if (_dispatcher.CheckAccess())
				return base.AddNewCore();
			// The caller gets back the item created on the UI thread.
			return _dispatcher.Invoke(DispatcherPriority.DataBind, new Func<object>(AddNewCore));
		}

		protected override void SetItem(int index, T item)
		{
			if (_isDisposed) throw new ObjectDisposedException("TorvivanBindingList");
			if (_dispatcher.CheckAccess())
				base.SetItem(index, item);
			else
			{
				// Index and item travel as one array because the callback takes a single argument.
				var param = new object[] { index, item };
				_dispatcher.Invoke(DispatcherPriority.DataBind, new SendOrPostCallback(p => SetItemImpl((object[])p)), param);
			}
		}

		private void SetItemImpl(object[] map)
		{
			// Checks access again, so SetItem always runs on the dispatcher's thread.
			if (_dispatcher.CheckAccess())
				SetItem((int)map[0], (T)map[1]);
			else
				_dispatcher.Invoke(DispatcherPriority.DataBind, new SendOrPostCallback(p => SetItemImpl((object[])p)), map);
		}

	}
}
