/*
 * Declares a generic class that gets change notification from ObservableCollection<TValue> and
 * explicitly implements the non-generic IDictionary. Each explicit IDictionary member throws
 * NotImplementedException, so callers use it only through its collection members; TKey appears in
 * no member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SGSCore
{
	class ObservableDictionary<TKey, TValue> : ObservableCollection<TValue>, IDictionary
	{
		object IDictionary.this[object key] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
		bool IDictionary.IsFixedSize => throw new NotImplementedException();
		bool IDictionary.IsReadOnly => throw new NotImplementedException();
		ICollection IDictionary.Keys => throw new NotImplementedException();
		ICollection IDictionary.Values => throw new NotImplementedException();

		void IDictionary.Add(object key, object value)
		{
			throw new NotImplementedException();
		}

		void IDictionary.Clear()
		{
			throw new NotImplementedException();
		}

		bool IDictionary.Contains(object key)
		{
			throw new NotImplementedException();
		}

		IDictionaryEnumerator IDictionary.GetEnumerator()
		{
			throw new NotImplementedException();
		}

		void IDictionary.Remove(object key)
		{
			throw new NotImplementedException();
		}
	}
}
