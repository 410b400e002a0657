/*
 * Asks for a date in a modal dialog with a picker and OK, Cancel and an optional Empty button in
 * an auto-sized flow panel. Date carries the result. OK stores the picker's day without its time,
 * Empty stores null, and both close with DialogResult.OK, so a caller that sets UseEmpty must
 * check Date for null. Setting Date before showing the dialog presets the picker, and Cancel
 * leaves Date as it was.
 */
using System;
using System.Windows.Forms;

namespace Utils
{
    public class Dialog
    {
        /// <summary>
        /// Asks for a date; with UseEmpty an "Empty" choice closes with OK and a null Date.
        /// </summary>
        public class AskDate : Form
        {
            DateTimePicker picker_ = new DateTimePicker();
            Button empty_ = new Button();
            bool useEmpty_ = false;
            /// <summary>
            /// Starts at today so Date has a value if it is read before any choice.
            /// </summary>
            DTime date_ = DTime.Today;

            public AskDate()
            {
                Text = "Date";
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                Button ok = new Button();
                ok.Text = "OK";
                ok.DialogResult = DialogResult.OK;
                // .Date drops the time of day the picker may carry.
                ok.Click += (s, e) => date_ = new DTime(picker_.Value.Date);
                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                empty_.Text = "Empty";
                empty_.DialogResult = DialogResult.OK;
                empty_.Visible = false;
                empty_.Click += (s, e) => date_ = null;
                FlowLayoutPanel panel = new FlowLayoutPanel();
                panel.AutoSize = true;
                panel.Controls.AddRange(new Control[] { picker_, ok, empty_, cancel });
                Controls.Add(panel);
                AcceptButton = ok;
                CancelButton = cancel;
            }

            public bool UseEmpty
            {
                get { return useEmpty_; }
                // The flag and the button's visibility are always set together.
                set { useEmpty_ = empty_.Visible = value; }
            }

            public DTime Date
            {
                get { return date_; }
                // The value must not be null, since the picker is set from value.Value.
                set { date_ = value; picker_.Value = value.Value; }
            }
        }
    }
}
