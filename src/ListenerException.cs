namespace App.Certificates
{
	using Velvetra.Dordelin.Commons;
	using System;
	using System.Collections.Generic;

	internal class ListenerException : VelvetraLibException
	{
		private static Dictionary<int, string> englishMessages;

		private static Dictionary<int, string> arabicMessages;

		/// <summary>
		/// Both the English and the Arabic message for the code are looked up at construction.
		/// </summary>
		public ListenerException(short errorCode, Exception innerException = null) : base(errorCode, innerException, VelvetraLibException.SearchExceptionList(errorCode, ListenerException.englishMessages), VelvetraLibException.SearchExceptionList(errorCode, ListenerException.arabicMessages), StringTable.ReadString(98), StringTable.ReadString(133))
		{
		}

		/// <summary>
		/// Runs before the first instance is built, so both tables are loaded from resources before
		/// the instance constructor searches them.
		/// </summary>
		static ListenerException()
		{
			// These empty tables are replaced by the parsed results just below.
			ListenerException.englishMessages = new Dictionary<int, string>();
			ListenerException.arabicMessages = new Dictionary<int, string>();
			ListenerException.englishMessages = VelvetraLibException.ExceptionFileParser(ErrorResources.Exceptions);
			ListenerException.arabicMessages = VelvetraLibException.ExceptionFileParser(ErrorResources.Exceptions_AR);
		}
	}
}
