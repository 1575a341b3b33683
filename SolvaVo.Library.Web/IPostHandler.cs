namespace SolvaVo.Library.Web
{
	/// <summary>
	/// The body of a POST request.
	/// </summary>
	public interface IPostHandler
	{
		string ContentType { get; }

		byte[] GetBody();
	}
}
