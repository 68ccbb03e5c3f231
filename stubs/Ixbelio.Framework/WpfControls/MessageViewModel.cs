// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using Ixbelio.Framework;

namespace Ixbelio.WpfControls
{
    /// <summary>
    /// A message box shown through WindowController (usually modal); read OK afterwards to know
    /// whether the user pressed OK.
    /// </summary>
    public class MessageViewModel : OkCancelViewModel
    {
        /// <summary>
        /// Creates the message; the caption is also the window title. isSelectable lets the
        /// window make the text selectable (every caller passes false, the default).
        /// </summary>
        public MessageViewModel(string message, string caption, MessageButtons buttons = MessageButtons.OK, MessageIcon icon = MessageIcon.None, bool isSelectable = false)
        {
            this.Message = message;
            this.Caption = caption;
            this.Name = caption;
            this.Buttons = buttons;
            this.Icon = icon;
            this.IsSelectable = isSelectable;
        }

        /// <summary>
        /// The message text.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// The caption (window title).
        /// </summary>
        public string Caption { get; }

        /// <summary>
        /// The buttons shown.
        /// </summary>
        public MessageButtons Buttons { get; }

        /// <summary>
        /// The icon shown.
        /// </summary>
        public MessageIcon Icon { get; }

        /// <summary>
        /// Whether the window lets the user select (and so copy) the message text.
        /// </summary>
        public bool IsSelectable { get; }

        /// <summary>
        /// True when a Cancel button is shown.
        /// </summary>
        public bool HasCancel
        {
            get
            {
                return this.Buttons == MessageButtons.OKCancel;
            }
        }

        /// <summary>
        /// True once the user pressed OK; Cancel or closing the window leaves it false.
        /// </summary>
        public bool OK { get; private set; }

        /// <summary>
        /// The OK button: records OK and closes.
        /// </summary>
        protected override void Continue()
        {
            this.OK = true;
            this.NotifyPropertyChanged(nameof(this.OK));
            base.Continue();
        }
    }
}
