/*
 * Tracks which view model is the current module content and raises ContentChanged when it changes,
 * resolving view models through the service provider. TestCurrentContent, GetCurrentContent and
 * the generic setter throw InvalidOperationException while no content has been set.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using SharedUi;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend
{
	public class ViewService
	{
		private readonly IServiceProvider _serviceProvider;
		private ViewModelBase? _currentContent;

		public ViewService(IServiceProvider serviceProvider)
		{
			_serviceProvider = serviceProvider;
		}

		internal event InternalModuleContentChangedEventHandler? ContentChanged;
		
		internal bool AmIDisplayed(ViewModelBase askingViewModel) => ReferenceEquals(_currentContent, askingViewModel);
		
		internal bool TestCurrentContent(Func<ViewModelBase, bool> predicate)
			=> predicate.Invoke(EnforceCurrent());

		internal void SetCurrentContent(ViewModelBase? desiredContent)
		{
			// Setting the same instance again raises no event. Setting null clears the content and
			// raises the event with null.
			if (ReferenceEquals(desiredContent, _currentContent))
				return;
			
			_currentContent = desiredContent;
			ContentChanged?.Invoke(_currentContent);
		}

		internal T SetCurrentContent<T>() where T : ViewModelBase
		{
			// The event fires only if the resolved instance differs from the current one. The
			// current content is returned, cast back to T.
			SetCurrentContent(_serviceProvider.GetRequiredService(typeof(T)) as ViewModelBase);
			return (T) EnforceCurrent();
		}

		/// <summary>
		/// Resolves any registered service without touching the current content.
		/// </summary>
		internal T Get<T>() => (T)_serviceProvider.GetRequiredService(typeof(T));
		
		internal object GetCurrentContent() => EnforceCurrent();

		private ViewModelBase EnforceCurrent()
		{
			if (_currentContent is null)
				throw new InvalidOperationException("Current module content has not been set yet.");
			return _currentContent;
		}
	}
}
