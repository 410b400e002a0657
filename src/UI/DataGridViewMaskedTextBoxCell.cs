/*
 * Defines a text cell that hosts a DataGridViewMaskedTextBoxControl while editing and carries a
 * Mask string. The grid calls InitializeEditingControl when an edit starts and
 * DetachEditingControl when it ends.
 */
using System;
using System.Windows.Forms;

namespace UI
{
    public class DataGridViewMaskedTextBoxCell : DataGridViewTextBoxCell
    {
        private string mask_ = "";

        public DataGridViewMaskedTextBoxCell()
            : base()
        {
        }

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue,
            DataGridViewCellStyle dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            DataGridViewMaskedTextBoxControl ctl =
                this.DataGridView.EditingControl as DataGridViewMaskedTextBoxControl;

            if(ctl!= null)
            {
                // Null or DBNull values start the edit as the empty DefaultNewRowValue; any other
                // Value, a number or a date included, starts it as its text.
                if(this.Value == null || this.Value is System.DBNull)
                {
                    ctl.Text = (string)this.DefaultNewRowValue;
                }
                else
                {
                    ctl.Text = Convert.ToString(this.Value);
                }
            }
        }
        public override Type EditType
        {
            get { return typeof(DataGridViewMaskedTextBoxControl); }
        }

        public override Type ValueType
        {
            get { return typeof(string); }
        }
        
        public override object DefaultNewRowValue
        {
              get { return ""; }
        }

        public string Mask
        {
            get { return mask_; }
            set { mask_ = value; }
        }
        /// <summary>
        /// base.Clone creates the copy but does not know about mask_. Without this line, cells
        /// cloned from a template would lose their Mask.
        /// </summary>
        public override object Clone()
        {
            DataGridViewMaskedTextBoxCell c = base.Clone() as DataGridViewMaskedTextBoxCell;
            c.Mask = this.Mask;
            return c;
        }

        public override void DetachEditingControl()
        {
            DataGridView g = this.DataGridView;
            // Detaching when no grid or editing control is present throws
            // InvalidOperationException.
            if (g == null || g.EditingControl == null)
                throw new System.InvalidOperationException();

            System.Windows.Forms.MaskedTextBox mtb =
                g.EditingControl as System.Windows.Forms.MaskedTextBox;

            // The grid reuses one editing control across cells, so clearing its undo buffer stops
            // an undo in the next cell from restoring this cell's text.
            if(mtb != null)
                mtb.ClearUndo();

            base.DetachEditingControl();
        }
    }
}
