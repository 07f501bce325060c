/*
 * Lists CAN frames received through the CanMessageSubscriberBase base class. Each incoming frame
 * is offered to the Update method of the listed messages in turn until one returns true. Only when
 * none accepts it is a new entry created and added. Loading resets the list and starts the
 * subscription, closing the view stops it, and ClearView resets the list. A lock guards the list,
 * because its scan happens on the calling thread while additions are run on the dispatcher.
 */
using Valvario.CAN;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace CyreZa.Core
{
    public class CanSnifferViewModel : CanMessageSubscriberBase, INavigationAware
    {
        private ApplicationController _appController;
        private IDialogs _dialogs;
        private ObservableCollection<ICanMessage> _messages;
        private ICanMessage _selectedMessage;

        /// <summary>
        /// This flag is false while Init swaps the collection, so AddMessage drops any frame that
        /// arrives during the swap.
        /// </summary>
        private bool _initDone;

        public bool ShowValuesInHex
        { 
            // The hex setting lives in a static on CANFrameBase, so it is shared by every frame
            // display rather than held per view model.
            get { return CANFrameBase.ShowValuesInHex; }
            set
            {
                CANFrameBase.ShowValuesInHex = value;
                RaisePropertyChanged(nameof(ShowValuesInHex));
            }
        }

        public ObservableCollection<ICanMessage> Messages
        {
            get { return _messages; }
            set { SetProperty(ref _messages, value); }
        }

        public ICanMessage SelectedMessage
        {
            get { return _selectedMessage; }
            set { SetProperty(ref _selectedMessage, value); }
        }

        public DelegateCommand CommandClearView { get; }

        private object messagesLock = new object();

        public CanSnifferViewModel()
        {
            _appController = Factory.AppController;
            _dialogs = Factory.Dialogs;

            CommandClearView = new DelegateCommand(ClearView);
        }

        private void Init()
        {
            _initDone = false;

            lock (messagesLock)
            {
                 // The old collection is emptied before it is replaced, so anything still holding
                 // it also sees it empty.
                 Messages?.Clear();

                 Messages = new ObservableCollection<ICanMessage>();
            }

            RaisePropertyChanged(nameof(Messages));

            _initDone = true;
        }

        private void ClearView()
        {
            Init();
        }

        private void AddMessage(ICanData message)
        {
            if (!_initDone)
            { return; }

            if (Messages == null)
            { return; }

            if (message == null)
            { return; }

            bool updateDone = false;

            lock(messagesLock)
            {
                // The loop stops at the first message whose Update returns true, so one frame
                // updates at most one entry.
                foreach (ICanMessage msg in Messages)
                {
                    updateDone = msg.Update(message);
                    if (updateDone)
                    {
                        break;
                    }
                }
            }

            if (!updateDone)
            {
                // The new entry is created and added on the dispatcher, and this call waits for
                // that to finish, so the entry exists before AddMessage returns.
                Factory.RunDispatcherActionAndWait(new Action(() =>
                {
                    ICanMessage msg = CANFrameBase.CreateFrom(message);

                    lock (messagesLock)
                    {
                        Messages.Add(msg);
                    }
                }));
            }
        }

        public void OnViewClosed()
        {
            CanStop();
        }

        public void OnLoaded()
        {
            Init();
            CanStart();
        }

        public void Refresh()
        {
            // An empty property name signals that every property changed, so bindings re-read
            // ShowValuesInHex and the list.
            RaisePropertyChanged(string.Empty);
        }

        protected override void OnNewCanMessage(ICanData message)
        {
            AddMessage(message);
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }
}
