/*
 * Asks for an OK or Cancel answer, with a "don't warn me again" box the user can tick, and returns
 * both answers to the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Telronex {
    /// <summary>
    /// A confirmation with OK and Cancel and a "don't warn me again" box.
    /// </summary>
    public class MessageBoxForm : Form {
        private Label messageLabel;
        private CheckBox dontWarnCheckBox;
        private Button okButton;
        private Button cancelButton;

        public MessageBoxForm(string text, string caption) {
            InitializeComponent();
            messageLabel.Text = text;
            Text = caption;
        }

        /// <summary>
        /// Shows the confirmation modally. Item1 is the button pressed, Item2 whether the box was
        /// ticked.
        /// </summary>
        public static Tuple<DialogResult, bool> ShowDialog(string text, string caption) {
            using (var form = new MessageBoxForm(text, caption)) {
                // The check box is read after ShowDialog returns but before the using block
                // disposes the form. Esc or the title bar's close button also give Cancel.
                DialogResult result = form.ShowDialog();
                return Tuple.Create(result, form.dontWarnCheckBox.Checked);
            }
        }

        private void InitializeComponent() {
            messageLabel = new Label();
            dontWarnCheckBox = new CheckBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            messageLabel.Location = new Point(12, 12);
            messageLabel.Name = "messageLabel";
            messageLabel.Size = new Size(360, 60);
            messageLabel.TabIndex = 0;
            dontWarnCheckBox.AutoSize = true;
            dontWarnCheckBox.Location = new Point(12, 80);
            dontWarnCheckBox.Name = "dontWarnCheckBox";
            dontWarnCheckBox.Size = new Size(150, 17);
            dontWarnCheckBox.TabIndex = 3;
            dontWarnCheckBox.Text = "Don't warn me again";
            dontWarnCheckBox.UseVisualStyleBackColor = true;
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(216, 106);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 1;
            okButton.Text = "&OK";
            okButton.UseVisualStyleBackColor = true;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(297, 106);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 2;
            cancelButton.Text = "&Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(384, 141);
            Controls.Add(messageLabel);
            Controls.Add(dontWarnCheckBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MessageBoxForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
