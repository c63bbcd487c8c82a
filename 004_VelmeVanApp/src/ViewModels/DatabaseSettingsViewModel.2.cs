/*
 * Copies a database's name, description and default user name into bindable properties when it is
 * constructed, and the generated Save command writes the edited values back to that same database
 * and marks it modified.
 */
using VelmeVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// ViewModel for editing database metadata: name, description,
/// and default username. Master key changes are handled by
/// <see cref="MasterKeyViewModel"/>.
/// </summary>
internal partial class DatabaseSettingsViewModel : ViewModelBase
{
	private readonly Database _database;

	[ObservableProperty]
	public partial string Name { get; set; }

	[ObservableProperty]
	public partial string Description { get; set; }

	[ObservableProperty]
	public partial string DefaultUserName { get; set; }

	public bool WasMasterKeyChanged { get; set; }

	public DatabaseSettingsViewModel(Database database)
	{
		// Save writes to this same instance.
		_database = database;

		Name = database.Name;
		Description = database.Description;
		DefaultUserName = database.DefaultUserName;
	}

	[RelayCommand]
	private void Save()
	{
        // A null edit is stored as an empty string, so the database never receives null metadata.
        _database.Name = Name ?? string.Empty;
		_database.Description = Description ?? string.Empty;
		_database.DefaultUserName = DefaultUserName ?? string.Empty;

		_database.MarkAsModified();
	}
}
