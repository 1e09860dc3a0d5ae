// Stand-in for the ReactiveUI.Validation package, which is not served: only what the project
// calls. A validation rule watches a property of a view model and tells whether its value is
// valid; the view model reports the messages of its broken rules per property
// (INotifyDataErrorInfo), which Avalonia shows beside the bound controls.
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Abstractions
{
    /// <summary>A view model that holds validation rules.</summary>
    public interface IValidatableViewModel
    {
        ValidationContext ValidationContext { get; }
    }
}

namespace ReactiveUI.Validation.Contexts
{
    /// <summary>The validation rules of a view model and whether they all hold.</summary>
    public sealed class ValidationContext
    {
        private readonly List<ValidationHelper> _rules = [];

        /// <summary>Raised when a rule's validity changes, with the property it checks.</summary>
        public event Action<string>? Changed;

        public bool IsValid
        {
            get
            {
                lock (_rules)
                    return _rules.All(rule => rule.IsValid);
            }
        }

        public IReadOnlyList<string> GetErrors(string? propertyName)
        {
            lock (_rules)
                return _rules.Where(rule => !rule.IsValid && (string.IsNullOrEmpty(propertyName) || rule.PropertyName == propertyName))
                    .Select(rule => rule.Message).ToList();
        }

        internal void Add(ValidationHelper rule)
        {
            lock (_rules)
                _rules.Add(rule);
        }

        internal void Remove(ValidationHelper rule)
        {
            lock (_rules)
                _rules.Remove(rule);
            Changed?.Invoke(rule.PropertyName);
        }

        internal void OnChanged(string propertyName) => Changed?.Invoke(propertyName);
    }
}

namespace ReactiveUI.Validation.Helpers
{
    /// <summary>One validation rule; disposing it removes it.</summary>
    public sealed class ValidationHelper : IDisposable
    {
        private readonly ValidationContext _context;
        private readonly IDisposable _subscription;

        public string PropertyName { get; }
        public string Message { get; }
        public bool IsValid { get; private set; } = true;

        internal ValidationHelper(ValidationContext context, string propertyName, IObservable<bool> isValid, string message)
        {
            _context = context;
            PropertyName = propertyName;
            Message = message;
            context.Add(this);
            _subscription = isValid.Subscribe(valid =>
            {
                if (valid == IsValid)
                    return;
                IsValid = valid;
                context.OnChanged(propertyName);
            });
        }

        public void Dispose()
        {
            _subscription.Dispose();
            _context.Remove(this);
        }
    }

    /// <summary>A reactive view model whose validation rules are reported as data errors.</summary>
    public abstract class ReactiveValidationObject : ReactiveObject, IValidatableViewModel, INotifyDataErrorInfo
    {
        protected ReactiveValidationObject()
        {
            ValidationContext.Changed += propertyName =>
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
                this.RaisePropertyChanged(nameof(HasErrors));
            };
        }

        public ValidationContext ValidationContext { get; } = new();

        public bool HasErrors => !ValidationContext.IsValid;

        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        public IEnumerable GetErrors(string? propertyName) => ValidationContext.GetErrors(propertyName);
    }
}

namespace ReactiveUI.Validation.Extensions
{
    public static class ValidatableViewModelExtensions
    {
        /// <summary>A rule on a property: its value must pass isPropertyValid.</summary>
        public static ValidationHelper ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
            Expression<Func<TViewModel, TProperty>> property, Func<TProperty, bool> isPropertyValid, string message)
            where TViewModel : IReactiveObject, IValidatableViewModel
        {
            return viewModel.ValidationRule(property, viewModel.WhenAnyValue(property).Select(isPropertyValid), message);
        }

        /// <summary>A rule on a property whose validity is given by an observable.</summary>
        public static ValidationHelper ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
            Expression<Func<TViewModel, TProperty>> property, IObservable<bool> isValid, string message)
            where TViewModel : IReactiveObject, IValidatableViewModel
        {
            return new ValidationHelper(viewModel.ValidationContext, ((MemberExpression)property.Body).Member.Name, isValid, message);
        }
    }
}
