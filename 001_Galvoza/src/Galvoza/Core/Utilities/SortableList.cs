using System;
using System.Collections;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    /// A list kept in ascending order by the items' IComparable.CompareTo, so index 0 is always
    /// the smallest item. Items that compare equal keep the order they were added in.
    /// </summary>
    internal class SortableList
    {
        private readonly ArrayList m_items = new ArrayList();

        public int Count
        {
            get { return m_items.Count; }
        }

        public object this[int index]
        {
            get { return m_items[index]; }
        }

        public void Add(IComparable item)
        {
            // insert after the last item that is not greater than the new one
            int index = m_items.Count;
            while (index > 0 && item.CompareTo(m_items[index - 1]) < 0)
            {
                index--;
            }
            m_items.Insert(index, item);
        }

        public void Remove(object item)
        {
            m_items.Remove(item);
        }

        public void Clear()
        {
            m_items.Clear();
        }
    }
}
