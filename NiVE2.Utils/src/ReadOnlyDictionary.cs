/*
 * A get-only public indexer and forwarding members let callers read the held dictionary. The
 * members that would change it exist only as explicit interface implementations, so they are
 * reachable only through an IDictionary or ICollection reference. Keys, Values and enumeration
 * hand back whatever the held dictionary returns. GetKeyArray and GetValueArray instead build new
 * arrays at the moment of the call.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace NiVE2.Utils
{
	/// <summary>
	/// Read-only view over a dictionary; it holds the dictionary itself, so later changes to it
	/// show through. Every changing member throws NotSupportedException.
	/// </summary>
	[Serializable]
	public class ReadOnlyDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		/// <summary>
		/// Not checked for null: with a null dictionary the constructor succeeds and the first
		/// member used throws NullReferenceException.
		/// </summary>
		private IDictionary<TKey, TValue> dictionary;

		public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
		{
			this.dictionary = dictionary;
		}

		public TValue this[TKey key]
		{
			get { return dictionary[key]; }
		}

		/// <summary>
		/// The explicit implementation supplies the setter IDictionary requires. Reading through
		/// the interface still forwards to the held dictionary.
		/// </summary>
		TValue IDictionary<TKey, TValue>.this[TKey key]
		{
			get { return dictionary[key]; }
			set { throw new NotSupportedException(); }
		}

		public int Count
		{
			get { return dictionary.Count; }
		}

		public ICollection<TKey> Keys
		{
			get { return dictionary.Keys; }
		}

		public ICollection<TValue> Values
		{
			get { return dictionary.Values; }
		}

		public bool ContainsKey(TKey key)
		{
			return dictionary.ContainsKey(key);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			return dictionary.TryGetValue(key, out value);
		}

		/// <summary>
		/// The array is sized to Count and then filled by CopyTo, so it is a snapshot: keys added
		/// to the held dictionary afterwards do not appear in it.
		/// </summary>
		public TKey[] GetKeyArray()
		{
			TKey[] keys = new TKey[dictionary.Count];
			dictionary.Keys.CopyTo(keys, 0);
			return keys;
		}

		public TValue[] GetValueArray()
		{
			TValue[] values = new TValue[dictionary.Count];
			dictionary.Values.CopyTo(values, 0);
			return values;
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			return dictionary.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return dictionary.GetEnumerator();
		}

		/// <summary>
		/// Reports true even when the held dictionary itself can still be changed directly.
		/// </summary>
		bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
		{
			get { return true; }
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
		{
			return dictionary.Contains(item);
		}

		void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		{
			dictionary.CopyTo(array, arrayIndex);
		}

		void IDictionary<TKey, TValue>.Add(TKey key, TValue value)
		{
			throw new NotSupportedException();
		}

		bool IDictionary<TKey, TValue>.Remove(TKey key)
		{
			throw new NotSupportedException();
		}

		void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
		{
			throw new NotSupportedException();
		}

		void ICollection<KeyValuePair<TKey, TValue>>.Clear()
		{
			throw new NotSupportedException();
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
		{
			throw new NotSupportedException();
		}
	}
}
