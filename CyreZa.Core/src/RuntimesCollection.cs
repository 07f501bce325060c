using Valvario.Common;
using CyreZa.Core.Languages;

namespace CyreZa.Core
{
    /// <summary>
    /// Channels keyed by unique ID, plus a separate map from CAN ID to the CAN channels decoding
    /// that frame; each map has its own lock.
    /// </summary>
    public class RuntimesCollection : IRuntimeHolder
    {
        public IReadOnlyCollection<IRuntime> Runtimes
        {
            get
            {
                lock (_runtimesLock)
                {
                    // Returns a snapshot list so callers can enumerate without holding the lock.
                    return _runtimes?.Values.ToList().AsReadOnly();
                }
            }
        }
        public int Count
        {
            get
            {
                int cnt = 0;
                lock (_runtimesLock)
                {
                    cnt = _runtimes.Count;
                }
                return cnt;
            }
        }

        private readonly object _runtimesLock = new object();
        private readonly SortedDictionary<int, IRuntime> _runtimes;
        private readonly object _canSubscribersLock = new object();
        private readonly SortedDictionary<int, List<RuntimeCAN>> _canSubscribers = [];
        #region Add/remove

        /// <summary>
        /// Constructor
        /// </summary>
        public RuntimesCollection()
        {
            _runtimes = [];
        }

        /// <summary>
        /// Adds a runtime to the collection.
        /// </summary>
        /// <param name="runtime">The runtime.</param>
        /// <returns></returns>
        public bool AddRuntime(IRuntime runtime)
        {
            if (runtime == null) { return false; }
            int id = runtime.ID;//this is interesting because of the glob of IRuntimes we have. We are pulling from xml with
                                //IRuntime as our type. IRuntime is a IListable which means we should have an ID field
            bool ret = false;
            lock (_runtimesLock)
            {
                // Duplicate IDs are rejected and the first channel added is kept.
                if (!_runtimes.ContainsKey(id))
                {
                    ret = _runtimes.TryAdd(id, runtime);
                }
            }
            return ret;
        }

        /// <summary>
        /// Handles connecting a channel subscriber to a CAN message.
        /// </summary>
        /// <param name="runtime">The requesting runtime as a subscriber.</param>
        /// <param name="canId">The CAN ID that triggers this subscriber.</param>
        public void SubscribeRuntimeToCanMessage(RuntimeCAN runtime, int canId)
        {
            if (runtime == null) { return; }
            lock (_canSubscribersLock)
            {
                // The same channel can be subscribed twice and would then decode each frame twice.
                if (_canSubscribers.TryGetValue(canId, out var subs))
                {
                    subs.Add(runtime);
                }
                else
                {
                    _canSubscribers.Add(canId, new List<RuntimeCAN> { runtime });
                }
            }
        }

        /// <summary>
        /// Removes a runtime from the collection.
        /// </summary>
        /// <param name="runtime">The runtime.</param>
        /// <returns></returns>
        public bool RemoveRuntime(IRuntime runtime)
        {
            if (runtime == null) { return false; }
            int id = runtime.ID;//this is interesting because of the glob of IRuntimes we have. We are pulling from xml with
                                //IRuntime as our type. IRuntime is a IListable which means we should have an ID field
            bool ret = false;
            lock (_runtimesLock)
            {
                if (_runtimes.ContainsKey(id))
                {
                    ret = _runtimes.Remove(id);
                }
            }
            return ret;
        }

        public void ClearRuntimes()
        {
            lock (_runtimesLock)
            {
                foreach (var runtime in _runtimes.Values)
                {
                    runtime.Dispose();//cleanup a bunch of event subscribers
                }
                _runtimes.Clear();
            }
            // Subscribers are disposed again here even if also held in the main map, so Dispose
            // must tolerate repeat calls.
            lock (_canSubscribersLock)
            {
                foreach (var subs in _canSubscribers.Values)
                {
                    foreach (var rt in subs)
                    {
                        rt.Dispose();//cleanup
                    }
                }
                _canSubscribers.Clear();
            }
        }
        #endregion
        #region Finds - Linq version

        public IRuntime? GetRuntime(int id)
        {
            IRuntime? rt = null;
            lock (_runtimesLock)
            {
                rt = _runtimes.GetValueOrDefault(id);
            }
            return rt;
        }

