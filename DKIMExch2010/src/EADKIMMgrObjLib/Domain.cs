namespace EADKIMMgrObjLib
{
	// <Domain Name="" Selector="" KeyFile="" /> of DKIMSettings.xml
	public class Domain
	{
		/// <summary>
		/// Matched against the sender's domain, ignoring case. Also the signature's d= value.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Written as the signature's s= value.
		/// </summary>
		public string Selector { get; set; }

		// PEM private key, relative to the settings' folder unless absolute
		public string KeyFile { get; set; }
	}
}
