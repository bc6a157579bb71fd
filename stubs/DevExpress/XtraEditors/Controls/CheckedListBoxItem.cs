// Stand-in for DevExpress.XtraEditors.Controls.CheckedListBoxItem (DevExpress XtraEditors
// library), written from this project's calls.
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>
    /// One entry of a CheckedListBoxControl: a value, the text shown for it and its check state.
    /// </summary>
    public class CheckedListBoxItem
    {
        public CheckedListBoxItem(object value)
            : this(value, null, CheckState.Unchecked)
        {
        }

        public CheckedListBoxItem(object value, string description)
            : this(value, description, CheckState.Unchecked)
        {
        }

        public CheckedListBoxItem(object value, string description, CheckState checkState)
        {
            Value = value;
            Description = description;
            CheckState = checkState;
        }

        public object Value { get; set; }

        public string Description { get; set; }

        public CheckState CheckState { get; set; }

        /// <summary>
        /// The text the list shows: the description, else the value.
        /// </summary>
        public override string ToString()
        {
            return Description ?? (Value == null ? string.Empty : Value.ToString());
        }
    }
}
