namespace App.Certificates
{
	using System;

	internal class ListenerController
	{
		private ListenerHost host;

		private string port;

		private string lastMessage = "";

		/// <summary>
		/// Construction starts listening immediately, so the port must be usable before creating a
		/// controller.
		/// </summary>
		public ListenerController(string port)
		{
			this.port = port;
			this.host = new ListenerHost();
			this.Start();
		}

		private void Start()
		{
			// Subscribed before listening starts so the handler is in place for any message.
			this.host.MessageReceived += new ListenerHost.MessageEventHandler(this.OnMessageReceived);
			this.host.StartListening(string.Concat(StringTable.ReadString(58), this.port, StringTable.ReadString(95)));
		}

		private void OnMessageReceived(object source, MessageEventArgs e)
		{
			this.lastMessage = e.Message;
			Console.WriteLine(this.lastMessage);
		}
	}
}
