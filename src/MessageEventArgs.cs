namespace App.Certificates
{
	using System;

	/// <summary>
	/// Event payload whose message is fixed at construction.
	/// </summary>
	public class MessageEventArgs : EventArgs
	{
		private string message;

		public string Message
		{
			get
			{
				return this.message;
			}
		}

		public MessageEventArgs(string message)
		{
			this.message = message;
		}
	}
}
