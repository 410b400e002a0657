/*
 * Edits masked text inside a DataGridView cell. The grid sets EditingControlDataGridView and the
 * row index, applies the cell style, then calls PrepareEditingControlForEdit, which copies the
 * Mask of the current cell because the grid reuses one editing control for many cells. Each text
 * change marks the control as changed and reports the current cell dirty, and the grid then reads
 * Text back as the formatted value.
 */
using System;
using System.Windows.Forms;

namespace UI
{
    /// <summary>
    /// The editing control of DataGridViewMaskedTextBoxCell; it takes the Mask of the cell being
    /// edited.
    /// </summary>
    public class DataGridViewMaskedTextBoxControl : MaskedTextBox, IDataGridViewEditingControl
    {
        public DataGridView EditingControlDataGridView { get; set; }

        public int EditingControlRowIndex { get; set; }

        public bool EditingControlValueChanged { get; set; }

        public object EditingControlFormattedValue
        {
            get { return Text; }
            // Convert.ToString turns a null value into an empty string.
            set { Text = Convert.ToString(value); }
        }

        public Cursor EditingPanelCursor
        {
            get { return Cursor; }
        }

        public bool RepositionEditingControlOnValueChange
        {
            get { return false; }
        }

        public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
        {
            return Text;
        }

        public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
        {
            Font = dataGridViewCellStyle.Font;
            ForeColor = dataGridViewCellStyle.ForeColor;
            BackColor = dataGridViewCellStyle.BackColor;
        }

        public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
        {
            // Modifier bits are masked off. The box keeps caret-movement keys for itself, and any
            // other key goes to the grid whenever the grid asks for it, for example arrows up and
            // down, Tab or Enter to change cells.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                case Keys.Delete:
                    return true;
            }
            return !dataGridViewWantsInputKey;
        }

        public void PrepareEditingControlForEdit(bool selectAll)
        {
            // When the current cell is of another type, the mask of the previous edit stays.
            DataGridViewMaskedTextBoxCell cell = EditingControlDataGridView.CurrentCell as DataGridViewMaskedTextBoxCell;
            if (cell != null)
                Mask = cell.Mask;
            if (selectAll)
                SelectAll();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            EditingControlValueChanged = true;
            // Text can change before the grid has attached the control, so the grid is told only
            // once it is set.
            if (EditingControlDataGridView != null)
                EditingControlDataGridView.NotifyCurrentCellDirty(true);
        }
    }
}
