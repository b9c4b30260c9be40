using Priteren.Communication;

namespace Priteren.Downloadi
{
	/// <summary>
	/// Summary description for CDownloadDS9490RConfig.
	/// </summary>
	public class CDownloadDS9490RConfig : CConfigCommunication
	{
		/// <summary>
		/// Adds nothing to the base communication settings.
		/// </summary>
		public CDownloadDS9490RConfig()
		{
		}
	}
}
