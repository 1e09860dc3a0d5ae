/*
 * Registers a module's popup views by reflection. Every class in the module object's assembly that
 * carries PopupTypeAttribute is checked, then mapped on the popup manager to a factory that
 * creates that view. A type failing either check throws and stops the scan, so mappings made
 * before it stay registered.
 */
using Avalonia.Controls;
using System;
using System.Linq;
using System.Reflection;

namespace ModuleApi
{
    public static class PopupManagerExtensions
    {
        public static void MapPopupsAutomatically(this IModuleApi moduleApi, IPopupManagerConfig popupManager)
        {
            var assembly = Assembly.GetAssembly(moduleApi.GetType()) ?? throw new InvalidOperationException("Assembly not found");

            // GetTypes also returns non-public types, and since the attribute is declared with
            // Inherited = false, subclasses of an annotated view are not picked up.
            var customTypes = assembly.GetTypes()
                .Select(t => (type: t, attribute: (PopupTypeAttribute?)Attribute.GetCustomAttribute(t, typeof(PopupTypeAttribute))))
                .Where(x => x.attribute != null);

            foreach (var (type, attribute) in customTypes)
            {
                RegisterPopup(popupManager, type, attribute!);
            }
        }

        private static void RegisterPopup(IPopupManagerConfig popupManager, Type viewType, PopupTypeAttribute attribute)
        {
            if (!typeof(IModalContract).IsAssignableFrom(attribute.ViewModelType))
            {
                throw new InvalidOperationException($"The modal view model type '{attribute.ViewModelType.Name}' does not implement '{nameof(IModalContract)}'");
            }
            if (!viewType.IsSubclassOf(typeof(UserControl)))
            {
                throw new InvalidOperationException("The popup view '" + viewType.FullName + "' is not a UserControl.");
            }

            // Each factory call builds a new view through its parameterless constructor, and only
            // the short type name is passed, not the full name.
            popupManager.Map(
                attribute.ViewModelType,
                () => (UserControl)Activator.CreateInstance(viewType)!,
                viewType.Name);
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class PopupTypeAttribute(Type viewModelType) : Attribute
    {
        public Type ViewModelType { get; } = viewModelType;
    }
}
