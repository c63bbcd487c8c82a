using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// <see cref="ObservableCollection{T}"/> with a one-event <see cref="ReplaceAll"/>.
/// The base class fires <see cref="INotifyCollectionChanged.CollectionChanged"/> with
/// <see cref="NotifyCollectionChangedAction.Add"/> once per inserted item, so bound
/// item controls react to every single insertion when a list is repopulated.
/// <see cref="ReplaceAll"/> collapses that to a single <see cref="NotifyCollectionChangedAction.Reset"/>
/// event.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is currently modifying this collection, matching
        // the base class guard.
        CheckReentrancy();
        // Writing through Items skips the per-item notifications the public Clear and Add would
        // raise.
        Items.Clear();
        foreach (T item in items)
        {
            Items.Add(item);
        }

        // Count and the indexer are announced before Reset so that bindings reading them after the
        // reset see the new contents. An empty sequence still raises all three events.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
