/*
 * Keeps a tree of topics, each wrapping an item with an optional index and holding child topics in
 * a binding list; adding a child at a taken index shifts the run of consecutive indexes above it
 * up by one.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace com.torvivan.core
{
	public class EnumerationTopic : PropertyNotificationObject
	{
		private int? _index;
		private PropertyNotificationObject _item;
		private readonly TorvivanBindingList<EnumerationTopic> _subTopics = new TorvivanBindingList<EnumerationTopic>();

		public EnumerationTopic(int? index, PropertyNotificationObject item)
		{
			_index = index;
			_item = item;
		}

		public int? Index
		{
			get { return _index; }
			set { SetNotifyValue(ref _index, value); }
		}

		public PropertyNotificationObject Item
		{
			get { return _item; }
			set { SetNotifyValue(ref _item, value); }
		}

		public ReadOnlyCollection<EnumerationTopic> SubTopics
		{
			get { return _subTopics.OrderBy(st => st.Index).ToList().AsReadOnly(); }
		}

		public void AddSubTopic(EnumerationTopic subTopic)
		{
			if (subTopic.Index != null)
				shiftUp(subTopic.Index.Value);
			_subTopics.Add(subTopic);
		}

		public void RemoveSubTopic(int index)
		{
			var deleteTopic = _subTopics.FirstOrDefault(st => st.Index == index);
			if (deleteTopic != null) _subTopics.Remove(deleteTopic);
		}

		/// <summary>
		/// Recurses to the top of the consecutive run before incrementing, so no two children share
		/// an index midway: with 1,2,3 and a new 2, 3 becomes 4, then 2 becomes 3.
		/// </summary>
		private void shiftUp(int index)
		{
			var shiftingTopic = _subTopics.FirstOrDefault(st => st.Index == index);
			if (shiftingTopic != null)
			{
				if (_subTopics.FirstOrDefault(st => st.Index == (index + 1)) != null)
					shiftUp(index + 1);
				shiftingTopic.Index += 1;
			}
		}
	}
}
