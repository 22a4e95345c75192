namespace MideVio.Neo.SharedLibrary
{
	/// <summary>
	/// A log or alert message with its code.
	/// </summary>
	public class AppMessage
	{
		public AppMessage(int messageCode, string message)
		{
			MessageCode = messageCode;
			Message = message;
		}

		public int MessageCode { get; private set; }
		public string Message { get; private set; }
	}
}