        public IRuntime? FindRuntime(string abbreviation)
        {
            IRuntime? rt = null;
            lock (_runtimesLock)
            {
                rt = _runtimes?.Values.ToList().Find(r => r.Abbreviation == abbreviation);
            }
            return rt;
        }

        /// <summary>
        /// Finds a runtime based on either of the optionally id and abbreviation.
        /// Optionally, you can instead require they both match.
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="abbreviation">The channel shortname.</param>
        /// <param name="requiresBoth">If set to true, will require both id and abbreviation to match.
        /// If false, will return the first result with a matching id or abbreviation. Defaults to false.</param>
        /// <returns></returns>
        public IRuntime? FindRuntime(int id, string abbreviation, bool requiresBoth = false)
        {
            IRuntime? rt = null;
            lock (_runtimesLock)
            {
                if (requiresBoth)
                {
                    rt = _runtimes?.Values.ToList().Find(r => r.ID == id && r.Abbreviation == abbreviation);
                }
                else //return first of either
                {
                    // With requiresBoth false, the first match in ascending ID order wins, whether
                    // it matched on ID or on abbreviation.
                    rt = _runtimes?.Values.ToList().Find(r => r.ID == id || r.Abbreviation == abbreviation);
                }
            }
            return rt;
        }

        /// <summary>
        /// Finds the runtime by its plaintext label. This should be considered slow. Uses Linq.
        /// </summary>
        /// <param name="label">The plaintext label.</param>
        /// <returns></returns>
        public IRuntime? FindRuntimeByLabel(string label)
        {
            IRuntime? rt = null;
            lock (_runtimesLock)
            {
                rt = _runtimes?.Values.ToList().Find(r => r.Label == label);
            }
            return rt;
        }

        /// <summary>
        /// Searches runtime by label and by abbreviation. Returns a new list with the found runtimes.
        /// </summary>
        /// <param name="searchText">The text to search for.</param>
        /// <param name="minId">Optional minimum ID number. Anything below this value is excluded.</param>
        /// <returns></returns>
        public List<IRuntime> SearchRuntimes(string searchText, int minId = 0)
        {
            List<IRuntime> list;
            lock (_runtimesLock)
            {
                // Case-insensitive partial match on label or abbreviation; channels with an ID
                // below minId are skipped.
                list = _runtimes?.Values.ToList().FindAll(r => r.ID >= minId && (
                                                                    r.Label.CaseInsensitiveContains(searchText) ||
                                                                    r.Abbreviation.CaseInsensitiveContains(searchText)));
            }
            return list;
        }
        #endregion
        #region High Level

        /// <summary>
        /// Gets all the runtimes as an enum list.
        /// </summary>
        /// <returns></returns>
        public IEnumList GetRuntimeList(bool filterCanRx = false)
        {
            IEnumList el = Factory.CreateEnumList(1, "Runtimes");
            // A "None" entry with value 0 always comes first so that no selection is possible.
            el.AddEnumItem(Factory.CreateEnumItem(el, 0, Language.FindRuntimeString("None", "None")), false);
            if (_runtimes == null) { return el; }
            lock (_runtimesLock)
            {
                foreach (var r in _runtimes.Values)
                {
                    if (!filterCanRx || r.IsCanRxAllowed)
                    {
                        el.AddEnumItem(Factory.CreateEnumItem(el, r.ID, r.Label), false);
                    }
                }
            }
            return el;
        }
        #endregion

        //incoming can-specific stuff
        public bool OnNewCanDataReceived(ICommsData message)
        {
            // Decoding runs under the subscriber lock, so a slow channel handler delays every
            // other incoming frame.
            lock (_canSubscribersLock)
            {
                if (_canSubscribers.Count == 0) { return false; }
                if (_canSubscribers.TryGetValue(message.Id, out var subs))
                {
                    bool canCaptured = false;
                    foreach (RuntimeCAN s in subs)
                    {
                        // Every subscriber is given the frame; the result is true if any of them
                        // handled it.
                        canCaptured |= s.OnCanMessageReceived(message);
                    }
                    return canCaptured;
                }//else not found. nothing needs subscribed to this yet
            }
            return false;//not captured
        }
    }
}
