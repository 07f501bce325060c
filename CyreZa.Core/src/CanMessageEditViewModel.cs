/*
 * Backs an editor for one CAN message. Navigation hands it the message under the "NavItem"
 * parameter, and its two commands add signals to that message or remove them from it. Adding
 * builds a signal named from the running signal count and keyed by the message id, then attaches
 * it through the network currently selected in the shared CanStudio. Both commands finish by
 * asking the message to recompute its visibility.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace CyreZa.Core
{
    public class CanMessageEditViewModel : BindableBase, INavigationAware
    {
        private CanStudio _canStudio;

        private CanNetworkMessage _message;
        private ICanNetworkItem _selectedSignal;

        public CanNetworkMessage Message
        {
            get { return _message; }
            set { SetProperty(ref _message, value); }
        }

        public ICanNetworkItem SelectedSignal
        {
            get { return _selectedSignal; }
            set 
            { 
                // CanDeleteSignal is computed from SelectedSignal, so its change is raised only
                // when the selection really changed.
                if(SetProperty(ref _selectedSignal, value))
                {
                    RaisePropertyChanged(nameof(CanDeleteSignal));
                }
            }
        }

        public DelegateCommand CommandAddSignal { get; }
        public DelegateCommand CommandDeleteSignal { get; }

        public bool CanDeleteSignal => SelectedSignal != null;

        public CanMessageEditViewModel()
        {
            _canStudio = Factory.CanStudio;

            CommandAddSignal = new DelegateCommand(AddSignal);
            CommandDeleteSignal = new DelegateCommand(DeleteSignal);
        }

        private void AddSignal()
        {
            if (Message == null)
            { return; }

            // A new signal is attached through the selected network as well as the message, so
            // without a selected network no signal is made.
            if (_canStudio.SelectedCanNetwork == null)
            { return; }

            string name = $"New Signal {CanNetworkSignal.SignalCount}";
            // For message id 5 and a signal count of 3, the name is "New Signal 3" and the key is
            // "Message_5_" followed by that name with its special characters removed.
            string key = $"Message_{Message.MessageId}_{StringHelper.RemoveSpecialCharacters(name)}";

            CanNetworkSignal newSignal = new CanNetworkSignal(name, key);

            newSignal.CanId = Message.MessageId;
            newSignal.SignalName = name;

            Message?.AddSignal(newSignal, _canStudio.SelectedCanNetwork);

            Message?.CheckVisibility();
        }

        private void DeleteSignal()
        {
            if (Message == null)
            { return; }

            if (SelectedSignal != null)
            {
                Message?.RemoveItem(SelectedSignal);
            }

            Message?.CheckVisibility();
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.TryGetValue("NavItem", out ICanNetworkItem navItem))
            {
                // A nav item that is not a message, such as a node or a signal, leaves Message
                // null, so both commands then do nothing.
                Message = navItem as CanNetworkMessage;
            }
            else
            {
                Message = null;
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
