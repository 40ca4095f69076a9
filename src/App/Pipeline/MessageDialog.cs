using System.Windows;

namespace App.Pipeline
{
	// A message shown in a message box over its owner.
	internal class MessageDialog
	{
		internal enum ButtonSet
		{
			Ok = MessageBoxButton.OK,
		}

		internal enum DialogFlags
		{
			None = 0,
			AllowClosingOnEscape = 1,
		}

		internal enum MessageIcon
		{
			None = MessageBoxImage.None,
			Error = MessageBoxImage.Error,
			Warning = MessageBoxImage.Warning,
			Information = MessageBoxImage.Information,
		}

		public string Title { get; set; }

		public string MainInstruction { get; set; }

		public string Content { get; set; }

		public MessageIcon MainIcon { get; set; }

		public MessageIcon MainUpdateIcon { get; set; }

		public ButtonSet CommonButtons { get; set; }

		public DialogFlags Flags { get; set; }

		// Show the message: the main instruction above the content. A message box always closes on
		// Escape.
		public void Show(Window owner)
		{
			string text = MainInstruction == null ? Content : MainInstruction + "\n\n" + Content;
			MessageBox.Show(owner, text, Title, (MessageBoxButton)CommonButtons, (MessageBoxImage)MainIcon);
		}

		public static void Show(Window owner, string content, string mainInstruction, string title, ButtonSet buttons, MessageIcon icon)
		{
			new MessageDialog
			{
				Title = title,
				MainInstruction = mainInstruction,
				Content = content,
				MainIcon = icon,
				CommonButtons = buttons,
			}
			.Show(owner);
		}
	}
}
