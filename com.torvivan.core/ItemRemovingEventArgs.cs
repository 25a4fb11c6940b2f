using System;

namespace com.torvivan.core
{
	// delegate declaration 
	public delegate void ItemRemovingEventHandler(object sender, ItemRemovingEventArgs args);

	/// <summary>
	/// Event args used for the TorvivanBindingList's ItemRemoving event
	/// </summary>
	public class ItemRemovingEventArgs : EventArgs
	{
		private readonly object _removedItem;
		private readonly int _index;

		// constructor 
		public ItemRemovingEventArgs(int index, object removedItem)
		{
			_index = index;
			_removedItem = removedItem;
		}

		public object RemovedItem
		{
			get { return _removedItem; }
		}

		public int Index
		{
			get { return _index; }
		}
	}
}
