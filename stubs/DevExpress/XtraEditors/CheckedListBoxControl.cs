// Stand-in for DevExpress.XtraEditors.CheckedListBoxControl (DevExpress XtraEditors library),
// written from this project's calls: a Windows Forms CheckedListBox whose items are
// CheckedListBoxItem objects carrying a value, a description and a check state.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// List of check boxes; the items keep their check state in step with the control.
    /// </summary>
    public class CheckedListBoxControl : CheckedListBox, ISupportInitialize
    {
        private readonly CheckedListBoxItemCollection m_Items;

        public CheckedListBoxControl()
        {
            m_Items = new CheckedListBoxItemCollection(this);
        }

        /// <summary>
        /// Horizontal scroll step in pixels.
        /// </summary>
        public int HorzScrollStep { get; set; }

        /// <summary>
        /// The items of the list.
        /// </summary>
        public new CheckedListBoxItemCollection Items
        {
            get { return m_Items; }
        }

        internal ObjectCollection BaseItems
        {
            get { return base.Items; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// The items of a CheckedListBoxControl. Enumerating reads each item's check state from the control.
    /// </summary>
    public class CheckedListBoxItemCollection : IEnumerable<CheckedListBoxItem>
    {
        private readonly CheckedListBoxControl m_Owner;

        internal CheckedListBoxItemCollection(CheckedListBoxControl owner)
        {
            m_Owner = owner;
        }

        public int Count
        {
            get { return m_Owner.BaseItems.Count; }
        }

        public void Add(CheckedListBoxItem item)
        {
            m_Owner.BaseItems.Add(item, item.CheckState);
        }

        public void AddRange(CheckedListBoxItem[] items)
        {
            foreach (CheckedListBoxItem item in items)
            {
                Add(item);
            }
        }

        public void Clear()
        {
            m_Owner.BaseItems.Clear();
        }

        public IEnumerator<CheckedListBoxItem> GetEnumerator()
        {
            for (int i = 0; i < m_Owner.BaseItems.Count; i++)
            {
                CheckedListBoxItem item = (CheckedListBoxItem)m_Owner.BaseItems[i];
                item.CheckState = m_Owner.GetItemCheckState(i);
                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
