// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
namespace Ixbelio.WpfControls
{
    /// <summary>
    /// The buttons a message window shows.
    /// </summary>
    public enum MessageButtons
    {
        OK,
        OKCancel
    }
}
