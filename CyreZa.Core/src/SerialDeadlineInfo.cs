/*
 * Named timeout with a callback, whose expiry is fixed at the moment Timeout is set.
 */
using System;

namespace CyreZa.Core
{
    public class SerialDeadlineInfo
    {
        public string? Name { get; private set; }

        public int Timeout
        {
            get => _timeout;
            set
            {
                _timeout = value;
                // Expiry is absolute application time: at 5000 ms elapsed, setting Timeout to 250
                // gives 5250. Until Timeout is set, ExpiryTime stays 0.
                ExpiryTime = Factory.AppController.ElapsedMilliseconds + _timeout;
            }
        }
        public int ExpiryTime { get; private set; }

        public Action<SerialDeadlineInfo>? CallBack { get; set; }

        private int _timeout;

        public SerialDeadlineInfo() { }

        public SerialDeadlineInfo(string name, Action<SerialDeadlineInfo> callBack)
        {
            Name = name;
            CallBack = callBack;
        }
    }
}
