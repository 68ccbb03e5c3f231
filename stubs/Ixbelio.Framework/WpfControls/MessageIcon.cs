// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
namespace Ixbelio.WpfControls
{
    /// <summary>
    /// The icon a message window shows.
    /// </summary>
    public enum MessageIcon
    {
        None,
        Information,
        Question,
        Warning,
        Error
    }
}
