/*
 * A List<T> restricted to numeric T, with add-at-end, indexed read, last element, count, clear and
 * array copy.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Valvario.Common
{
    [ExcludeFromCodeCoverage]
    public class IncrementalList<T> where T : INumber<T>
    {
        private readonly List<T> _list;

        public int Count
        {
            get => _list.Count;
        }

        public IncrementalList()
        {
            _list = new List<T>();
        }

        public IncrementalList(int capacity)
        {
            _list = new List<T>(capacity);
        }

        public void Clear()
        {
            _list.Clear();
        }

        /// <summary>
        /// Adds a value at the end.
        /// </summary>
        public void Append(T item)
        {
            _list.Add(item);
        }

        /// <summary>
        /// An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public T At(int index)
        {
            return _list[index];
        }

        /// <summary>
        /// On an empty list this reads index -1, which throws ArgumentOutOfRangeException.
        /// </summary>
        public T Last()
        {
            return _list[_list.Count - 1];
        }

        public T[] ToArray()
        {
            return _list.ToArray();
        }
    }
}
