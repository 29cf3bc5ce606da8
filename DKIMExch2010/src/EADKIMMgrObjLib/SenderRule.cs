namespace EADKIMMgrObjLib
{
	// <SenderRule Pattern="" InsertSenderAddr="" ChangeMailFrom="" /> of DKIMSettings.xml
	public class SenderRule
	{
		// Regular expression matched with the message's header text
		public string Pattern { get; set; }
		/// <summary>
		/// Its domain selects the signing Domain. With ChangeMailFrom it also becomes the envelope
		/// sender.
		/// </summary>
		public string InsertSenderAddr { get; set; }
		/// <summary>
		/// True only when the XML attribute is "true", ignoring case.
		/// </summary>
		public bool ChangeMailFrom { get; set; }
	}
}
