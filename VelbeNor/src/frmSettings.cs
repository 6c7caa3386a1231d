/*
 * Shows the stored preferences in a fixed dialog and writes back only those the user changed. The
 * constructor builds the controls, then copies each Setting property into its control, clamping
 * numbers to the control's range and an unknown locale index to entry 0. buttonOK's handler
 * compares each control with the same Setting object and calls a setter only where they differ.
 * The form then closes because buttonOK carries DialogResult.OK. Cancel and Esc close it with no
 * handler, so nothing is written.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VelbeNor
{
    /// <summary>
    /// Edits the preferences, one control per Setting property. OK saves each changed value
    /// through its setter; Cancel changes nothing. The locale takes effect at the next start.
    /// </summary>
    public class frmSettings : Form
    {
        /// <summary>
        /// The caller's own Setting instance, read in the constructor and written by
        /// buttonOK_Click, so the caller sees the new values on that object once the dialog closes.
        /// </summary>
        private Setting m_settings;
        private CheckBox checkBoxStartMinimized;
        private CheckBox checkBoxEnableBlink;
        private CheckBox checkBoxEnablePlaySound;
        private CheckBox checkBoxEnablePopup;
        private CheckBox checkBoxEnablePopupLimit;
        private NumericUpDown numericUpDownPopupLimit;
        private CheckBox checkBoxEnablePopupTimeLimit;
        private NumericUpDown numericUpDownPopupTimeLimit;
        private Label labelDayLimit;
        private NumericUpDown numericUpDownDayLimit;
        private Label labelAppDataFolder;
        private TextBox textBoxAppDataFolder;
        private Button buttonBrowse;
        private Label labelLocale;
        private ComboBox comboBoxLocale;
        private Button buttonOK;
        private Button buttonCancel;

        public frmSettings(Setting settings)
        {
            InitializeComponent();
            m_settings = settings;

            checkBoxStartMinimized.Checked = settings.StartMinimized;
            checkBoxEnableBlink.Checked = settings.EnableBlink;
            checkBoxEnablePlaySound.Checked = settings.EnablePlaySound;
            checkBoxEnablePopup.Checked = settings.EnablePopup;
            checkBoxEnablePopupLimit.Checked = settings.EnablePopupLimit;
            // PopupLimit's control sets only Minimum 1, so its Maximum is NumericUpDown's default
            // of 100: a stored 250 shows as 100 and a stored 0 as 1. Such a clamped value then
            // differs from the stored one, so OK writes the bound back even if the user never
            // touched the control.
            setWithinRange(numericUpDownPopupLimit, settings.PopupLimit);
            checkBoxEnablePopupTimeLimit.Checked = settings.EnablePopupTimeLimit;
            setWithinRange(numericUpDownPopupTimeLimit, settings.PopupTimeLimit);
            setWithinRange(numericUpDownDayLimit, settings.DayLimit);
            textBoxAppDataFolder.Text = settings.AppDataFolder;
            // Entry 0 is the system-language choice; a stored Locale of -1 or 9 shows it, and OK
            // then saves 0 since it differs.
            comboBoxLocale.SelectedIndex = settings.Locale >= 0 && settings.Locale < comboBoxLocale.Items.Count ? settings.Locale : 0;
        }

        /// <summary>
        /// A stored value outside the control's range would make it throw; it shows the nearest bound.
        /// </summary>
        private static void setWithinRange(NumericUpDown control, int value)
        {
            // The int converts to decimal for the comparison; with PopupTimeLimit's 1 to 3600, a
            // value of 5000 becomes 3600 and -3 becomes 1.
            control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, value));
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.SelectedPath = textBoxAppDataFolder.Text;
            // Starts at the folder typed in the box; on Cancel the box keeps its text, and nothing
            // is stored until OK.
            if (dialog.ShowDialog(this) == DialogResult.OK)
                textBoxAppDataFolder.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// Each setter writes the registry, so only the values that changed are set.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (m_settings.StartMinimized != checkBoxStartMinimized.Checked)
                m_settings.StartMinimized = checkBoxStartMinimized.Checked;
            if (m_settings.EnableBlink != checkBoxEnableBlink.Checked)
                m_settings.EnableBlink = checkBoxEnableBlink.Checked;
            if (m_settings.EnablePlaySound != checkBoxEnablePlaySound.Checked)
                m_settings.EnablePlaySound = checkBoxEnablePlaySound.Checked;
            if (m_settings.EnablePopup != checkBoxEnablePopup.Checked)
                m_settings.EnablePopup = checkBoxEnablePopup.Checked;
            if (m_settings.EnablePopupLimit != checkBoxEnablePopupLimit.Checked)
                m_settings.EnablePopupLimit = checkBoxEnablePopupLimit.Checked;
            if (m_settings.PopupLimit != (int)numericUpDownPopupLimit.Value)
                m_settings.PopupLimit = (int)numericUpDownPopupLimit.Value;
            if (m_settings.EnablePopupTimeLimit != checkBoxEnablePopupTimeLimit.Checked)
                m_settings.EnablePopupTimeLimit = checkBoxEnablePopupTimeLimit.Checked;
            if (m_settings.PopupTimeLimit != (int)numericUpDownPopupTimeLimit.Value)
                m_settings.PopupTimeLimit = (int)numericUpDownPopupTimeLimit.Value;
            if (m_settings.DayLimit != (int)numericUpDownDayLimit.Value)
                m_settings.DayLimit = (int)numericUpDownDayLimit.Value;
            if (m_settings.AppDataFolder != textBoxAppDataFolder.Text)
                m_settings.AppDataFolder = textBoxAppDataFolder.Text;
            if (m_settings.Locale != comboBoxLocale.SelectedIndex)
                m_settings.Locale = comboBoxLocale.SelectedIndex;
        }

        /// <summary>
        /// Texts come from Properties.strings, so they follow the current language. BeginInit and
        /// EndInit around the NumericUpDown setup hold back range checks until both bounds are set.
        /// The resulting ranges are PopupLimit 1 to 100, PopupTimeLimit 1 to 3600, and DayLimit 0
        /// (the default Minimum) to 3650.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkBoxStartMinimized = new System.Windows.Forms.CheckBox();
            this.checkBoxEnableBlink = new System.Windows.Forms.CheckBox();
            this.checkBoxEnablePlaySound = new System.Windows.Forms.CheckBox();
            this.checkBoxEnablePopup = new System.Windows.Forms.CheckBox();
            this.checkBoxEnablePopupLimit = new System.Windows.Forms.CheckBox();
            this.numericUpDownPopupLimit = new System.Windows.Forms.NumericUpDown();
            this.checkBoxEnablePopupTimeLimit = new System.Windows.Forms.CheckBox();
            this.numericUpDownPopupTimeLimit = new System.Windows.Forms.NumericUpDown();
            this.labelDayLimit = new System.Windows.Forms.Label();
            this.numericUpDownDayLimit = new System.Windows.Forms.NumericUpDown();
            this.labelAppDataFolder = new System.Windows.Forms.Label();
            this.textBoxAppDataFolder = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.labelLocale = new System.Windows.Forms.Label();
            this.comboBoxLocale = new System.Windows.Forms.ComboBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPopupLimit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPopupTimeLimit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDayLimit)).BeginInit();
            this.SuspendLayout();
            // 
            // checkBoxStartMinimized
            // 
            this.checkBoxStartMinimized.Location = new System.Drawing.Point(12, 12);
            this.checkBoxStartMinimized.Name = "checkBoxStartMinimized";
            this.checkBoxStartMinimized.Size = new System.Drawing.Size(300, 24);
            this.checkBoxStartMinimized.Text = Properties.strings.frmSettingsStartMinimized;
            // 
            // checkBoxEnableBlink
            // 
            this.checkBoxEnableBlink.Location = new System.Drawing.Point(12, 40);
            this.checkBoxEnableBlink.Name = "checkBoxEnableBlink";
            this.checkBoxEnableBlink.Size = new System.Drawing.Size(300, 24);
            this.checkBoxEnableBlink.Text = Properties.strings.frmSettingsEnableBlink;
            // 
            // checkBoxEnablePlaySound
            // 
            this.checkBoxEnablePlaySound.Location = new System.Drawing.Point(12, 68);
            this.checkBoxEnablePlaySound.Name = "checkBoxEnablePlaySound";
            this.checkBoxEnablePlaySound.Size = new System.Drawing.Size(300, 24);
            this.checkBoxEnablePlaySound.Text = Properties.strings.frmSettingsEnablePlaySound;
            // 
            // checkBoxEnablePopup
            // 
            this.checkBoxEnablePopup.Location = new System.Drawing.Point(12, 96);
            this.checkBoxEnablePopup.Name = "checkBoxEnablePopup";
            this.checkBoxEnablePopup.Size = new System.Drawing.Size(300, 24);
            this.checkBoxEnablePopup.Text = Properties.strings.frmSettingsEnablePopup;
            // 
            // checkBoxEnablePopupLimit
            // 
            this.checkBoxEnablePopupLimit.Location = new System.Drawing.Point(12, 124);
            this.checkBoxEnablePopupLimit.Name = "checkBoxEnablePopupLimit";
            this.checkBoxEnablePopupLimit.Size = new System.Drawing.Size(300, 24);
            this.checkBoxEnablePopupLimit.Text = Properties.strings.frmSettingsEnablePopupLimit;
            // 
            // numericUpDownPopupLimit
            // 
            this.numericUpDownPopupLimit.Location = new System.Drawing.Point(320, 124);
            this.numericUpDownPopupLimit.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownPopupLimit.Name = "numericUpDownPopupLimit";
            this.numericUpDownPopupLimit.Size = new System.Drawing.Size(80, 20);
            // 
            // checkBoxEnablePopupTimeLimit
            // 
            this.checkBoxEnablePopupTimeLimit.Location = new System.Drawing.Point(12, 152);
            this.checkBoxEnablePopupTimeLimit.Name = "checkBoxEnablePopupTimeLimit";
            this.checkBoxEnablePopupTimeLimit.Size = new System.Drawing.Size(300, 24);
            this.checkBoxEnablePopupTimeLimit.Text = Properties.strings.frmSettingsEnablePopupTimeLimit;
            // 
            // numericUpDownPopupTimeLimit
            // 
            this.numericUpDownPopupTimeLimit.Location = new System.Drawing.Point(320, 152);
            this.numericUpDownPopupTimeLimit.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
            this.numericUpDownPopupTimeLimit.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownPopupTimeLimit.Name = "numericUpDownPopupTimeLimit";
            this.numericUpDownPopupTimeLimit.Size = new System.Drawing.Size(80, 20);
            // 
            // labelDayLimit
            // 
            this.labelDayLimit.Location = new System.Drawing.Point(12, 182);
            this.labelDayLimit.Name = "labelDayLimit";
            this.labelDayLimit.Size = new System.Drawing.Size(300, 20);
            this.labelDayLimit.Text = Properties.strings.frmSettingsDayLimit;
            // 
            // numericUpDownDayLimit
            // 
            this.numericUpDownDayLimit.Location = new System.Drawing.Point(320, 180);
            this.numericUpDownDayLimit.Maximum = new decimal(new int[] { 3650, 0, 0, 0 });
            this.numericUpDownDayLimit.Name = "numericUpDownDayLimit";
            this.numericUpDownDayLimit.Size = new System.Drawing.Size(80, 20);
            // 
            // labelAppDataFolder
            // 
            this.labelAppDataFolder.Location = new System.Drawing.Point(12, 212);
            this.labelAppDataFolder.Name = "labelAppDataFolder";
            this.labelAppDataFolder.Size = new System.Drawing.Size(108, 20);
            this.labelAppDataFolder.Text = Properties.strings.frmSettingsAppDataFolder;
            // 
            // textBoxAppDataFolder
            // 
            this.textBoxAppDataFolder.Location = new System.Drawing.Point(120, 210);
            this.textBoxAppDataFolder.Name = "textBoxAppDataFolder";
            this.textBoxAppDataFolder.Size = new System.Drawing.Size(240, 20);
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(366, 208);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(34, 23);
            this.buttonBrowse.Text = "...";
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // labelLocale
            // 
            this.labelLocale.Location = new System.Drawing.Point(12, 242);
            this.labelLocale.Name = "labelLocale";
            this.labelLocale.Size = new System.Drawing.Size(108, 20);
            this.labelLocale.Text = Properties.strings.frmSettingsLocale;
            // 
            // comboBoxLocale: the index is the Locale value that Program.Main applies.
            // 
            this.comboBoxLocale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLocale.Items.AddRange(new object[] {
            Properties.strings.frmSettingsLocaleSystem,
            "English (en-US)",
            "Italiano (it-IT)",
            "Deutsch (de-DE)",
            "Nederlands (nl-NL)",
            "Français (fr-FR)"});
            this.comboBoxLocale.Location = new System.Drawing.Point(120, 240);
            this.comboBoxLocale.Name = "comboBoxLocale";
            this.comboBoxLocale.Size = new System.Drawing.Size(280, 21);
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(244, 276);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.Text = Properties.strings.frmSettingsOK;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(325, 276);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.Text = Properties.strings.frmSettingsCancel;
            // 
            // frmSettings
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(412, 311);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.checkBoxStartMinimized, this.checkBoxEnableBlink, this.checkBoxEnablePlaySound,
            this.checkBoxEnablePopup, this.checkBoxEnablePopupLimit, this.numericUpDownPopupLimit,
            this.checkBoxEnablePopupTimeLimit, this.numericUpDownPopupTimeLimit, this.labelDayLimit,
            this.numericUpDownDayLimit, this.labelAppDataFolder, this.textBoxAppDataFolder,
            this.buttonBrowse, this.labelLocale, this.comboBoxLocale, this.buttonOK, this.buttonCancel});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = Properties.strings.frmSettingsTitle;
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPopupLimit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPopupTimeLimit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDayLimit)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
