using System.Windows.Forms;

namespace UI
{
    public class DataGridViewMaskedTextBoxColumn : DataGridViewColumn
    {
        public DataGridViewMaskedTextBoxColumn()
            : base(new DataGridViewMaskedTextBoxCell())
        {
        }

        /// <summary>
        /// Mask of the cell template, which every cell of the column is cloned from.
        /// </summary>
        public string Mask
        {
            get { return ((DataGridViewMaskedTextBoxCell)CellTemplate).Mask; }
            set { ((DataGridViewMaskedTextBoxCell)CellTemplate).Mask = value; }
        }
    }
}
