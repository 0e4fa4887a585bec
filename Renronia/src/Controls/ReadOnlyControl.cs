using System.Windows.Forms;

namespace Renronia.Controls
{
	/// <summary>
	/// This control provides an generic mechanism to
	/// switch a control between editable and readonly mode
	/// </summary>
	/// <example>
	/// <code>
	/// ReadOnlyControl roText = new ReadOnlyControl();
	/// roText.Control = this.txtProcedureName;
	/// roText.Mode = ReadOnlyControlMode.ReadOnly;
	/// roText.ReadOnly = true;
	/// </code>
	/// <see cref="ReadOnly"/>
	/// </example>
	public class ReadOnlyControl : System.IDisposable
	{
		private bool readOnly;
		private ReadOnlyControlMode mode;
		private Control control;
		private TextBox textBox;
		private bool forceUseMultiLineTextBox;

		/// <summary>
		/// Controls the edit mode of the control
		/// </summary>
		/// <see cref="ReadOnlyControl"/>
		/// <see cref="Mode"/>
		public bool ReadOnly
		{
			get { return this.readOnly; }
			// Control must be assigned first, or this throws NullReferenceException. In Disable
			// mode the control stays visible but disabled; otherwise it is hidden and the text box
			// shows in its place. TabStop follows visibility, so tabbing never reaches the hidden
			// box.
			set
			{
				this.readOnly = value;
				if (this.readOnly)
				{
					if (this.Mode == ReadOnlyControlMode.Disable)
					{
						this.Control.Visible = true;
						this.Control.Enabled = false;

						this.TextBox.Visible = false;
						this.TextBox.TabStop = false;
					}
					else
					{
						this.Control.Visible = false;
						this.TextBox.Text = this.Control.Text;
						
						this.TextBox.Visible = true;
						this.TextBox.TabStop = true;
					}
				}
				else
				{
					this.Control.Visible = true;
					this.Control.Enabled = true;

					this.TextBox.Visible = false;
					this.TextBox.TabStop = false;
				}
			}
		}

		/// <summary>
		/// Independent readonly mode of the control
		/// </summary>
		/// <see cref="ReadOnly"/>
		public ReadOnlyControlMode Mode
		{
			get { return this.mode; }
			set { this.mode = value; }
		}

		/// <summary>
		/// The control that ReadOnlyControl manages
		/// </summary>
		/// <see cref="ReadOnly"/>
		public Control Control
		{
			get { return this.control; }
			// Parent, tab index, anchor, position, size and font are copied once, so the text box
			// sits over the control. Later moves or resizes of the control are not followed. value
			// must not be null.
			set
			{
				this.control = value;
				if (this.control is TextBox)
				{
					TextBox textbox = (TextBox)this.control;
					this.TextBox.Multiline = textbox.Multiline;
					this.TextBox.ScrollBars = textbox.ScrollBars;
				}
				else
				{
					// ForceUseMultiLineTextBox takes effect only if set before Control is
					// assigned.
					this.TextBox.Multiline = this.forceUseMultiLineTextBox;
					this.TextBox.ScrollBars = ScrollBars.None;
				}

				this.TextBox.Parent = this.control.Parent;
				this.TextBox.TabIndex = this.control.TabIndex;
				this.TextBox.Anchor = this.control.Anchor;
				this.TextBox.Top = this.control.Top;
				this.TextBox.Left = this.control.Left;
				this.TextBox.Height = this.control.Height;
				this.TextBox.Width = this.control.Width;
				this.TextBox.Font = this.control.Font;
			}
		}

		/// <summary>
		/// Internal textbox control
		/// </summary>
		public TextBox TextBox
		{
			get { return this.textBox; }
		}

		/// <summary>
		/// Force to use multi-line textbox instead of single line
		/// </summary>
		public bool ForceUseMultiLineTextBox
		{
			get { return this.forceUseMultiLineTextBox; }
			set { this.forceUseMultiLineTextBox = value; }
		}

		/// <summary>
		/// Default constructor
		/// </summary>
		public ReadOnlyControl()
		{
			// Initialize our readOnly mode
			this.Mode = ReadOnlyControlMode.ReadOnly;

			// Initialize our internal textbox control
			// This control will display our control if it is in ReadOnly mode
			this.textBox = new TextBox();
			
			// Initialize control for our requirements
			this.textBox.ReadOnly = true;
			this.textBox.AcceptsReturn = false;
			this.textBox.Multiline = false;
		}

		public void Dispose()
		{
			// Only the internal text box is disposed here, not the managed control.
			Toolkit.DisposeAndNull(this.textBox);
		}
	}
}
