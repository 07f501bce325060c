/*
 * A pool of reusable T objects kept on a ConcurrentStack. Rent pops an object, first creating one
 * if the stack is empty and creation is allowed, and calls OnRented. Return rejects null and
 * objects already on the stack, then calls OnReturned and pushes the object back. TotalObjects
 * counts every object the pool has created, and Load creates objects until that total reaches a
 * target. GetInstance lazily creates one shared pool per closed T.
 */
using System.Collections.Concurrent;

namespace Valvario.Common.Utils
{
    public class ObjectPool<T> where T : IPoolObject, new()
    {
        public int Capacity
        {
            get => _capacity;
            set
            {
                _capacity = value.LimitToRange(1, 1024);
            }
        }

        public int AvailableObjects
        {
            get => _stack.Count;
        }
        public int TotalObjects
        {
            get => _totalObjects;
        }

        public static ObjectPool<T> GetInstance()
        {
            _instance ??= new ObjectPool<T>();

            return _instance;
        }

        /// <summary>
        /// Compares num with the total created, not with the number available, so rented objects
        /// count toward the target. For example, with 3 created, Load(5) creates 2. A num at or
        /// below the total creates nothing. Returns the current number of available objects.
        /// </summary>
        public int Load(int num)
        {
            int needed = num - TotalObjects;
            if (needed > 0)
            {
                for (int i = 0; i < needed; i++)
                {
                    _stack.Push(new T());
                    _totalObjects++;
                }
            }

            return AvailableObjects;
        }

        /// <summary>
        /// When the stack is empty and createIfEmpty is false, returns false and rental is default.
        /// </summary>
        public bool Rent(out T? rental, bool createIfEmpty = true)
        {
            if (_stack.IsEmpty & createIfEmpty)
            {
                _stack.Push(new T());
                _totalObjects++;
            }

            if (_stack.TryPop(out T? rented))
            {
                rented.OnRented();
                rental = rented;
                return true;
            }
            rental = default(T);
            return false;
        }

        public bool Return(T? obj)
        {
            // Contains scans the whole stack, so this check costs time in proportion to the number
            // of available objects.
            if (obj is null || _stack.Contains(obj))
                return false;

            obj.OnReturned();
            _stack.Push(obj);
            return true;
        }

        private readonly ConcurrentStack<T> _stack = new ConcurrentStack<T>();
        /// <summary>
        /// A static field in a generic class is separate for each closed type, so every T gets its
        /// own shared instance.
        /// </summary>
        private static ObjectPool<T>? _instance = null;

        private int _capacity = 128;
        private int _totalObjects = 0;
    }
}
