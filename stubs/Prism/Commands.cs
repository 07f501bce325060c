// Stands in for Prism (Prism.Commands): DelegateCommand and DelegateCommand<T>, written from the callers.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>Base of the delegate commands: CanExecuteChanged and the property observers.</summary>
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext? _synchronizationContext = SynchronizationContext.Current;

        /// <summary>Raised when CanExecute may give another answer.</summary>
        public event EventHandler? CanExecuteChanged;

        /// <summary>Runs the command's delegate.</summary>
        public abstract void Execute(object? parameter);

        /// <summary>Tells whether the command can run.</summary>
        public abstract bool CanExecute(object? parameter);

        /// <summary>Raises CanExecuteChanged on the thread that created the command.</summary>
        public void RaiseCanExecuteChanged()
        {
            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
            {
                _synchronizationContext.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            }
            else
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Raises CanExecuteChanged whenever a property on the expression's path notifies a change.</summary>
        protected void ObservePropertyPath(LambdaExpression expression)
        {
            var member = expression.Body as MemberExpression;
            while (member != null)
            {
                var name = member.Member.Name;
                if (member.Expression != null
                    && Expression.Lambda(member.Expression).Compile().DynamicInvoke() is INotifyPropertyChanged owner)
                {
                    owner.PropertyChanged += (_, e) =>
                    {
                        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                        {
                            RaiseCanExecuteChanged();
                        }
                    };
                }
                member = member.Expression as MemberExpression;
            }
        }
    }

    /// <summary>A command that runs an action.</summary>
    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _executeMethod;

        /// <summary>Creates a command that runs executeMethod and can always run.</summary>
        public DelegateCommand(Action executeMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        /// <inheritdoc/>
        public override void Execute(object? parameter) => _executeMethod();

        /// <inheritdoc/>
        public override bool CanExecute(object? parameter) => true;
    }

    /// <summary>A command that runs an action with the command parameter.</summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;
        private Func<T, bool> _canExecuteMethod = _ => true;

        /// <summary>Creates a command that runs executeMethod and can always run.</summary>
        public DelegateCommand(Action<T> executeMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        /// <inheritdoc/>
        public override void Execute(object? parameter) => _executeMethod(Cast(parameter));

        /// <inheritdoc/>
        public override bool CanExecute(object? parameter) => _canExecuteMethod(Cast(parameter));

        /// <summary>Uses the observed bool property as CanExecute and re-queries it when it changes.</summary>
        public DelegateCommand<T> ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            var canExecute = canExecuteExpression.Compile();
            _canExecuteMethod = _ => canExecute();
            ObservePropertyPath(canExecuteExpression);
            return this;
        }

        private static T Cast(object? parameter) => parameter is null ? default! : (T)parameter;
    }
}
