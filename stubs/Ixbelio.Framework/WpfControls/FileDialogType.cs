// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
namespace Ixbelio.WpfControls
{
    /// <summary>
    /// The kind of file dialog WindowController.CreateFileDialog makes.
    /// </summary>
    public enum FileDialogType
    {
        Open,
        Save
    }
}
