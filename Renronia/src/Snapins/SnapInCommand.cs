using System;
using System.Collections.Generic;

namespace Renronia.Snapins
{
	/// <summary>
	/// A default simple implementation of ISnapInCommand.
	/// </summary>
	public class SnapInCommand : ISnapInCommand
	{
		/// <summary>
		/// The title to be used on the button control.
		/// </summary>
		public string Title {
			get { return title; }
			set { title = value; }
		}

		/// <summary>
		/// The mouse hover tip to be displayed for this command.
		/// </summary>
		public string Tooltip {
			get { return tooltip; }
			set { tooltip = value; }
		}
		/// <summary>
		/// The image to use on the button control.
		/// </summary>
		public System.Drawing.Image Image {
			get { return image; }
			set { image = value; }
		}
		/// <summary>
		/// Any sub-commands for this command.
		/// </summary>
		public List<ISnapInCommand> SubCommands {
			// There is no setter, but the list itself is mutable and is the same instance
			// GetSubCommands returns. Sub-commands are added to it directly.
			get { return subCommands; }
		}

		private string title = "";
		private string tooltip = "";
		private System.Drawing.Image image = null;
		private List<ISnapInCommand> subCommands = new List<ISnapInCommand>();

		/// <summary>
		/// SnapinCommand constructor.
		/// </summary>
		public SnapInCommand() {}

		/// <summary>
		/// SnapinCommand constructor.
		/// </summary>
		public SnapInCommand(string title) : this(title, title, null) {}

		/// <summary>
		/// SnapinCommand constructor.
		/// </summary>
		public SnapInCommand(string title, System.Drawing.Image image) : this(title, title, image) {}

		/// <summary>
		/// SnapinCommand constructor.
		/// </summary>
		public SnapInCommand(string title, string tooltip, System.Drawing.Image image) {
			// The single-title constructors pass the title as the tooltip too.
			this.title = title;
			this.tooltip = tooltip;
			this.image = image;
		}

		/// <summary>
		/// SnapinCommand constructor.
		/// </summary>
		public SnapInCommand(string title, string tooltip, System.Drawing.Image image, EventHandler onInvokedEventHandler) : this(title, tooltip, image) 
		{
			// A null handler leaves Invoked unchanged.
			this.Invoked += onInvokedEventHandler;
		}


		/// <summary>
		/// Event raised when invoked.
		/// </summary>
		public event EventHandler Invoked;
		/// <summary>
		/// Calls the Invoked event handler.
		/// </summary>
		/// <param name="e">EventArgs</param>
		protected void OnInvoked(EventArgs e) {
			// Routes through PerformInvoke so every path raises the event the same way.
			this.PerformInvoke(this, e);
		}

		#region ISnapInCommand Members

		/// <summary>
		/// Returns the title to be displayed on the button or menu item.
		/// </summary>
		/// <returns>The title to be displayed on the button or menu item.</returns>
		public virtual string GetTitle() {
			return title;
		}

		/// <summary>
		/// Returns the image to be displayed on the button or menu item.
		/// </summary>
		/// <returns>The image to be displayed on the button or menu item.</returns>
		public virtual System.Drawing.Image GetImage() {
			return image;
		}

		/// <summary>
		/// Returns the mouse hover control tip.
		/// </summary>
		/// <returns>The mouse hover control tip.</returns>
		public virtual string GetTooltip() {
			return tooltip;
		}


		/// <summary>
		/// Returns any sub commands for this snapin command.
		/// </summary>
		/// <returns>The sub commands.</returns>
		public virtual List<ISnapInCommand> GetSubCommands() {
			return subCommands;
		}


		/// <summary>
		/// Perform the snapin command.
		/// </summary>
		public virtual void Invoke() {
			EventArgs e = new EventArgs();
			this.OnInvoked(e);
		}
		#endregion

		/// <summary>
		/// Raises the Invoked event with this command as the sender.
		/// </summary>
		/// <param name="sender">The object requesting the invocation.</param>
		/// <param name="e">EventArgs</param>
		public void PerformInvoke(object sender, EventArgs e)
		{
			// The sender argument is ignored. Handlers always receive this command as sender.
			if (Invoked != null)
				Invoked(this, e);
		}
	}
}
