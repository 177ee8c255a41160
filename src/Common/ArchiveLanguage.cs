namespace ScreeRecSetup.Common
{
	/// <summary>
	/// One entry of the language list: the two-letter code and the culture name of its resource
	/// file.
	/// </summary>
	public class ArchiveLanguage
	{
		public string Code { get; set; }
		public string Language { get; set; }
	}
}
