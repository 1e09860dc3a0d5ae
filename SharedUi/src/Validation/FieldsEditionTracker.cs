/*
 * Records which of a fixed set of property names an INotifyPropertyChanged source has raised since
 * construction or since their last reset. The constructor subscribes to PropertyChanged, and each
 * raised watched name sets its flag to true; other names are ignored. Edited, or its alias E,
 * reads a flag, ResetFields clears flags, and Dispose unsubscribes so the source stops referencing
 * the tracker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SharedUi.Validation;

public class FieldsEditionTracker : IDisposable
{

    private readonly INotifyPropertyChanged _notifiable;
    private readonly Dictionary<string, bool> _editedFields;

    public FieldsEditionTracker(INotifyPropertyChanged notifiable, params string[] watchedFields)
    {
        _notifiable = notifiable;
        // Duplicate names in watchedFields make ToDictionary throw.
        _editedFields = watchedFields.ToDictionary(k => k, v => false);
        _notifiable.PropertyChanged += NotifiablePropertyChanged;
    }

    private void NotifiablePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null PropertyName (all properties changed) names no single field, so nothing is marked.
        if (e.PropertyName is not null)
            EditField(e.PropertyName);
    }

    public bool Edited(string pName)
    {
        return _editedFields.ContainsKey(pName) && _editedFields[pName];
    }
    public bool E(string pName)
    {
        return Edited(pName);
    }

    public void ResetFields(params string[] pNames)
    {
        foreach (var propertyName in pNames)
        {
            if (_editedFields.ContainsKey(propertyName))
                _editedFields[propertyName] = false;
        }
    }

    private void EditField(string pName)
    {
        if (_editedFields.ContainsKey(pName))
            _editedFields[pName] = true;
    }

    public void Dispose()
    {
        _notifiable.PropertyChanged -= NotifiablePropertyChanged;
        // After disposal every query returns false.
        _editedFields.Clear();
    }
}
