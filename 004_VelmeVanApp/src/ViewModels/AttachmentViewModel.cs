using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Read-only view model for a binary attachment on an
/// entry: its file name (<see cref="Name"/>) and payload
/// length in bytes (<see cref="Length"/>).
/// </summary>
public sealed partial class AttachmentViewModel : ViewModelBase
{
    /// <summary>
    /// The generated Name property raises change notification, unlike Length, which never changes
    /// after construction.
    /// </summary>
    [ObservableProperty]
    private string _name;

    public AttachmentViewModel(string name, long length)
    {
        _name = name;
        Length = length;
    }

    /// <summary>
    /// Payload length in bytes.
    /// </summary>
    public long Length { get; }

    /// <summary>
    /// Pre-formatted size string ready for binding. Three
    /// tiers: sub-KiB shows raw bytes, sub-MiB shows at most one
    /// decimal of kB, otherwise at most one decimal of MB.
    /// </summary>
    public string Size
    {
        get
        {
            long bytes = Length;
            // Tiers use 1024 multiples though labelled kB and MB; 1536 gives "1.5 kB", 1048576
            // gives "1 MB", and 1023 stays "1023 B". Negative lengths fall into the bytes tier.
            return bytes switch
            {
                < 1024 => $"{bytes} B",
                < 1024 * 1024 => $"{bytes / 1024.0:0.#} kB",
                _ => $"{bytes / (1024.0 * 1024.0):0.#} MB",
            };
        }
    }
}
