/*
 * Builds a modal form that stacks labelled input controls top to bottom at a running vertical
 * offset, then reads the entered values back by string key. Each Add method creates a label and a
 * control, places them at the current offset, advances that offset, and registers a nested item
 * wrapper in a hashtable under the caller's key. Enable links let a text or check item switch
 * other items on or off whenever its content changes. On load the client height is set to fit the
 * last row plus the OK button, and every item's enable state is applied once. Getters look up the
 * key and throw if it is missing or the control kind does not match the requested value.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace QUATELIN.GenUtils
{
    public class QueryDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// NumBox and PullDownBox items are never hooked to change events, so they can be enabled
        /// by other items but never drive enable links themselves.
        /// </summary>
        public enum ControlType {TextBox, ComboBox, PullDownBox, CheckBox, NumBox, BrowseBox, Label, None};

        private const int X_CONTROL_BUFFER = 8;
        private const int X_BUTTON_WIDTH = 24;
        private const int Y_CONTROL_BUFFER = 4;
        private const int Y_CONTROL_HEIGHT = 20;
        /// <summary>
        /// Despite the constant-style name this is the label column width. It starts at 80 and the
        /// constructors may replace it.
        /// </summary>
        private int X_LABEL_SIZE = 80;

        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// Maps each query key to its QueryItem. Hashtable.Add throws on a duplicate or null key.
        /// </summary>
        Hashtable m_zItemsTable = null;
        /// <summary>
        /// Top of the next row. It starts at one Y_CONTROL_BUFFER, every Add method advances it,
        /// and QueryDialog_Load uses it to size the form.
        /// </summary>
        private int m_nPositionY = 4;

        /// <summary>
        /// Wraps one input control with its kind and the list of items whose Enabled state follows
        /// this control's content.
        /// </summary>
        protected class QueryItem
        {
            public ControlType             Type         { get { return m_eControlType; } }
            public System.Windows.Forms.Control QueryControl { get { return m_zControl;     } }

            private ControlType              m_eControlType = ControlType.None; 
            private System.Windows.Forms.Control m_zControl        = null;

            private System.Collections.ArrayList m_alEnableControls = new System.Collections.ArrayList();

            public object Tag = null;
            /// <summary>
            /// The counter is static, so it is shared by every QueryItem. The constructors reset it
            /// so each dialog numbers its inputs from 0, while OK and Cancel use 65000 and 65001 to
            /// stay last.
            /// </summary>
            private static int m_nTabIndex = 0;

            public QueryItem(  ControlType eControlType, System.Windows.Forms.Control zControl )
            {
                m_eControlType      = eControlType;
                m_zControl          = zControl;

                // Tab order follows creation order. Labels are not wrapped and take no index from
                // this counter.
                m_zControl.TabIndex = m_nTabIndex++;

                // Subscribes only for the kinds that UpdateEnableStates evaluates. Any other kind
                // would return early there anyway.
                switch( eControlType )
                {
                    case ControlType.TextBox:
                    case ControlType.ComboBox:
                    case ControlType.BrowseBox:
                        zControl.TextChanged += new System.EventHandler( QueryItem_TextChanged );
                        break;

                    case ControlType.CheckBox:
                        ((CheckBox)zControl).CheckedChanged += new System.EventHandler( QueryItem_CheckedChanged );
                        break;
                }
            }

            static public void ResetTabIndex() { m_nTabIndex = 0; }

            /// <summary>
            /// Contains uses reference equality here, so the same item is linked at most once. The
            /// new link takes effect at the next change event or when the form loads.
            /// </summary>
            public void AddEnableControl( QueryItem zItem )
            {
                if( !m_alEnableControls.Contains(zItem) )
                {
                    m_alEnableControls.Add( zItem );
                }
            }

            private void QueryItem_TextChanged( object sender, System.EventArgs e )
            {
                UpdateEnableStates();
            }

            private void QueryItem_CheckedChanged( object sender, System.EventArgs e )
            {
                UpdateEnableStates();
            }

            /// <summary>
            /// A non-empty Text or a checked box enables every linked item, otherwise all of them
            /// are disabled. For example, clearing a text box disables its dependents. Changing
            /// Enabled does not change a dependent's text or check state, so that dependent's own
            /// dependents are not re-evaluated here.
            /// </summary>
            public void UpdateEnableStates()
            {
                bool bEnableStatus = true;
                QueryItem zQI = null;

                switch( m_eControlType )
                {
                    case  ControlType.TextBox:
                    case  ControlType.ComboBox:
                    case  ControlType.BrowseBox:
                        bEnableStatus = (m_zControl.Text.Length > 0);
                        break;
                    
                    case  ControlType.CheckBox:
                        bEnableStatus = ((CheckBox)m_zControl).Checked;
                        break;

                    // Other kinds leave their dependents untouched.
                    default:
                        return;
                }

                for( int i = 0; i < m_alEnableControls.Count; i++ )
                {
                    zQI           = (QueryItem)m_alEnableControls[i];
                    zQI.m_zControl.Enabled = bEnableStatus;

                    switch( zQI.m_eControlType )
                    {
                        // A browse item's Tag holds its "..." button, set in AddBrowseBox, so the
                        // button is toggled together with its text box.
                        case ControlType.BrowseBox:
                            ((Button)zQI.Tag).Enabled = bEnableStatus;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The label column becomes a quarter of the requested width, for example 400 gives 100.
        /// Size sets the outer width, while the rows are laid out against ClientSize.Width.
        /// </summary>
        public QueryDialog( string sTitle, int nWidth )
        {
            InitializeComponent();
            m_zItemsTable = new Hashtable();

            Text = sTitle;
            Size = new Size( nWidth, Size.Height );

            X_LABEL_SIZE = (int)(nWidth * 0.25);

            QueryItem.ResetTabIndex();
        }

        public QueryDialog( string sTitle, int nWidth, int nLabelWidth )
        {
            InitializeComponent();
            m_zItemsTable = new Hashtable();

            Text = sTitle;
            Size = new Size( nWidth, Size.Height );

            // The label width is accepted only when it is strictly between 0 and nWidth. Otherwise
            // the default of 80 stays.
            if( 0 < nLabelWidth && nLabelWidth < nWidth )
            {
                X_LABEL_SIZE = nLabelWidth;
            }

            QueryItem.ResetTabIndex();
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
            {
                components.Dispose();
            }

            base.Dispose( disposing );
        }

        /// <summary>
        /// The buttons start in a 496 by 237 client area and are anchored bottom-right, so they
        /// follow the bottom edge when QueryDialog_Load changes the height. AcceptButton and
        /// CancelButton bind Enter and Esc to them.
        /// </summary>
        void InitializeComponent()
        {
            this.btnOK      = new System.Windows.Forms.Button();
            this.btnCancel  = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor   = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnOK.Location = new System.Drawing.Point(352, 208);
            this.btnOK.Name     = "btnOK";
            this.btnOK.Size     = new System.Drawing.Size(64, 23);
            this.btnOK.TabIndex = 65000;
            this.btnOK.Text     = "OK";
            this.btnOK.Click   += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor        = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnCancel.DialogResult  = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location      = new System.Drawing.Point(424, 208);
            this.btnCancel.Name          = "btnCancel";
            this.btnCancel.Size          = new System.Drawing.Size(64, 23);
            this.btnCancel.TabIndex      = 65001;
            this.btnCancel.Text          = "Cancel";
            this.btnCancel.Click        += new System.EventHandler(this.btnCancel_Click);
            // 
            // QueryDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = btnCancel;
            this.ClientSize = new System.Drawing.Size(496, 237);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "QueryDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "QueryDialog";
            this.Load += new System.EventHandler(this.QueryDialog_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Adds a full-width text row with a caller-chosen height. It is not put in the table, so
        /// it has no key and no value. The MiddleLeft alignment replaces the MiddleRight set by
        /// CreateLabel.
        /// </summary>
        public void AddLabel( string sLabel, int nHeight )
        {
            Label zLabel = CreateLabel( sLabel );
            zLabel.Anchor |= AnchorStyles.Left | AnchorStyles.Right;
            zLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            zLabel.Size      = new Size( ClientSize.Width - 2*X_CONTROL_BUFFER, nHeight );

            m_nPositionY += zLabel.Height + Y_CONTROL_BUFFER;

            Controls.Add( zLabel );
        }

        public void AddVerticalSpace( int nHeight )
        {
            m_nPositionY += nHeight;
        }

        public void AddCheckBox( string sLabel, bool bCheckDefault, string sQueryKey )
        {
            Label    zLabel = CreateLabel( sLabel );
            CheckBox zCheckbox = new CheckBox();
            zCheckbox.Checked = bCheckDefault;
            SetupControl( zCheckbox, zLabel, ControlType.CheckBox, true, sQueryKey );
        }

        /// <summary>
        /// The default is applied only when it lies within the range. Otherwise Value is whatever
        /// NumericUpDown holds after Minimum and Maximum are assigned.
        /// </summary>
        public void AddNumericBox( string sLabel, decimal dDefault, decimal dMin, decimal dMax, string sQueryKey )
        {
            Label           zLabel  = CreateLabel( sLabel );
            NumericUpDown   zNUD = new NumericUpDown();
            zNUD.Minimum = dMin;
            zNUD.Maximum = dMax;
            if( dMin <= dDefault && dMax >= dDefault )
            {
                zNUD.Value   = dDefault;
            }
            SetupControl( zNUD, zLabel, ControlType.NumBox, true, sQueryKey );
        }

        public void AddTextBox( string sLabel, string sDefaultValue, string sQueryKey )
        {
            AddTextBox( sLabel, sDefaultValue, false, 0, sQueryKey );
        }

        public void AddMultiLineTextBox( string sLabel, string sDefaultValue, int nHeight, string sQueryKey )
        {
            AddTextBox( sLabel, sDefaultValue, true, nHeight, sQueryKey );
        }

        /// <summary>
        /// Both variants span the client width minus two buffers and the label column: with a 496
        /// client width and an 80 label, 496 - (16 + 88) = 392. SetupControl is told not to resize,
        /// so the multiline height set here is kept.
        /// </summary>
        private void AddTextBox( string sLabel, string sDefaultValue, bool bMultiLine, int nHeight, string sQueryKey )
        {
            Label   zLabel   = CreateLabel( sLabel );
            TextBox zTextBox = new TextBox();
            zTextBox.Multiline = bMultiLine;
            zTextBox.Text      = sDefaultValue;

            if( bMultiLine )
            {
                zTextBox.AcceptsReturn = true;
                zTextBox.Size          = new Size( ClientSize.Width - (2*X_CONTROL_BUFFER + GetLabelWidth(zLabel)), nHeight );
                zTextBox.ScrollBars    = ScrollBars.Both;
                zTextBox.WordWrap      = false;
            }
            else
            {
                zTextBox.Size          = new Size( ClientSize.Width - (2*X_CONTROL_BUFFER + GetLabelWidth(zLabel)), Y_CONTROL_HEIGHT );
            }

            SetupControl( zTextBox, zLabel, ControlType.TextBox, false, sQueryKey );
        }

        public void AddComboBox( string sLabel, string[] arrayEntries, int nDefaultIndex, string sQueryKey )
        {
            AddComboBox( sLabel, arrayEntries, nDefaultIndex, false, sQueryKey );
        }

        public void AddPullDownBox( string sLabel, string[] arrayEntries, int nDefaultIndex, string sQueryKey )
        {
            AddComboBox( sLabel, arrayEntries, nDefaultIndex, true, sQueryKey );
        }

        /// <summary>
        /// An index below the entry count is used as given, and -1 leaves nothing selected. An
        /// index at or past the count falls back to the first entry, and an empty list stays
        /// unselected.
        /// </summary>
        private void AddComboBox( string sLabel, string[] arrayEntries, int nDefaultIndex, bool bPulldown, string sQueryKey )
        {
            Label    zLabel   = CreateLabel( sLabel );
            ComboBox zComboBox = new ComboBox();

            for( int i = 0; i < arrayEntries.Length; i++ )
            {
                zComboBox.Items.Add( arrayEntries[i] );
            }

            if(  zComboBox.Items.Count > nDefaultIndex )
            {
                zComboBox.SelectedIndex = nDefaultIndex;
            }
            else if( 0 < zComboBox.Items.Count )
            {
                zComboBox.SelectedIndex = 0;
            }

            // DropDownList limits input to the listed entries. Because the item is registered as
            // PullDownBox, GetString rejects it and only GetIndex reads it.
            if( bPulldown )
            {
                zComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                SetupControl( zComboBox, zLabel, ControlType.PullDownBox, true, sQueryKey );
            }
            else
            {
                zComboBox.DropDownStyle = ComboBoxStyle.DropDown;
                SetupControl( zComboBox, zLabel, ControlType.ComboBox, true, sQueryKey );
            }
        }

        /// <summary>
        /// Puts the control just right of the label column on the current row, adds the label, and
        /// advances the offset by the taller of the two plus a buffer. With bApplySize the width
        /// becomes client width minus label column minus two buffers, for example 496 - 88 - 16 =
        /// 392.
        /// </summary>
        private void SetupControl( System.Windows.Forms.Control zControl, Label zLabel, ControlType eType, bool bApplySize, string sQueryKey )
        {
            QueryItem zItem = null;

            if( null != zLabel )
            {
                if( bApplySize )
                {
                    zControl.Size     = new Size( ClientSize.Width - GetLabelWidth(zLabel) - 2*X_CONTROL_BUFFER, zControl.Size.Height );
                }
                zControl.Location = new Point( zLabel.Location.X + GetLabelWidth(zLabel), m_nPositionY );

                Controls.Add( zLabel );

                m_nPositionY += GetGreatestHeight( zLabel, zControl ) + Y_CONTROL_BUFFER;
            }
            
            // The Left and Right anchors let the control stretch with the form once AllowResize is
            // used.
            zControl.Anchor |= (AnchorStyles.Left | AnchorStyles.Right);

            Controls.Add( zControl );

            // Registration comes last. A duplicate key makes Hashtable.Add throw after the label
            // and control are already on the form.
            zItem = new QueryItem( eType, zControl );

            m_zItemsTable.Add( sQueryKey, zItem );
        }

        /// <summary>
        /// An empty filter is what zButton_Click uses to pick a folder browser over a file dialog.
        /// </summary>
        public void AddFolderBrowseBox( string sLabel, string sDefault, string sQueryKey )
        {
            AddBrowseBox( sLabel, sDefault, string.Empty, sQueryKey );
        }

        public void AddFileBrowseBox( string sLabel, string sDefault, string sFilter, string sQueryKey )
        {
            AddBrowseBox( sLabel, sDefault, sFilter, sQueryKey );
        }

        /// <summary>
        /// The controls link through Tags: the text box holds the filter, the button holds the text
        /// box, and the item holds the button. zButton_Click and UpdateEnableStates follow these
        /// links. With an 80 label the text box starts at 96, matching SetupControl's 8 + 88. It is
        /// 496 - (96 + 24 + 16) = 360 wide, and the button sits at 496 - 32 = 464.
        /// </summary>
        private void AddBrowseBox( string sLabel, string sDefault, string sFilter, string sQueryKey )
        {
            QueryItem zItem = null;

            Label   zLabel    = CreateLabel( sLabel );
            Button  zButton   = new Button();
            TextBox zTextBox  = new TextBox();

            zTextBox.Text      = sDefault;
            zTextBox.Location  = new Point( GetLabelWidth(zLabel) + X_CONTROL_BUFFER, m_nPositionY ); 
            zTextBox.Size      = new Size( ClientSize.Width - (zTextBox.Location.X + X_BUTTON_WIDTH + 2*X_CONTROL_BUFFER), Y_CONTROL_HEIGHT );
            zTextBox.Tag       = sFilter;
            zTextBox.Anchor   |= AnchorStyles.Left | AnchorStyles.Right;

            zButton.Text       = "...";
            zButton.Size       = new Size( X_BUTTON_WIDTH, Y_CONTROL_HEIGHT );
            zButton.Location   = new Point( ClientSize.Width - (zButton.Size.Width + X_CONTROL_BUFFER), m_nPositionY );
            zButton.Tag        = zTextBox;
            zButton.Anchor     = AnchorStyles.Top | AnchorStyles.Right;
            zButton.Click     += new System.EventHandler( this.zButton_Click );

            Controls.Add( zLabel );
            Controls.Add( zTextBox );
            Controls.Add( zButton );

            // Only the text box height advances the offset, since label and button share the same
            // 20-pixel height.
            m_nPositionY += zTextBox.Size.Height + Y_CONTROL_BUFFER;

            zItem     = new QueryItem( ControlType.BrowseBox, zTextBox );
            zItem.Tag = zButton;

            m_zItemsTable.Add( sQueryKey, zItem );
        }
        
        /// <summary>
        /// A null label gives a zero-width label. GetLabelWidth then returns 0, so the control
        /// starts at X_CONTROL_BUFFER and spans the full row. An empty string is not null and still
        /// takes the label column.
        /// </summary>
        private Label CreateLabel( string sLabel )
        {
            Label zLabel = new Label();

            if( null != sLabel )
            {
                zLabel.Text      = sLabel;
                zLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
                zLabel.Location  = new Point( X_CONTROL_BUFFER, m_nPositionY );
                zLabel.Size      = new Size( X_LABEL_SIZE, Y_CONTROL_HEIGHT );
            }
            else
            {
                zLabel.Location  = new Point( X_CONTROL_BUFFER, m_nPositionY );
                zLabel.Size      = new Size( 0, Y_CONTROL_HEIGHT );
            }
            return zLabel;
        }

        /// <summary>
        /// Makes the item under sQueryKeyEnable follow the content of the item under sQueryKey. It
        /// returns false and links nothing if either key is unknown.
        /// </summary>
        public bool AddEnableControl( string sQueryKey, string sQueryKeyEnable )
        {
            if( m_zItemsTable.Contains(sQueryKey) && m_zItemsTable.Contains(sQueryKeyEnable) )
            {
                ((QueryItem)m_zItemsTable[sQueryKey]).AddEnableControl((QueryItem)m_zItemsTable[sQueryKeyEnable]);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Because of &amp;=, every key is still tried after a failure. The result is true only if
        /// all links were made, and true for an empty array.
        /// </summary>
        public bool AddEnableControls( string sQueryKey, string[] arrayQueryKeyEnable )
        {
            bool bReturn = true;

            foreach( string sQueryKeyEnable in arrayQueryKeyEnable )
            {
                bReturn &= AddEnableControl( sQueryKey, sQueryKeyEnable );
            }

            return bReturn;
        }

        /// <summary>
        /// On equal heights the second control's height is returned.
        /// </summary>
        private int GetGreatestHeight( Control zControlX, Control zControlY )
        {
            if( 0 < (zControlX.Height - zControlY.Height) )
            {
                return zControlX.Height;
            }
            else
            {
                return zControlY.Height;
            }
        }

        /// <summary>
        /// Returns the label column including its gap, for example 80 gives 88. A zero-width label
        /// gives 0, so no gap is added.
        /// </summary>
        private int GetLabelWidth( Label zLabel )
        {
            if( 0 != zLabel.Width )
            {
                return (zLabel.Width + X_CONTROL_BUFFER);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Throws through GetQueryItem for an unknown key, and throws for any kind other than
        /// CheckBox.
        /// </summary>
        public bool GetBool( string sQueryKey )
        {
            QueryItem zItem = GetQueryItem( sQueryKey );

            if( null != zItem )
            {
                if( ControlType.CheckBox == zItem.Type )
                {
                    return ((CheckBox)zItem.QueryControl).Checked;
                }

                ThrowWrongTypeException();
            }

            return false;
        }

        /// <summary>
        /// Only combo and pull-down items qualify. SelectedIndex is -1 when nothing is selected.
        /// </summary>
        public int GetIndex( string sQueryKey )
        {
            QueryItem zItem = GetQueryItem( sQueryKey );

            if( null != zItem )
            {
                switch( zItem.Type )
                {
                    case ControlType.ComboBox:
                    case ControlType.PullDownBox:
                        return ((ComboBox)zItem.QueryControl).SelectedIndex;
                }

                ThrowWrongTypeException();
            }

            return 0;
        }

        /// <summary>
        /// Pull-down and numeric items are rejected here and must be read with GetIndex or
        /// GetDecimal.
        /// </summary>
        public string GetString( string sQueryKey )
        {
            QueryItem zItem = GetQueryItem( sQueryKey );

            if( null != zItem )
            {
                switch( zItem.Type )
                {
                    case ControlType.TextBox:
                    case ControlType.ComboBox:
                    case ControlType.BrowseBox:
                        return zItem.QueryControl.Text;
                }

                ThrowWrongTypeException();
            }

            return string.Empty;
        }

        public decimal GetDecimal( string sQueryKey )
        {
            QueryItem zItem = GetQueryItem( sQueryKey );

            if( null != zItem )
            {
                switch( zItem.Type )
                {
                    case ControlType.NumBox:
                        return ((NumericUpDown)zItem.QueryControl).Value;
                }

                ThrowWrongTypeException();
            }

            return 0;
        }

        /// <summary>
        /// The Hashtable indexer returns null for a missing key instead of throwing, so the check
        /// here turns that into the dialog's own exception.
        /// </summary>
        private QueryItem GetQueryItem( string sQueryKey )
        {
            QueryItem zItem = (QueryItem)m_zItemsTable[sQueryKey];

            if( null == zItem )
            {
                ThrowBadQueryException();
            }

            return zItem;
        }

        private void ThrowWrongTypeException()
        {
            throw new Exception( "QueryDialog: Incorrect type for specified return." );
        }

        private void ThrowBadQueryException()
        {
            throw new Exception( "QueryDialog: Invalid Query Key." );
        }

        #region Events

        /// <summary>
        /// The handler follows the Tag links from the button to its text box and then to the
        /// filter. A non-empty filter opens a file dialog whose CheckFileExists is off, so a new
        /// file name can be entered. An empty filter opens a folder browser. The text is replaced
        /// only when OK is pressed.
        /// </summary>
        private void zButton_Click( Object sender, System.EventArgs e )
        {
            Button  zButton  = (Button)sender;
            TextBox zTextBox = (TextBox)zButton.Tag;

            string  sFilter  = (string)zTextBox.Tag;

            if( 0 < sFilter.Length )
            {
                OpenFileDialog zBrowser = new OpenFileDialog();
                zBrowser.Filter          = sFilter;
                zBrowser.CheckFileExists = false;

                if( DialogResult.OK == zBrowser.ShowDialog() )
                {
                    zTextBox.Text = zBrowser.FileName;
                }
                zBrowser.Dispose();
            }
            else
            {
                FolderBrowserDialog zBrowser = new FolderBrowserDialog();
                zBrowser.ShowNewFolderButton = true;

                if( DialogResult.OK == zBrowser.ShowDialog() )
                {
                    zTextBox.Text = zBrowser.SelectedPath;
                }
                zBrowser.Dispose();
            }
        }

        /// <summary>
        /// Setting DialogResult on a form shown modally closes it.
        /// </summary>
        private void btnOK_Click( object sender, System.EventArgs e )
        {
            DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click( object sender, System.EventArgs e )
        {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// MinimumSize captures Width and Height at the time of the call, so the form can then only
        /// grow. QueryDialog_Load later sets the client height from the rows, so whether this is
        /// called before or after showing decides which height becomes the minimum.
        /// </summary>
        public void AllowResize()
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new Size( Width, Height );
        }

        #endregion

        private void QueryDialog_Load(object sender, System.EventArgs e)
        {
            // With three single-line rows the offset is 4 + 3 × (20 + 4) = 76, giving a client
            // height of 76 + 23 + 4 = 103.
            ClientSize = new Size( ClientSize.Width, m_nPositionY + btnOK.Size.Height + Y_CONTROL_BUFFER );

            // Applies every link once so that dependents start in the state matching the defaults,
            // since no change event has fired yet.
            foreach( QueryItem zItem in m_zItemsTable.Values )
            {
                zItem.UpdateEnableStates();
            }
        }
    }
}
