using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreZa.Core
{
	public class EnumListCollection : IEnumListHolder
	{
		public IReadOnlyCollection<IEnumList> EnumLists
		{
			get
			{
				lock (_enumsLock)
				{
					// The read-only wrapper is a view over the live list, so enumerating it after
					// the lock is released is not protected from concurrent changes.
					return _enumLists.AsReadOnly();
				}
			}
		}
		private readonly List<IEnumList> _enumLists;
		private readonly object _enumsLock = new();

		public IRuntimeHolder ExternalRuntimesCollection { get => _runtimes; set => _runtimes = value; }
		private IRuntimeHolder _runtimes = null;
		public int Count => _enumLists.Count;


		public EnumListCollection()
		{
			_enumLists = new List<IEnumList>();
		}

		public virtual bool AddEnumList(IEnumList list)
		{
			if (list == null) return false;
			bool result = false;
			lock (_enumsLock)
			{
				if (!_enumLists.Contains(list))
				{
					_enumLists.Add(list);
					result = true;
				}
			}
			return result;
		}

		public virtual bool RemoveEnumList(IEnumList list)
		{
			if (list == null) return false;
			bool result = false;
			lock (_enumsLock)
			{
				result = _enumLists.Contains(list) && _enumLists.Remove(list);
			}
			return result;
		}

		public virtual void ClearEnumLists()
		{
			lock (_enumsLock)
			{
				_enumLists.Clear();
			}
		}

		public virtual IEnumList FindEnumListById(int id)
		{
			IEnumList result = null;
			// An empty collection returns null even for ID 1, although that ID does not come from
			// this list.
			if (EnumLists.Count < 1) return result;

			// ID 1 is answered by the runtimes collection rather than by a stored list. It yields
			// null while no runtimes holder is attached.
			if (id == 1)
			{
				// This is a special case, and we rely heavily on it as a hardcoded list not found in the enums list
				result = _runtimes?.GetRuntimeList(false);
			}
			else
			{
				lock (_enumsLock)
				{
					result = _enumLists?.Find(l => l.ID == id);
				}
			}
			return result;
		}

		public virtual IEnumList FindEnumListByKey(string key)
		{
			IEnumList result = null;
			if (EnumLists.Count < 1) return result;

			// Keys are compared in lower case, so "Runtimes" and "runtimes" both resolve to the
			// runtime list.
			key = key.ToLower();
			if (key.ToLower() == "runtimes")
			{
				// This is a special case, and we rely heavily on it as a hardcoded list not found in the enums list
				result = _runtimes?.GetRuntimeList(false);
			}
			else
			{
				lock (_enumsLock)
				{
					// Lists with no key never match.
					result = _enumLists?.Find(l => l?.Key?.ToLower() == key);
				}
			}
			return result;
		}

	}
}
