using System.Collections;
using System.Windows.Forms;

namespace VelbeNor
{
    /// <summary>
    /// This class is an implementation of the "IComparer" interface.
    /// </summary>
    public class ListViewCustomerColumnSorter : IComparer
    {
        /// <summary>
        /// Column index into SubItems, starting at 0, and the sort direction. Setting both does not
        /// re-sort the list by itself.
        /// </summary>
        private int m_columnToSort;
        private SortOrder m_orderOfSort;
        private CaseInsensitiveComparer m_objectCompare;

        /// <summary>
        /// Class constructor.  Initializes various elements
        /// </summary>
        public ListViewCustomerColumnSorter()
        {
            // Initialize the column to '0'
            m_columnToSort = 0;

            // Initialize the sort order to 'none'
            m_orderOfSort = SortOrder.None;

            // Initialize the CaseInsensitiveComparer object
            m_objectCompare = new CaseInsensitiveComparer();
        }

        /// <summary>
        /// This method is inherited from the IComparer interface.  It compares the two objects passed using a case insensitive comparison.
        /// </summary>
        /// <param name="x">First object to be compared</param>
        /// <param name="y">Second object to be compared</param>
        /// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and positive if 'x' is greater than 'y'</returns>
        public int Compare(object x, object y)
        {
            int compareResult;
            ListViewItem listviewX, listviewY;

            // Cast the objects to be compared to ListViewItem objects
            listviewX = (ListViewItem)x;
            listviewY = (ListViewItem)y;

            // Compare the two items
            compareResult = m_objectCompare.Compare(listviewX.SubItems[m_columnToSort].Text, listviewY.SubItems[m_columnToSort].Text);

            // Calculate correct return value based on object comparison
            if (m_orderOfSort == SortOrder.Ascending)
            {
                // Ascending sort is selected, return normal result of compare operation
                return compareResult;
            }
            else if (m_orderOfSort == SortOrder.Descending)
            {
                // Descending sort is selected, return negative result of compare operation
                return (-compareResult);
            }
            else
            {
                // Return '0' to indicate they are equal
                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
        /// </summary>
        public int SortColumn
        {
            set
            {
                m_columnToSort = value;
            }
            get
            {
                return m_columnToSort;
            }
        }

        /// <summary>
        /// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
        /// </summary>
        public SortOrder Order
        {
            set
            {
                m_orderOfSort = value;
            }
            get
            {
                return m_orderOfSort;
            }
        }
    }

    /// <summary>
    /// This class is an implementation of the "IComparer" interface.
    /// </summary>
    public class ListViewRidColumnSorter : IComparer
    {
        private int m_columnToSort;
        private SortOrder m_orderOfSort;
        private CaseInsensitiveComparer m_objectCompare;

        /// <summary>
        /// Class constructor.  Initializes various elements
        /// </summary>
        public ListViewRidColumnSorter()
        {
            // Initialize the column to '0'
            m_columnToSort = 0;

            // Initialize the sort order to 'none'
            m_orderOfSort = SortOrder.None;

            // Initialize the CaseInsensitiveComparer object
            m_objectCompare = new CaseInsensitiveComparer();
        }

        /// <summary>
        /// This method is inherited from the IComparer interface.  It compares the two objects passed using a case insensitive comparison.
        /// </summary>
        /// <param name="x">First object to be compared</param>
        /// <param name="y">Second object to be compared</param>
        /// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and positive if 'x' is greater than 'y'</returns>
        public int Compare(object x, object y)
        {
            int compareResult;
            ListViewItem listviewX, listviewY;

            // Cast the objects to be compared to ListViewItem objects
            listviewX = (ListViewItem)x;
            listviewY = (ListViewItem)y;

            // Compare the two items
            if (m_columnToSort == 1)
            {
                // Every item in this list must carry a PatrolRid in Tag when column 1 is sorted,
                // or the cast throws.
                PatrolRid itemX = (PatrolRid)listviewX.Tag;
                PatrolRid itemY = (PatrolRid)listviewY.Tag;

                // Column 1 is ordered by the event time stored in the item's Tag, not by its
                // display text, so the order stays chronological whatever the culture formats the
                // date as.
                if (itemX.Timet < itemY.Timet) compareResult = -1;
                else if (itemX.Timet > itemY.Timet) compareResult = 1;
                else compareResult = 0;
            }
            else
                compareResult = m_objectCompare.Compare(listviewX.SubItems[m_columnToSort].Text, listviewY.SubItems[m_columnToSort].Text);

            // Calculate correct return value based on object comparison
            if (m_orderOfSort == SortOrder.Ascending)
            {
                // Ascending sort is selected, return normal result of compare operation
                return compareResult;
            }
            else if (m_orderOfSort == SortOrder.Descending)
            {
                // Descending sort is selected, return negative result of compare operation
                return (-compareResult);
            }
            else
            {
                // Return '0' to indicate they are equal
                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
        /// </summary>
        public int SortColumn
        {
            set
            {
                m_columnToSort = value;
            }
            get
            {
                return m_columnToSort;
            }
        }

        /// <summary>
        /// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
        /// </summary>
        public SortOrder Order
        {
            set
            {
                m_orderOfSort = value;
            }
            get
            {
                return m_orderOfSort;
            }
        }
    }
}
