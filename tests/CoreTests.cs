/*
 * Exercises PropertyNotificationValidationObject through a small Model. Its setters go through
 * SetNotifyValue, and getError supplies per-property messages that the indexer, HasErrors, Error
 * and Errors expose.
 */
using System.Collections.Generic;
using com.torvivan.core;
using Xunit;

namespace CommProt.Tests
{
	public class CoreTests
	{
		private class Model : PropertyNotificationValidationObject
		{
			private int _count;
			private string _name;

			public int Count
			{
				get { return _count; }
				// Uses the overload without a property name; the test expects PropertyName "Count"
				// in the event.
				set { SetNotifyValue(ref _count, value); }
			}

			public string Name
			{
				get { return _name; }
				set { SetNotifyValue("Name", ref _name, value); }
			}

			protected override object getError(string columnName)
			{
				if (columnName == "Count" && Count < 0)
					return "negative";
				if (columnName == "Name" && string.IsNullOrEmpty(Name))
					return "empty";
				return null;
			}
		}

		[Fact]
		public void SetNotifyValue_RaisesChangingWithVetoAndChangedWithOldAndNew()
		{
			var model = new Model();
			var changed = new List<PropertyNotificationEventArgs>();
			model.PropertyChanged += (s, e) => changed.Add((PropertyNotificationEventArgs)e);
			// Cancels any change whose new value is 13. Count therefore stays 5, and only the
			// changes to 5 and to "a" reach PropertyChanged.
			model.PropertyChanging += (s, e) => e.Cancel = Equals(e.NewValue, 13);

			model.Count = 5;
			model.Count = 13;
			model.Name = "a";

			Assert.Equal(5, model.Count);
			Assert.Equal(2, changed.Count);
			Assert.Equal("Count", changed[0].PropertyName);
			Assert.Equal(0, changed[0].OldValue);
			Assert.Equal(5, changed[0].NewValue);
			Assert.Equal("Name", changed[1].PropertyName);
		}

		[Fact]
		public void Validation_IndexerKeepsErrorsAndCount()
		{
			// Count -1 and the unset Name both fail, giving the two errors counted in Error.
			var model = new Model { Count = -1 };

			Assert.Equal("negative", model["Count"]);
			Assert.Equal("empty", model["Name"]);
			Assert.True(model.HasErrors);
			Assert.Equal("2 errors.", model.Error);

			model.Count = 1;
			model.Name = "x";
			Assert.Null(model["Count"]);
			Assert.Null(model["Name"]);
			Assert.False(model.HasErrors);
			Assert.Null(model.Error);
			Assert.Empty(model.Errors);
		}
	}
}
