namespace VelmeVan.App.Services;

/// <summary>
/// Selects which columns the entry list shows.
/// </summary>
internal sealed class EntryColumnSettings
{
	/// <summary>
	/// All flags default to false, so a new instance shows none of these columns until set.
	/// </summary>
	public bool ShowUserName { get; set; }
	public bool ShowPassword { get; set; }
	public bool ShowUrl { get; set; }
	public bool ShowNotes { get; set; }
	public bool ShowTags { get; set; }
	public bool ShowTotp { get; set; }
}
